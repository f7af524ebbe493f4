namespace OptiLanguageMaster.Core.Interfaces;

/// <summary>Supplied by the CMS: writes translated property values into a language version.</summary>
public interface ITranslationWriter
{
    Task WriteTranslationAsync(
        int contentId, string targetLanguage, IReadOnlyDictionary<string, string> values, string publishState,
        CancellationToken ct = default, string? createdBy = null);
}
