/*
 * Holds the routing rules as one list: SaveAllAsync takes the complete set at once.
 */
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface IRoutingRuleStore
{
    Task<IReadOnlyList<TranslationRoutingRule>> GetAllAsync(CancellationToken ct = default);

    Task SaveAllAsync(IReadOnlyList<TranslationRoutingRule> rules, CancellationToken ct = default);
}
