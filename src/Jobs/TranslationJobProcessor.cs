/*
 * Runs one translation job from start to finish. ProcessAsync marks the job Running and builds a
 * plan per item through PrepareAllAsync and PrepareItemAsync. It then settles items with no
 * properties or no provider, and groups the rest by their first provider. Within each group, items
 * fully served from translation memory are written first; the others go through one batched
 * request or through per-item calls that walk the provider chain. Each settled item updates its
 * status, bumps a job counter in the store and sends ItemCompleted to the SignalR group named by
 * the job id. The final status is decided from the stored failed-item counter.
 */
using Hangfire;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Core.Services;
using OptiLanguageMaster.Core.Utilities;
using OptiLanguageMaster.Infrastructure.Hubs;

namespace OptiLanguageMaster.Infrastructure.Jobs;

/// <summary>
/// Holds the stores and services for a job run; the scoped services injected here are used
/// directly, except during parallel preparation, which resolves its own property reader per task.
/// </summary>
public sealed class TranslationJobProcessor
{
    private readonly ITranslationJobStore _jobStore;
    private readonly IRoutingRuleStore _ruleStore;
    private readonly ICredentialStore _credentialStore;
    private readonly IProviderCatalog _providerCatalog;
    /// <summary>
    /// Used only on the sequential preparation path; the parallel path gets a fresh reader from
    /// _scopeFactory for each item.
    /// </summary>
    private readonly IContentPropertyReader _propertyReader;
    private readonly ITranslationWriter _translationWriter;
    private readonly ITranslationMemoryStore _memoryStore;
    /// <summary>
    /// Messages go to a group keyed by the job id string, so only clients that joined that job's
    /// group receive them.
    /// </summary>
    private readonly IHubContext<TranslationProgressHub> _hub;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Upper bound on concurrent item preparations, clamped to at least 1 in the constructor.
    /// </summary>
    private readonly int _parallelism;

    public TranslationJobProcessor(
        ITranslationJobStore jobStore,
        IRoutingRuleStore ruleStore,
        ICredentialStore credentialStore,
        IProviderCatalog providerCatalog,
        IContentPropertyReader propertyReader,
        ITranslationWriter translationWriter,
        ITranslationMemoryStore memoryStore,
        IHubContext<TranslationProgressHub> hub,
        IServiceScopeFactory scopeFactory,
        TranslationProcessorOptions? processorOptions = null)
    {
        _jobStore = jobStore;
        _ruleStore = ruleStore;
        _credentialStore = credentialStore;
        _providerCatalog = providerCatalog;
        _propertyReader = propertyReader;
        _translationWriter = translationWriter;
        _memoryStore = memoryStore;
        _hub = hub;
        _scopeFactory = scopeFactory;
        // A missing options object and a zero or negative setting both end up as 1, e.g.
        // Parallelism = -3 gives Math.Max(1, -3) = 1, which selects the sequential preparation
        // path.
        _parallelism = Math.Max(1, processorOptions?.Parallelism ?? 1);
    }

