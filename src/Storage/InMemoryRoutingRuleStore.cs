/*
 * Holds routing rules as one list that is swapped whole under a lock; saves store a copy sorted by
 * Order, and reads return a fresh sorted copy, so callers never share the stored list.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Storage;

/// <summary>
/// In-memory routing rule store.
/// </summary>
public sealed class InMemoryRoutingRuleStore : IRoutingRuleStore
{
    private List<TranslationRoutingRule> _rules = [];
    private readonly object _lock = new();

    public Task<IReadOnlyList<TranslationRoutingRule>> GetAllAsync(CancellationToken ct = default)
    {
        lock (_lock) { return Task.FromResult<IReadOnlyList<TranslationRoutingRule>>(_rules.OrderBy(r => r.Order).ToList()); }
    }

    public Task SaveAllAsync(IReadOnlyList<TranslationRoutingRule> rules, CancellationToken ct = default)
    {
        // OrderBy is stable, so rules with equal Order keep their input order.
        lock (_lock) { _rules = rules.OrderBy(r => r.Order).ToList(); }
        return Task.CompletedTask;
    }
}
