/*
 * The in-process list of translation providers: every ITranslationProvider registered in the
 * container, found by id ignoring case.
 */
using OptiLanguageMaster.Core.Interfaces;

namespace OptiLanguageMaster.Infrastructure.Catalog;

public sealed class DefaultProviderCatalog : IProviderCatalog
{
    private readonly IReadOnlyList<ITranslationProvider> _providers;

    public DefaultProviderCatalog(IEnumerable<ITranslationProvider> providers)
    {
        _providers = providers.ToList();
    }

    public ITranslationProvider? GetById(string providerId) =>
        _providers.FirstOrDefault(p => string.Equals(p.ProviderId, providerId, StringComparison.OrdinalIgnoreCase));
}