    /// <summary>
    /// Hangfire entry point. Retries are disabled (<c>Attempts = 0</c>): a failed item is recorded as Failed
    /// on the individual <see cref="TranslationJobItem"/> instead of the job being re-queued.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task ProcessAsync(Guid jobId, IJobCancellationToken hangfireToken)
    {
        // Linking to Hangfire's shutdown token lets a server shutdown stop the job between items;
        // the loops below check ct.IsCancellationRequested.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(hangfireToken.ShutdownToken);
        CancellationToken ct = cts.Token;

        var job = await _jobStore.GetJobAsync(jobId, ct);
        // An unknown job id ends the run without writing any status or sending JobCompleted.
        if (job is null)
        {
            return;
        }

        await _jobStore.UpdateJobStatusAsync(jobId, TranslationJobStatus.Running, ct);

        var credentials = await _credentialStore.GetAllAsync(ct);
        // Only providers that are both enabled and configured are eligible for rule-based routing;
        // the set ignores case, so "x" and "X" are the same provider. Items with an assigned
        // provider bypass this set.
        var enabledProviders = credentials
            .Where(c => c.IsEnabled && c.IsConfigured)
            .Select(c => c.ProviderId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var rules = await _ruleStore.GetAllAsync(ct);
        // Rules and items are loaded once and shared by every item's preparation.
        var items = await _jobStore.GetJobItemsAsync(jobId, ct);

        // ------------------------------------------------------------------
        // Phase 1 - plan: read content properties once, resolve the provider chain and split every property
        // into "already in Translation Memory" (applied for free, no API call) and "needs translation".
        // ------------------------------------------------------------------
        var prepared = await PrepareAllAsync(job, items, rules, enabledProviders, ct);

        // Everything that needs no external API call is handled right away.
        foreach (var p in prepared)
        {
            // Cancellation is checked before each item here and before each provider group below;
            // when cancelled, the job is marked Cancelled and no JobCompleted message is sent.
            if (ct.IsCancellationRequested)
            {
                await _jobStore.UpdateJobStatusAsync(jobId, TranslationJobStatus.Cancelled, CancellationToken.None);
                return;
            }

            // An item with nothing to translate counts as a completed success with provider
            // "none", not as a cached item.
            if (p.NoProperties)
            {
                await _jobStore.UpdateItemStatusAsync(p.Item.ItemId, TranslationItemStatus.Success, "none", null, ct);
                await _jobStore.IncrementCompletedAsync(job.JobId, ct);
                await BroadcastItemAsync(job.JobId, p.Item, "success", "none", null, ct);
            }
            else if (p.NoProvider)
            {
                // An empty provider chain counts as a failure, which later makes the job
                // CompletedWithErrors.
                await Fail(job.JobId, p.Item, "No routing rule matched. Configure a catch-all rule in the routing settings.", ct);
            }
        }

        // Only items with properties and a non-empty chain reach the grouping phase; items settled
        // in the loop above are excluded here.
        var workable = prepared.Where(p => !p.NoProperties && !p.NoProvider).ToList();

        // ------------------------------------------------------------------
        // Phase 2 - per-provider groups: batching providers send the items of that provider in a single
        // request; other providers still get one call per item. Items whose every property sits
        // in the cache are finalized without any provider call.
        // ------------------------------------------------------------------
        // Every item first routes to its highest-priority provider; keying by that provider keeps batching intact.
        foreach (var group in workable.GroupBy(p => p.ProviderChain[0]))
        {
            if (ct.IsCancellationRequested)
            {
                await _jobStore.UpdateJobStatusAsync(jobId, TranslationJobStatus.Cancelled, CancellationToken.None);
                return;
            }

            // Materialised once because the group is enumerated twice, once for cached items and
            // once for uncached items.
            var groupList = group.ToList();
            var providerId = group.Key;

            // Split the group: Translation Memory hits need no provider at all.
            foreach (var p in groupList.Where(p => p.AllCached))
            {
                await FinalizeCachedItemAsync(job, p, ct);
            }

            var needsApi = groupList.Where(p => !p.AllCached).ToList();
            if (needsApi.Count == 0)
            {
                continue;
            }

            // Resolved for the group's primary provider only; fallback providers are looked up per
            // item inside TranslateItemAsync.
            var provider = _providerCatalog.GetById(providerId);
            var credential = await _credentialStore.GetAsync(providerId, ct);

            // Batching needs a catalog entry, a stored credential, batch support and at least two
            // items. A single item, or a primary provider missing from the catalog or the
            // credential store, goes through TranslateItemAsync instead, which walks the item's
            // full chain.
            if (provider is not null && credential is not null && provider.SupportsBatching && needsApi.Count > 1)
            {
                // Returns the whole group if the single request failed, or an empty list once each
                // item has been written or failed on its own.
                var failedBatchItems = await TryBatchGroupAsync(job, needsApi, provider, credential, ct);

                // If the batch request failed, every item gets its own provider call.
                foreach (var failed in failedBatchItems)
                {
                    // Each item restarts at the first entry of its own chain, so the primary
                    // provider is asked again per item before any fallback.
                    await TranslateItemAsync(job, failed, ct);
                }

                continue;
            }

            foreach (var p in needsApi)
            {
                await TranslateItemAsync(job, p, ct);
            }
        }

        // The job is re-read because the counters were incremented in the store during the run;
        // e.g. FailedItems = 2 gives CompletedWithErrors, while 0 or a missing job gives
        // Completed.
        var finalJob = await _jobStore.GetJobAsync(jobId, ct);
        var finalStatus = (finalJob?.FailedItems ?? 0) > 0 ? TranslationJobStatus.CompletedWithErrors : TranslationJobStatus.Completed;
        await _jobStore.UpdateJobStatusAsync(jobId, finalStatus, ct);
        // Watchers of this job's group receive the final status as its enum name.
        await _hub.Clients.Group(jobId.ToString()).SendAsync("JobCompleted", new { JobId = jobId, Status = finalStatus.ToString() }, ct);
    }

    /// <summary>
    /// Builds one plan per item in input order. Each iteration or task writes only its own index of
    /// the result array, so no locking is needed and result[i] always belongs to items[i].
    /// </summary>
    private async Task<IReadOnlyList<PreparedItem>> PrepareAllAsync(
        TranslationJob job,
        IReadOnlyList<TranslationJobItem> items,
        IReadOnlyList<TranslationRoutingRule> rules,
        IReadOnlySet<string> enabledProviders,
        CancellationToken ct)
    {
        var result = new PreparedItem[items.Count];

        if (_parallelism <= 1)
        {
            // Default path: single reader on the job scope, no extra DB pressure.
            for (var i = 0; i < items.Count; i++)
            {
                // The sequential path reuses the injected reader and prepares items one after
                // another.
                result[i] = await PrepareItemAsync(job, items[i], rules, enabledProviders, _propertyReader, ct);
            }
        }
        else
        {
            // Each task opens its own scope so scoped services are never shared across threads.
            using var semaphore = new SemaphoreSlim(_parallelism);
            // All item tasks start at once, but the semaphore lets at most _parallelism of them
            // run PrepareItemAsync together. For example, with a limit of 4 and 10 items, six
            // tasks wait in WaitAsync. A cancelled token makes WaitAsync throw, and Task.WhenAll
            // passes that exception on to the caller.
            await Task.WhenAll(items.Select(async (item, i) =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    // Disposing the scope after each item releases the scoped services created for
                    // that item's reader.
                    using var scope = _scopeFactory.CreateScope();
                    var propertyReader = scope.ServiceProvider.GetRequiredService<IContentPropertyReader>();
                    result[i] = await PrepareItemAsync(job, item, rules, enabledProviders, propertyReader, ct);
                }
                finally
                {
                    semaphore.Release();
                }
            }));
        }

