using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ITranslationProvider
{
    string ProviderId { get; }

    /// <summary>True when one request may carry the segments of several content items.</summary>
    bool SupportsBatching { get; }

    /// <summary>Translates every segment; on success TranslatedSegments[i] belongs to Segments[i].</summary>
    Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct);
}
