/*
 * Caches translated property values in a dictionary keyed by content, property, target language
 * and provider, all under one lock. A lookup counts as a hit only when the stored source-text hash
 * equals the caller's hash, so an entry for edited source text is treated as missing rather than
 * removed. Invalidation removes entries at widening scopes: one property in a language, one
 * content item in a language, or a whole language, always across every provider. Lookups and saves
 * match key strings exactly through the tuple's default equality, while invalidation compares
 * property and language ignoring case.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Storage;

/// <summary>
/// In-memory translation memory store for tests and development.
/// </summary>
public sealed class InMemoryTranslationMemoryStore : ITranslationMemoryStore
{
    // Key: (contentGuid, propertyName, targetLanguage, providerId)
    private readonly Dictionary<(Guid, string, string, string), TranslationMemoryRecord> _store = new();
    /// <summary>
    /// A single lock serializes every read and write of the dictionary.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>No-op — in-memory store requires no schema initialisation.</summary>
    public Task EnsureSchemaAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<TranslationMemoryRecord?> GetAsync(
        Guid contentGuid, string propertyName, string targetLanguage,
        string sourceTextHash, string providerId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var key = (contentGuid, propertyName, targetLanguage, providerId);
            _store.TryGetValue(key, out var record);
            // A stale entry yields null: a record stored with hash "a" and queried with hash "b"
            // is a miss.
            return Task.FromResult(record?.SourceTextHash == sourceTextHash ? record : null);
        }
    }

    public Task SaveAsync(TranslationMemoryRecord record, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var key = (record.ContentGuid, record.PropertyName, record.TargetLanguage, record.ProviderId);
            _store[key] = record;
        }
        return Task.CompletedTask;
    }

    public Task InvalidateAsync(Guid contentGuid, string propertyName, string targetLanguage, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Matching keys are copied to a list before removal, because removing from a
            // dictionary while enumerating its keys throws.
            var keysToRemove = _store.Keys
                .Where(k => k.Item1 == contentGuid && k.Item2.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
                         && k.Item3.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var k in keysToRemove) _store.Remove(k);
        }
        return Task.CompletedTask;
    }

    public Task InvalidateForContentAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var keysToRemove = _store.Keys
                .Where(k => k.Item1 == contentGuid && k.Item3.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var k in keysToRemove) _store.Remove(k);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyDictionary<string, TranslationMemoryRecord>> GetBatchAsync(
        Guid contentGuid, string targetLanguage, string providerId,
        IReadOnlyList<(string PropertyName, string SourceTextHash)> keys, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Every requested property gets an entry, holding null when no record exists or its
            // hash differs, so callers must check each value. Two requested names that differ only
            // by case make ToDictionary throw.
            var result = keys.ToDictionary(
                k => k.PropertyName,
                k =>
                {
                    var key = (contentGuid, k.PropertyName, targetLanguage, providerId);
                    _store.TryGetValue(key, out var record);
                    return record?.SourceTextHash == k.SourceTextHash ? record : null;
                },
                StringComparer.OrdinalIgnoreCase);
            return Task.FromResult<IReadOnlyDictionary<string, TranslationMemoryRecord>>(result!);
        }
    }

    /// <summary>
    /// Removes entries for this language for all content items, properties and providers.
    /// </summary>
    public Task InvalidateForLanguageAsync(string targetLanguage, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var keysToRemove = _store.Keys
                .Where(k => k.Item3.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var k in keysToRemove) _store.Remove(k);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlySet<Guid>> GetCachedGuidsAsync(
        string targetLanguage, IReadOnlyList<Guid> contentGuids, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Each content guid is checked against every stored key, so cost grows with guids
            // times entries. A guid counts as cached if it has any entry in the language, whatever
            // its property, provider or hash.
            var result = contentGuids
                .Where(g => _store.Keys.Any(k => k.Item1 == g &&
                    k.Item3.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase)))
                .ToHashSet();
            return Task.FromResult<IReadOnlySet<Guid>>(result);
        }
    }
}
