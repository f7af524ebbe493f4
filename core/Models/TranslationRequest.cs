/*
 * Everything a provider needs for one call: the language pair, the ordered segments and the
 * credentials to use.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationRequest
{
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public IReadOnlyList<TranslationSegment> Segments { get; init; } = [];
    public ProviderCredentials Credentials { get; init; } = new();
}