        return result;
    }

    /// <summary>
    /// Reads the item's translatable properties, resolves its provider chain and splits the
    /// properties into cached and uncached, using translation memory for the primary provider only.
    /// </summary>
    private async Task<PreparedItem> PrepareItemAsync(
        TranslationJob job,
        TranslationJobItem item,
        IReadOnlyList<TranslationRoutingRule> rules,
        IReadOnlySet<string> enabledProviders,
        IContentPropertyReader propertyReader,
        CancellationToken ct)
    {
        // The item's TranslateName and TranslateSlug flags are passed to the reader together with
        // the job's source language.
        var properties = await propertyReader.GetTranslatablePropertiesAsync(
            item.ContentId, job.SourceLanguage, item.TranslateName, item.TranslateSlug, ct);

        if (properties.Count == 0)
        {
            return PreparedItem.Empty(item);
        }

        // An item pinned to a provider gets a one-entry chain with no fallback, and it skips both
        // the routing rules and the enabled-provider filter.
        IReadOnlyList<string> providerChain = item.AssignedProviderId is not null
            ? [item.AssignedProviderId]
            : RoutingRuleEvaluator.ResolveChain(rules, enabledProviders, job.SourceLanguage, job.TargetLanguage);

        if (providerChain.Count == 0)
        {
            // The properties are kept so that NoProvider, which requires at least one property, is
            // true for this plan.
            return PreparedItem.WithNoProvider(item, properties);
        }

        var primary = providerChain[0];

        // Split into "already in Translation Memory for this provider" and "actually needs a provider call".
        var checks = properties.Select(p => (p.Name, TextHasher.Compute(p.Value))).ToList();
        // The lookup is keyed by content, target language and primary provider, with each property
        // name sent alongside a hash of its current source text.
        var hits = await _memoryStore.GetBatchAsync(item.ContentGuid, job.TargetLanguage, primary, checks, ct);

        var cachedValues = new Dictionary<string, string>();
        var uncached = new List<ContentProperty>();
        foreach (var p in properties)
        {
            // A missing key and a null record both leave the property uncached.
            if (hits.TryGetValue(p.Name, out var record) && record is not null)
            {
                cachedValues[p.Name] = record.TranslatedText;
            }
            else
            {
                uncached.Add(p);
            }
        }

        // When every property hit, UncachedProperties is empty and AllCached is true, which routes
        // the item to FinalizeCachedItemAsync.
        return new PreparedItem(item, properties, providerChain, cachedValues, uncached);
    }

    /// <summary>
    /// Translates every segment of a whole batch of items for one batching provider in a single
    /// request. Returns the whole group when that request fails (those items then need their own call).
    /// </summary>
    private async Task<IReadOnlyList<PreparedItem>> TryBatchGroupAsync(
        TranslationJob job,
        IReadOnlyList<PreparedItem> group,
        ITranslationProvider provider,
        ProviderCredentialRecord credential,
        CancellationToken ct)
    {
        // Flatten every "slot" == one uncached property of one item, remembering where each response segment belongs.
        var slots = new List<(PreparedItem Prepared, ContentProperty Property)>(group.Sum(p => p.UncachedProperties.Count));
        // Segments share their index with slots, and response segment i is mapped back through
        // slots[i]. For example, items with 2 and 3 uncached properties give five slots, and
        // segment 3 is the second item's second property. Capacity reads the size preallocated for
        // slots, which is still empty at this point.
        var segments = new List<TranslationSegment>(slots.Capacity);
        foreach (var prepared in group)
        {
            foreach (var prop in prepared.UncachedProperties)
            {
                slots.Add((prepared, prop));
                segments.Add(new TranslationSegment { Content = prop.Value, ContentType = prop.ContentType });
            }
        }

        // Job-specific provider language codes override the job languages when set; results are
        // still written and cached under job.TargetLanguage.
        var request = new TranslationRequest
        {
            SourceLanguage = job.ProviderSourceLanguage ?? job.SourceLanguage,
            TargetLanguage = job.ProviderTargetLanguage ?? job.TargetLanguage,
            Segments = segments,
            Credentials = credential.ToProviderCredentials()
        };

        TranslationResult result;
        try
        {
            result = await provider.TranslateAsync(request, ct);
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a transient failure, so it is handled the same way as an
            // unsuccessful response.
            result = TranslationResult.Failure(provider.ProviderId, ex.Message, isTransient: true);
        }

        if (!result.IsSuccess)
        {
            // The whole batch is re-tried item by item, which lets different providers in the chain pick it up.
            return group;
        }

        // Each item gets its own dictionary of new translations keyed by property name, filled
        // from the flat response list.
        var itemNewValues = group.ToDictionary(p => p.Item.ItemId, _ => new Dictionary<string, string>());
        for (var i = 0; i < slots.Count; i++)
        {
            var (prepared, prop) = slots[i];
            var translated = result.TranslatedSegments[i];
            // Only rich property bodies go through the editor/renderer; every other string is plain text whose
            // provider-returned HTML entities (&ccedil; etc.) must be decoded so names/slugs/meta aren't entity-encoded.
            if (prop.ContentType == SegmentContentType.PlainText)
            {
                // For example, an entity such as &ccedil; becomes the plain character before the
                // value is stored.
                translated = System.Net.WebUtility.HtmlDecode(translated);
            }

            itemNewValues[prepared.Item.ItemId][prop.Name] = translated;
        }

        foreach (var p in group)
        {
            // Stops before writing the next item once cancellation is requested.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var newValues = itemNewValues[p.Item.ItemId];
            // Merged so that the write receives every property, both the cached values and the
            // fresh translations.
            var finalValues = p.CachedValues.Concat(newValues).ToDictionary(x => x.Key, x => x.Value);

            // A failed / missing write must fail just this item and let the rest of the batch keep going instead
            // of rethrowing into Hangfire, which would abort the whole job.
            try
            {
                await _translationWriter.WriteTranslationAsync(
                    p.Item.ContentId, job.TargetLanguage, finalValues, p.Item.PublishState, ct, job.CreatedBy);
            }
            catch (Exception ex)
            {
                await Fail(job.JobId, p.Item, $"[{ex.GetType().Name}] {ex.Message}", ct);
                continue;
            }

            // In the batch path, translation memory is saved only for items whose write succeeded,
            // and each record is stored under result.ActualProviderId.
            foreach (var prop in p.UncachedProperties)
            {
                await _memoryStore.SaveAsync(new TranslationMemoryRecord
                {
                    ContentGuid = p.Item.ContentGuid,
                    PropertyName = prop.Name,
                    TargetLanguage = job.TargetLanguage,
                    SourceTextHash = TextHasher.Compute(prop.Value),
                    TranslatedText = newValues[prop.Name],
                    ProviderId = result.ActualProviderId,
                    CachedAt = DateTime.UtcNow
                }, ct);
            }

            await _jobStore.UpdateItemStatusAsync(p.Item.ItemId, TranslationItemStatus.Success, result.ActualProviderId, null, ct);
            await _jobStore.IncrementCompletedAsync(job.JobId, ct);
            await BroadcastItemAsync(job.JobId, p.Item, "success", result.ActualProviderId, null, ct);
        }

        // An empty list tells ProcessAsync that no item needs a per-item call.
        return [];
    }

    /// <summary>
    /// Walks the item's chain in order. A provider missing from the catalog or without a credential
    /// is skipped, a transient failure moves on to the next provider, and the first success or
    /// permanent error ends the walk.
    /// </summary>
    private async Task TranslateItemAsync(TranslationJob job, PreparedItem prepared, CancellationToken ct)
    {
        foreach (var providerId in prepared.ProviderChain)
        {
            var provider = _providerCatalog.GetById(providerId);
            if (provider is null)
            {
                continue;
            }

            var credential = await _credentialStore.GetAsync(providerId, ct);
            if (credential is null)
            {
                continue;
            }

            // All uncached properties of this item go into one request, and the response segments
            // are matched back to them by index.
            var request = new TranslationRequest
            {
                SourceLanguage = job.ProviderSourceLanguage ?? job.SourceLanguage,
                TargetLanguage = job.ProviderTargetLanguage ?? job.TargetLanguage,
                Segments = prepared.UncachedProperties
                    .Select(p => new TranslationSegment { Content = p.Value, ContentType = p.ContentType })
                    .ToList(),
                Credentials = credential.ToProviderCredentials()
            };

            TranslationResult result;
            try
            {
                result = await provider.TranslateAsync(request, ct);
            }
            catch (Exception ex)
            {
                result = TranslationResult.Failure(providerId, ex.Message, isTransient: true);
            }

            if (result.IsSuccess)
            {
                var newValues = new Dictionary<string, string>();
                for (var i = 0; i < prepared.UncachedProperties.Count; i++)
                {
                    var prop = prepared.UncachedProperties[i];
                    var translated = result.TranslatedSegments[i];
                    // Only rich property bodies go through the editor/renderer; every other string is plain text whose
                    // provider-returned HTML entities (&ccedil; etc.) must be decoded so names/slugs/meta aren't entity-encoded.
                    if (prop.ContentType == SegmentContentType.PlainText)
                    {
                        translated = System.Net.WebUtility.HtmlDecode(translated);
                    }

                    newValues[prop.Name] = translated;

                    // Each decoded translation is saved to memory as it is produced, before the
                    // content write below.
                    await _memoryStore.SaveAsync(new TranslationMemoryRecord
                    {
                        ContentGuid = prepared.Item.ContentGuid,
                        PropertyName = prop.Name,
                        TargetLanguage = job.TargetLanguage,
                        SourceTextHash = TextHasher.Compute(prop.Value),
                        TranslatedText = translated,
                        ProviderId = result.ActualProviderId,
                        CachedAt = DateTime.UtcNow
                    }, ct);
                }

                // The merged map gives the writer all properties, cached and new, in a single
                // call.
                var finalValues = prepared.CachedValues
                    .Concat(newValues)
                    .ToDictionary(x => x.Key, x => x.Value);

                // A failed / missing write must fail just this item, not rethrow into Hangfire (which would abort the job).
                try
                {
                    await _translationWriter.WriteTranslationAsync(
                        prepared.Item.ContentId, job.TargetLanguage, finalValues, prepared.Item.PublishState, ct, job.CreatedBy);
                }
                catch (Exception ex)
                {
                    await Fail(job.JobId, prepared.Item, $"[{ex.GetType().Name}] {ex.Message}", ct);
                    return;
                }

                await _jobStore.UpdateItemStatusAsync(prepared.Item.ItemId, TranslationItemStatus.Success, result.ActualProviderId, null, ct);
                await _jobStore.IncrementCompletedAsync(job.JobId, ct);
                await BroadcastItemAsync(job.JobId, prepared.Item, "success", result.ActualProviderId, null, ct);
                // Success returns at once, so later providers in the chain are never called.
                return;
            }

            if (!result.Error.IsTransient)
            {
                // For example, with chain [A, B], a transient failure from A tries B, while a
                // permanent error from A fails the item without trying B.
                await Fail(job.JobId, prepared.Item, $"Provider '{providerId}' returned a permanent error: {result.Error.Message}", ct);
                return;
            }

            // Transient: fall through to the next provider in the chain.
        }

        // Reached when every provider was skipped or failed transiently, or when the chain held no
        // usable provider.
        await Fail(job.JobId, prepared.Item, "Translation failed after trying all available providers.", ct);
    }

    /// <summary>
    /// Writes values taken entirely from translation memory. A success is recorded as Cached with
    /// provider "cache" and increments the cached counter rather than the completed counter.
    /// </summary>
    private async Task FinalizeCachedItemAsync(TranslationJob job, PreparedItem prepared, CancellationToken ct)
    {
        try
        {
            await _translationWriter.WriteTranslationAsync(
                prepared.Item.ContentId, job.TargetLanguage, prepared.CachedValues, prepared.Item.PublishState, ct, job.CreatedBy);
        }
        catch (Exception ex)
        {
            await Fail(job.JobId, prepared.Item, $"[{ex.GetType().Name}] {ex.Message}", ct);
            return;
        }

        await _jobStore.UpdateItemStatusAsync(prepared.Item.ItemId, TranslationItemStatus.Cached, "cache", null, ct);
        await _jobStore.IncrementCachedAsync(job.JobId, ct);
        await BroadcastItemAsync(job.JobId, prepared.Item, "cached", "cache", null, ct);
    }

    /// <summary>
    /// Shared failure path. It marks the item Failed with the message and no provider id,
    /// increments the failed counter that later decides CompletedWithErrors, and notifies watchers.
    /// </summary>
    private async Task Fail(Guid jobId, TranslationJobItem item, string message, CancellationToken ct)
    {
        await _jobStore.UpdateItemStatusAsync(item.ItemId, TranslationItemStatus.Failed, null, message, ct);
        await _jobStore.IncrementFailedAsync(jobId, ct);
        await BroadcastItemAsync(jobId, item, "failed", null, message, ct);
    }

    /// <summary>
    /// Sends ItemCompleted to the job's group; the callers in this class pass "success", "cached"
    /// or "failed" as the status.
    /// </summary>
    private Task BroadcastItemAsync(Guid jobId, TranslationJobItem item, string status, string? providerId, string? error, CancellationToken ct)
        => _hub.Clients.Group(jobId.ToString()).SendAsync(
            "ItemCompleted",
            new { item.ItemId, item.ContentId, Name = item.ItemName, Status = status, ProviderId = providerId, Error = error },
            ct);

    /// <summary>
    /// Per-item translation plan built in Phase 1: the resolved provider chain, property values already served
    /// from Translation Memory, and the properties that still need a real translation.
    /// </summary>
    private sealed record PreparedItem(
        TranslationJobItem Item,
        IReadOnlyList<ContentProperty> AllProperties,
        IReadOnlyList<string> ProviderChain,
        Dictionary<string, string> CachedValues,
        List<ContentProperty> UncachedProperties)
    {
        /// <summary>
        /// Plan for an item without properties: NoProperties is true, and both NoProvider and
        /// AllCached are false.
        /// </summary>
        public static PreparedItem Empty(TranslationJobItem item) =>
            new(item, [], [], [], []);

        /// <summary>
        /// Keeps the properties but has an empty chain, so NoProvider is true and AllCached is
        /// false.
        /// </summary>
        public static PreparedItem WithNoProvider(TranslationJobItem item, IReadOnlyList<ContentProperty> props) =>
            new(item, props, [], [], []);

        public bool NoProperties => AllProperties.Count == 0;
        public bool NoProvider => AllProperties.Count > 0 && ProviderChain.Count == 0;
        /// <summary>
        /// AllCached requires a non-empty chain, so neither special plan above counts as a cache
        /// hit; any routed item whose uncached list is empty qualifies.
        /// </summary>
        public bool AllCached => ProviderChain.Count > 0 && UncachedProperties.Count == 0;
    }
}
