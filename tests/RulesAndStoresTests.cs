/*
 * Calls the helpers and in-memory stores directly, with no container, to pin the rules the
 * processor depends on. These cover resolving a provider chain from ordered rules, hashing text,
 * keeping credential validation state, ordering saved rules, and looking up and invalidating
 * translation memory by guid, property, language, hash and provider.
 */
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Core.Services;
using OptiLanguageMaster.Core.Utilities;
using OptiLanguageMaster.Infrastructure.Storage;
using Xunit;

namespace OptiLanguageMaster.Tests;

public class RulesAndStoresTests
{
    [Fact]
    public void ResolveChain_FirstMatchingRuleByOrder_EnabledOnly_NoDuplicates()
    {
        var rules = new List<TranslationRoutingRule>
        {
            new() { Order = 3, ProviderId = "catchall" },
            new() { Order = 1, SourceLanguage = "en", TargetLanguage = "de", ProviderId = "de-only" },
            new() { Order = 2, TargetLanguage = "SV", ProviderId = "a", FallbackProviderIds = ["off", "B", "b", "a"] },
        };
        var enabled = new HashSet<string>(["a", "b", "catchall", "de-only"], StringComparer.OrdinalIgnoreCase);

        // For fi to sv, order 1 needs en to de and is skipped, and order 2 matches "SV" regardless
        // of case. The chain is a then B: "off" is not enabled, and the later "b" and "a" are
        // dropped as case-insensitive duplicates, keeping the first casing seen.
        Assert.Equal(["a", "B"], RoutingRuleEvaluator.ResolveChain(rules, enabled, "fi", "sv"));
        // Source "EN" matches the rule's "en", and order 1 is taken before the catch-all.
        Assert.Equal(["de-only"], RoutingRuleEvaluator.ResolveChain(rules, enabled, "EN", "de"));
        // No language-specific rule fits fi to de, so the rule with no languages set supplies the
        // chain.
        Assert.Equal(["catchall"], RoutingRuleEvaluator.ResolveChain(rules, enabled, "fi", "de"));
        // A matching rule whose provider is not enabled yields an empty chain.
        Assert.Empty(RoutingRuleEvaluator.ResolveChain(rules.Take(1).ToList(), new HashSet<string>(), "en", "sv"));
        Assert.Empty(RoutingRuleEvaluator.ResolveChain([], enabled, "en", "sv"));
    }

    [Fact]
    public void TextHasher_IsSha256HexOfUtf8()
    {
        // Compute must return exactly this lowercase hex digest for "abc".
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", TextHasher.Compute("abc"));
    }

    [Fact]
    public async Task CredentialStore_CarriesValidationOver_AndClearsErrorOnSuccess()
    {
        var store = new InMemoryCredentialStore();
        await store.SaveAsync("p", true, new Dictionary<string, string> { ["k"] = "v" }, null, validationFailed: true, validationError: "bad key");
        // "P" addresses the same entry as "p". IsConfigured becomes false, yet the earlier failure
        // flag and message survive because this save passes no validation arguments.
        await store.SaveAsync("P", false, new Dictionary<string, string>(), null);
        var kept = await store.GetAsync("p");
        Assert.True(kept!.ValidationFailed);
        Assert.Equal("bad key", kept.ValidationError);
        Assert.False(kept.IsConfigured);

        // An explicit validationFailed of false clears both the flag and the stored error.
        await store.SaveAsync("p", true, new Dictionary<string, string> { ["k"] = "v" }, DateTime.UtcNow, validationFailed: false);
        var cleared = await store.GetAsync("p");
        Assert.False(cleared!.ValidationFailed);
        Assert.Null(cleared.ValidationError);
    }

    [Fact]
    public async Task RoutingRuleStore_ReturnsRulesSortedByOrder_Stable()
    {
        var store = new InMemoryRoutingRuleStore();
        // x and z share order 2 and stay in the order they were given.
        await store.SaveAllAsync([new() { Order = 2, ProviderId = "x" }, new() { Order = 1, ProviderId = "y" }, new() { Order = 2, ProviderId = "z" }]);
        Assert.Equal(["y", "x", "z"], (await store.GetAllAsync()).Select(r => r.ProviderId));
    }

    [Fact]
    public async Task MemoryStore_HashMismatchIsMiss_InvalidationScopes_CachedGuids()
    {
        var store = new InMemoryTranslationMemoryStore();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        async Task Save(Guid g, string prop, string lang, string provider) =>
            await store.SaveAsync(new TranslationMemoryRecord { ContentGuid = g, PropertyName = prop, TargetLanguage = lang, SourceTextHash = "h", TranslatedText = "t", ProviderId = provider });
        // Four records are saved for each of two providers, eight in all, and lookups include the
        // provider id.
        foreach (var provider in new[] { "p1", "p2" })
        {
            await Save(a, "Name", "sv", provider);
            await Save(a, "Body", "sv", provider);
            await Save(b, "Name", "sv", provider);
            await Save(b, "Name", "de", provider);
        }

        Assert.NotNull(await store.GetAsync(a, "Name", "sv", "h", "p1"));
        // Same guid, property, language and provider with a different source hash is a miss.
        Assert.Null(await store.GetAsync(a, "Name", "sv", "changed", "p1"));
        // The batch holds an entry for each requested property, null where the stored hash
        // differs.
        var batch = await store.GetBatchAsync(a, "sv", "p2", [("Name", "h"), ("Body", "old")]);
        Assert.NotNull(batch["Name"]);
        Assert.Null(batch["Body"]);

        // "NAME" and "SV" still match the stored Name/sv record, removing it while a's Body stays.
        await store.InvalidateAsync(a, "NAME", "SV");
        Assert.Null(await store.GetAsync(a, "Name", "sv", "h", "p2"));
        Assert.NotNull(await store.GetAsync(a, "Body", "sv", "h", "p2"));

        // Once a's sv records are cleared, b is the only queried guid with anything cached in sv.
        await store.InvalidateForContentAsync(a, "sv");
        Assert.Equal([b], await store.GetCachedGuidsAsync("sv", [a, b]));

        // Clearing language "SV" also removes b's sv record, but its de record remains.
        await store.InvalidateForLanguageAsync("SV");
        Assert.Empty(await store.GetCachedGuidsAsync("sv", [a, b]));
        Assert.Equal([b], await store.GetCachedGuidsAsync("de", [a, b]));
    }
}
