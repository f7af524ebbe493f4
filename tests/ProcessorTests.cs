/*
 * Runs the job processor end to end inside a container built the way a host builds it. Each test
 * scripts its providers, saves routing rules and credentials, and puts CMS content. It then
 * creates a job in the in-memory job store, processes it in a fresh scope, and checks the stored
 * job, its items, each provider's call log and the values written back. One Host keeps one
 * container, so translation memory and the stores persist across repeated Run calls on the same
 * host.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Infrastructure;
using OptiLanguageMaster.Infrastructure.Jobs;
using OptiLanguageMaster.Stubs;
using Xunit;

namespace OptiLanguageMaster.Tests;

/// <summary>A provider whose answers the test decides, recording each request.</summary>
internal sealed class ScriptedProvider(string id, bool batching, Func<TranslationRequest, TranslationResult>? answer = null) : ITranslationProvider
{
    /// <summary>
    /// The request is recorded before the answer function runs, so calls that end in an exception
    /// are counted too. Tests use these counts to tell one batched call from per-item calls and
    /// fallbacks.
    /// </summary>
    public List<TranslationRequest> Calls { get; } = [];
    public string ProviderId => id;
    public bool SupportsBatching => batching;

    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
    {
        Calls.Add(request);
        // With no answer function, each segment comes back as provider id, colon, source text; for
        // example "Home" from provider p becomes "p:Home". This shows which provider produced a
        // written value.
        return Task.FromResult(answer?.Invoke(request)
            ?? TranslationResult.Success(id, request.Segments.Select(s => $"{id}:{s.Content}").ToList()));
    }
}

/// <summary>The library joined as a host joins it, with the CMS stand-in and the given providers.</summary>
internal sealed class Host
{
    public StubCms Cms { get; } = new();
    public ServiceProvider Services { get; }

    public Host(IEnumerable<ITranslationProvider> providers, int parallelism = 1)
    {
        var services = new ServiceCollection().AddLogging();
        // The parallelism argument passes through as translationParallelism; only the first test
        // raises it, to 2.
        services.AddOptiLanguageMasterInfrastructure(translationParallelism: parallelism);
        services.AddSingleton<ITranslationJobStore, InMemoryTranslationJobStore>();
        // Cms is registered as both the property reader and the translation writer, so whatever a
        // job writes back can be read with Cms.Get.
        services.AddSingleton<IContentPropertyReader>(Cms);
        services.AddSingleton<ITranslationWriter>(Cms);
        foreach (var provider in providers)
        {
            // The variable's static type makes each provider a registration of
            // ITranslationProvider, so several providers sit side by side under that one service
            // type.
            services.AddSingleton(provider);
        }
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task Setup(params TranslationRoutingRule[] rules)
    {
        foreach (var rule in rules)
        {
            // The primary provider and every fallback get a configured credential whose single
            // "key" entry holds the provider id. Without Setup there are neither credentials nor
            // rules.
            foreach (var id in rule.FallbackProviderIds.Prepend(rule.ProviderId))
            {
                await Get<ICredentialStore>().SaveAsync(id, true, new Dictionary<string, string> { ["key"] = id }, null);
            }
        }
        await Get<IRoutingRuleStore>().SaveAllAsync(rules);
    }

    public async Task<(TranslationJob Job, IReadOnlyList<TranslationJobItem> Items)> Run(params int[] contentIds)
    {
        var store = Get<ITranslationJobStore>();
        var jobId = Guid.NewGuid();
        var items = contentIds.Select(id => new TranslationJobItem
        {
            ItemId = Guid.NewGuid(), JobId = jobId, ContentId = id, ContentGuid = Cms.GetGuid(id) ?? Guid.NewGuid(), ItemName = $"item{id}"
        }).ToList();
        // Every job translates en to sv, so content stored only under another language has no
        // source text.
        await store.CreateJobAsync(new TranslationJob { JobId = jobId, SourceLanguage = "en", TargetLanguage = "sv" }, items);
        using (var scope = Services.CreateScope())
        {
            // JobCancellationToken(false) is a Hangfire token that is never cancelled. The scope
            // is disposed once processing returns.
            await scope.ServiceProvider.GetRequiredService<TranslationJobProcessor>().ProcessAsync(jobId, new JobCancellationToken(false));
        }
        // Job and items are read back from the store, so the assertions see the counters and
        // statuses the processor persisted.
        return ((await store.GetJobAsync(jobId))!, await store.GetJobItemsAsync(jobId));
    }
}

public class ProcessorTests
{
    [Fact]
    public async Task BatchedGroup_IsTranslatedInOneCall_WrittenBack_ThenServedFromMemory()
    {
        // Three segments from two items go out in one call. "Caf&eacute;" comes back as "p:Café",
        // while the markup body returns with "&amp;" unchanged.
        var provider = new ScriptedProvider("p", batching: true);
        var host = new Host([provider], parallelism: 2);
        await host.Setup(new TranslationRoutingRule { ProviderId = "p" });
        host.Cms.Put(1, "en", new Dictionary<string, string> { ["Name"] = "Home", ["Intro"] = "Caf&eacute;" });
        host.Cms.Put(2, "en", new Dictionary<string, string> { ["Body"] = "<p>a&amp;b</p>" });

        var (job, items) = await host.Run(1, 2);

        Assert.Equal(TranslationJobStatus.Completed, job.Status);
        Assert.Equal(2, job.CompletedItems);
        Assert.All(items, i => Assert.Equal(("p", TranslationItemStatus.Success), (i.ActualProviderId, i.Status)));
        Assert.Single(provider.Calls);
        Assert.Equal(3, provider.Calls[0].Segments.Count);
        Assert.Equal("key", provider.Calls[0].Credentials.Values.Keys.Single());
        Assert.Equal("p:Café", host.Cms.Get(1, "sv")!["Intro"]);
        Assert.Equal("p:<p>a&amp;b</p>", host.Cms.Get(2, "sv")!["Body"]);

        (job, items) = await host.Run(1, 2);

        Assert.Single(provider.Calls);
        Assert.Equal((TranslationJobStatus.Completed, 2, 0), (job.Status, job.CachedItems, job.CompletedItems));
        Assert.All(items, i => Assert.Equal(("cache", TranslationItemStatus.Cached), (i.ActualProviderId, i.Status)));
    }

    [Fact]
    public async Task ItemWithoutProperties_Succeeds_ItemWithoutProvider_Fails()
    {
        // Setup is never called, so no routing rule exists.
        var host = new Host([new ScriptedProvider("p", batching: false)]);
        // Content 1 has text only in "de", so with nothing in en to translate it succeeds with
        // provider "none". Content 2 fails for lack of a rule, and that one failure makes the job
        // CompletedWithErrors.
        host.Cms.Put(1, "de", new Dictionary<string, string> { ["Name"] = "Only German" });
        host.Cms.Put(2, "en", new Dictionary<string, string> { ["Name"] = "Home" });

        var (job, items) = await host.Run(1, 2);

        Assert.Equal((TranslationJobStatus.CompletedWithErrors, 1, 1), (job.Status, job.CompletedItems, job.FailedItems));
        Assert.Equal(("none", TranslationItemStatus.Success), (items[0].ActualProviderId, items[0].Status));
        Assert.Equal(TranslationItemStatus.Failed, items[1].Status);
        Assert.Contains("No routing rule matched", items[1].ErrorDetail);
    }

    [Fact]
    public async Task FailedBatch_AndTransientError_FallBack_PermanentErrorFailsItem()
    {
        // A transient failure from flaky and an exception from broken both move items down the
        // chain: flaky is called three times, broken twice, and every item ends on backup.
        var flaky = new ScriptedProvider("flaky", batching: true, _ => TranslationResult.Failure("flaky", "timeout", isTransient: true));
        var broken = new ScriptedProvider("broken", batching: false, _ => throw new InvalidOperationException("down"));
        var backup = new ScriptedProvider("backup", batching: false);
        var host = new Host([flaky, broken, backup]);
        await host.Setup(new TranslationRoutingRule { ProviderId = "flaky", FallbackProviderIds = ["broken", "backup"] });
        host.Cms.Put(1, "en", new Dictionary<string, string> { ["Name"] = "One" });
        host.Cms.Put(2, "en", new Dictionary<string, string> { ["Name"] = "Two" });

        var (job, items) = await host.Run(1, 2);

        Assert.Equal(TranslationJobStatus.Completed, job.Status);
        Assert.Equal(3, flaky.Calls.Count);
        Assert.Equal(2, broken.Calls.Count);
        Assert.All(items, i => Assert.Equal("backup", i.ActualProviderId));
        Assert.Equal("backup:Two", host.Cms.Get(2, "sv")!["Name"]);

        // The same backup instance is reused, so its count is already 2 from the first part. Still
        // being 2 afterwards shows that a non-transient failure fails the item without trying the
        // fallback.
        var refusing = new ScriptedProvider("refusing", batching: false, _ => TranslationResult.Failure("refusing", "unsupported language", isTransient: false));
        host = new Host([refusing, backup]);
        await host.Setup(new TranslationRoutingRule { ProviderId = "refusing", FallbackProviderIds = ["backup"] });
        host.Cms.Put(1, "en", new Dictionary<string, string> { ["Name"] = "One" });

        (job, items) = await host.Run(1);

        Assert.Equal((TranslationJobStatus.CompletedWithErrors, TranslationItemStatus.Failed), (job.Status, items[0].Status));
        Assert.Contains("unsupported language", items[0].ErrorDetail);
        Assert.Equal(2, backup.Calls.Count);
    }
}
