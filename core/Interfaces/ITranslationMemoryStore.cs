/*
 * Caches translated property text per content item, property and target language, looked up
 * together with a hash of the source text and a provider id, so a lookup names the exact source
 * text and provider. TextHasher.Compute produces such a 64-character hash.
 */
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ITranslationMemoryStore
{
    Task EnsureSchemaAsync(CancellationToken ct = default);

    Task<TranslationMemoryRecord?> GetAsync(
        Guid contentGuid, string propertyName, string targetLanguage,
        string sourceTextHash, string providerId, CancellationToken ct = default);

    Task SaveAsync(TranslationMemoryRecord record, CancellationToken ct = default);

    /// <summary>
    /// Invalidation comes in three widths: one property, every property of one content item, or a
    /// whole target language; none of them take a provider id or hash.
    /// </summary>
    Task InvalidateAsync(Guid contentGuid, string propertyName, string targetLanguage, CancellationToken ct = default);

    Task InvalidateForContentAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default);

    /// <summary>Keyed by property name; a miss is a null record or a missing key.</summary>
    Task<IReadOnlyDictionary<string, TranslationMemoryRecord?>> GetBatchAsync(
        Guid contentGuid, string targetLanguage, string providerId,
        IReadOnlyList<(string PropertyName, string SourceTextHash)> keys, CancellationToken ct = default);

    Task InvalidateForLanguageAsync(string targetLanguage, CancellationToken ct = default);

    Task<IReadOnlySet<Guid>> GetCachedGuidsAsync(
        string targetLanguage, IReadOnlyList<Guid> contentGuids, CancellationToken ct = default);
}
