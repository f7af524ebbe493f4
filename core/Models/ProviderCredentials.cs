namespace OptiLanguageMaster.Core.Models;

/// <summary>The credential values handed to a provider with a request.</summary>
public sealed class ProviderCredentials
{
    public string ProviderId { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
}
