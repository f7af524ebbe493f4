/*
 * Stores each provider's enabled flag, credential values and last validation outcome, keyed by
 * provider id; the example host's credentials endpoint writes here.
 */
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ICredentialStore
{
    Task<ProviderCredentialRecord?> GetAsync(string providerId, CancellationToken ct = default);

    Task<IReadOnlyList<ProviderCredentialRecord>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// The validation arguments come after the token and default to null, so callers that only save
    /// values, such as the example host, can leave them out.
    /// </summary>
    Task SaveAsync(
        string providerId,
        bool isEnabled,
        IReadOnlyDictionary<string, string> values,
        DateTime? lastValidated,
        CancellationToken ct = default,
        bool? validationFailed = null,
        string? validationError = null);

    Task DeleteAsync(string providerId, CancellationToken ct = default);
}
