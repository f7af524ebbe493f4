/*
 * Keeps provider credentials in a dictionary guarded by one lock, so concurrent callers always see
 * whole records. SaveAsync replaces the whole record but carries validation status over from the
 * previous record when the caller omits it. Every method completes synchronously and ignores its
 * cancellation token.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Storage;

/// <summary>
/// In-memory credential store.
/// </summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Keys ignore case, so "Foo" and "foo" address the same provider entry.
    /// </summary>
    private readonly Dictionary<string, ProviderCredentialRecord> _store =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public Task<ProviderCredentialRecord?> GetAsync(string providerId, CancellationToken ct = default)
    {
        lock (_lock) { _store.TryGetValue(providerId, out var rec); return Task.FromResult(rec); }
    }

    public Task<IReadOnlyList<ProviderCredentialRecord>> GetAllAsync(CancellationToken ct = default)
    {
        // Returns a copied list, so later saves or deletes do not change what the caller is
        // enumerating.
        lock (_lock) { return Task.FromResult<IReadOnlyList<ProviderCredentialRecord>>(_store.Values.ToList()); }
    }

    public Task SaveAsync(
        string providerId,
        bool isEnabled,
        IReadOnlyDictionary<string, string> values,
        DateTime? lastValidated,
        CancellationToken ct = default,
        bool? validationFailed = null,
        string? validationError = null)
    {
        lock (_lock)
        {
            // The previous record is read first so its validation fields can survive a save that
            // does not supply them.
            var existing = _store.GetValueOrDefault(providerId);
            // IsConfigured is true when at least one value is given. ValidationFailed falls back
            // to the old record, then to false. ValidationError keeps the old message unless
            // validationFailed is explicitly false, which clears it. For example, saving with
            // validationFailed false and no error stores null.
            _store[providerId] = new ProviderCredentialRecord
            {
                ProviderId = providerId,
                IsEnabled = isEnabled,
                IsConfigured = values.Count > 0,
                LastValidated = lastValidated,
                ValidationFailed = validationFailed ?? existing?.ValidationFailed ?? false,
                ValidationError = validationError ?? (validationFailed == false ? null : existing?.ValidationError),
                // In-memory only: stored as-is.
                Values = values
            };
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string providerId, CancellationToken ct = default)
    {
        lock (_lock) { _store.Remove(providerId); }
        return Task.CompletedTask;
    }
}
