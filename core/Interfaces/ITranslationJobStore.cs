/*
 * Persists translation jobs and their items, with per-job counters for completed, failed and
 * cached items and the Hangfire id of the background run. The example host creates the job with
 * its items, enqueues TranslationJobProcessor, and only then stores the returned Hangfire id, so
 * for a moment a job exists without one.
 */
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ITranslationJobStore
{
    Task EnsureSchemaAsync(CancellationToken ct = default);

    Task<Guid> CreateJobAsync(TranslationJob job, IReadOnlyList<TranslationJobItem> items, CancellationToken ct = default);

    Task<TranslationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default);

    Task<IReadOnlyList<TranslationJob>> GetRecentJobsAsync(int count = 50, CancellationToken ct = default);

    /// <summary>
    /// Paging follows JobFilter: Offset is (Page - 1) * PageSize, so page 3 with 50 per page skips
    /// 100 jobs.
    /// </summary>
    Task<PagedResult<TranslationJob>> GetJobsAsync(JobFilter filter, CancellationToken ct = default);

    Task<IReadOnlyList<TranslationJobItem>> GetJobItemsAsync(Guid jobId, CancellationToken ct = default);

    Task UpdateJobStatusAsync(Guid jobId, TranslationJobStatus status, CancellationToken ct = default);

    Task SetHangfireJobIdAsync(Guid jobId, string hangfireJobId, CancellationToken ct = default);

    Task UpdateItemStatusAsync(
        Guid itemId, TranslationItemStatus status, string? actualProviderId, string? errorDetail,
        CancellationToken ct = default);

    /// <summary>
    /// Each of these calls adds one to a counter; no method here sets a counter to a given value.
    /// </summary>
    Task IncrementCompletedAsync(Guid jobId, CancellationToken ct = default);

    Task IncrementFailedAsync(Guid jobId, CancellationToken ct = default);

    Task IncrementCachedAsync(Guid jobId, CancellationToken ct = default);

    Task DeleteAllJobsAsync(CancellationToken ct = default);
}
