/*
 * A provider's stored record as read back from ICredentialStore, including the outcome of its last
 * validation.
 */
namespace OptiLanguageMaster.Core.Models;

/// <summary>A provider's stored settings and credential values.</summary>
public sealed class ProviderCredentialRecord
{
    public string ProviderId { get; init; } = "";
    public bool IsEnabled { get; init; }
    public bool IsConfigured { get; init; }
    public DateTime? LastValidated { get; init; }
    public bool ValidationFailed { get; init; }
    public string? ValidationError { get; init; }
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Drops the flags and validation state and passes on the id and the same Values dictionary
    /// instance, which a TranslationRequest then carries.
    /// </summary>
    public ProviderCredentials ToProviderCredentials() => new() { ProviderId = ProviderId, Values = Values };
}
