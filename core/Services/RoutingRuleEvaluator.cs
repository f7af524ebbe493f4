using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Services;

public static class RoutingRuleEvaluator
{
    /// <summary>
    /// The provider chain for a language pair: the first rule by Order that applies gives its
    /// provider, then its fallbacks, keeping only enabled providers once each. An empty rule
    /// language matches any language. No applicable rule gives an empty chain.
    /// </summary>
    public static IReadOnlyList<string> ResolveChain(
        IReadOnlyList<TranslationRoutingRule> rules,
        IReadOnlySet<string> enabledProviders,
        string sourceLanguage,
        string targetLanguage)
    {
        var rule = rules
            .OrderBy(r => r.Order)
            .FirstOrDefault(r => Matches(r.SourceLanguage, sourceLanguage) && Matches(r.TargetLanguage, targetLanguage));
        if (rule is null)
        {
            return [];
        }

        return new[] { rule.ProviderId }
            .Concat(rule.FallbackProviderIds)
            .Where(enabledProviders.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool Matches(string? ruleLanguage, string language) =>
        string.IsNullOrEmpty(ruleLanguage) || string.Equals(ruleLanguage, language, StringComparison.OrdinalIgnoreCase);
}
