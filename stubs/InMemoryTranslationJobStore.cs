/*
 * Stand-in for SQL Server behind SqlTranslationJobStore, which this machine cannot run: jobs and
 * their items kept in memory under one lock, with the same statuses, counters, ordering, filtering
 * and paging as the SQL statements there.
 */
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Stubs;

public sealed class InMemoryTranslationJobStore : ITranslationJobStore
{
    private readonly Dictionary<Guid, TranslationJob> _jobs = new();
    private readonly Dictionary<Guid, TranslationJobItem> _items = new();
    private readonly object _lock = new();

    public Task EnsureSchemaAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<Guid> CreateJobAsync(TranslationJob job, IReadOnlyList<TranslationJobItem> items, CancellationToken ct = default)
    {
        lock (_lock)
        {
            _jobs[job.JobId] = job with
            {
                CreatedAt = DateTime.UtcNow,
                Status = TranslationJobStatus.Pending,
                TotalItems = items.Count,
                CompletedItems = 0,
                FailedItems = 0,
                CachedItems = 0,
                HangfireJobId = null
            };
            foreach (var item in items)
            {
                _items[item.ItemId] = item with { Status = TranslationItemStatus.Pending, ActualProviderId = null, ErrorDetail = null };
            }
        }
        return Task.FromResult(job.JobId);
    }

    public Task<TranslationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default)
    {
        lock (_lock) { return Task.FromResult(_jobs.GetValueOrDefault(jobId)); }
    }

    public Task<IReadOnlyList<TranslationJob>> GetRecentJobsAsync(int count = 50, CancellationToken ct = default)
    {
        lock (_lock)
        {
            return Task.FromResult<IReadOnlyList<TranslationJob>>(
                _jobs.Values.OrderByDescending(j => j.CreatedAt).Take(count).ToList());
        }
    }

    public Task<PagedResult<TranslationJob>> GetJobsAsync(JobFilter filter, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var matching = _jobs.Values
                .Where(j => filter.TargetLanguage is null || j.TargetLanguage.Equals(filter.TargetLanguage, StringComparison.OrdinalIgnoreCase))
                .Where(j => filter.Status is null || j.Status.ToString().Equals(filter.Status, StringComparison.OrdinalIgnoreCase))
                .Where(j => filter.Editor is null || (j.CreatedBy?.Contains(filter.Editor, StringComparison.OrdinalIgnoreCase) ?? false))
                .Where(j => filter.From is null || j.CreatedAt >= filter.From)
                .Where(j => filter.To is null || j.CreatedAt <= filter.To)
                .OrderByDescending(j => j.CreatedAt)
                .ToList();
            return Task.FromResult(new PagedResult<TranslationJob>
            {
                Items = matching.Skip(filter.Offset).Take(filter.PageSize).ToList(),
                TotalCount = matching.Count,
                Page = filter.Page,
                PageSize = filter.PageSize
            });
        }
    }

    public Task<IReadOnlyList<TranslationJobItem>> GetJobItemsAsync(Guid jobId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            return Task.FromResult<IReadOnlyList<TranslationJobItem>>(
                _items.Values.Where(i => i.JobId == jobId).OrderBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase).ToList());
        }
    }

    public Task UpdateJobStatusAsync(Guid jobId, TranslationJobStatus status, CancellationToken ct = default) =>
        UpdateJob(jobId, j => j with { Status = status });

    public Task SetHangfireJobIdAsync(Guid jobId, string hangfireJobId, CancellationToken ct = default) =>
        UpdateJob(jobId, j => j with { HangfireJobId = hangfireJobId });

    public Task UpdateItemStatusAsync(
        Guid itemId, TranslationItemStatus status, string? actualProviderId, string? errorDetail,
        CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_items.TryGetValue(itemId, out var item))
            {
                _items[itemId] = item with { Status = status, ActualProviderId = actualProviderId, ErrorDetail = errorDetail };
            }
        }
        return Task.CompletedTask;
    }

    public Task IncrementCompletedAsync(Guid jobId, CancellationToken ct = default) =>
        UpdateJob(jobId, j => j with { CompletedItems = j.CompletedItems + 1 });

    public Task IncrementFailedAsync(Guid jobId, CancellationToken ct = default) =>
        UpdateJob(jobId, j => j with { FailedItems = j.FailedItems + 1 });

    public Task IncrementCachedAsync(Guid jobId, CancellationToken ct = default) =>
        UpdateJob(jobId, j => j with { CachedItems = j.CachedItems + 1 });

    public Task DeleteAllJobsAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            _items.Clear();
            _jobs.Clear();
        }
        return Task.CompletedTask;
    }

    private Task UpdateJob(Guid jobId, Func<TranslationJob, TranslationJob> change)
    {
        lock (_lock)
        {
            if (_jobs.TryGetValue(jobId, out var job))
            {
                _jobs[jobId] = change(job);
            }
        }
        return Task.CompletedTask;
    }
}
