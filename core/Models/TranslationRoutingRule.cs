namespace OptiLanguageMaster.Core.Models;

/// <summary>
/// Routes a language pair to a provider and its fallbacks; an empty language matches any language.
/// </summary>
public sealed class TranslationRoutingRule
{
    public int Order { get; init; }
    public string? SourceLanguage { get; init; }
    public string? TargetLanguage { get; init; }
    public string ProviderId { get; init; } = "";
    public IReadOnlyList<string> FallbackProviderIds { get; init; } = [];
}
