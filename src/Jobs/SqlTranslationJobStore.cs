/*
 * Persists translation jobs and their items in two SQL Server tables through Dapper, opening a
 * fresh connection per call, so the only shared state is the connection string. EnsureSchemaAsync
 * has to run before the other methods, because it creates the tables and adds later columns when
 * they are missing. CreateJobAsync writes a job row and all its item rows in one transaction. The
 * query methods map rows back to models through MapJob and MapItem. The update methods change
 * status, provider, error and counter columns one statement at a time.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Jobs;

/// <summary>SQL Server–backed job persistence for TranslationJob / TranslationJobItem.</summary>
public sealed class SqlTranslationJobStore : ITranslationJobStore
{
    /// <summary>
    /// The only instance state; every method builds its own SqlConnection from it, so instances can
    /// be shared across concurrent callers.
    /// </summary>
    private readonly string _connectionString;

    public SqlTranslationJobStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Idempotent: each CREATE or ALTER runs only when INFORMATION_SCHEMA lacks the table or
    /// column, so running it on every start is harmless. The checks match TABLE_NAME alone, without
    /// a schema name. The NOT NULL DEFAULT on TranslateName (1) and TranslateSlug (0) fills those
    /// values into rows that already exist when the columns are added.
    /// </summary>
    private const string SchemaScript = @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.TABLES
    WHERE TABLE_NAME = 'olm_TranslationJob')
BEGIN
    CREATE TABLE olm_TranslationJob (
        JobId           UNIQUEIDENTIFIER    NOT NULL PRIMARY KEY,
        JobName         NVARCHAR(255)       NULL,
        CreatedBy       NVARCHAR(255)       NULL,
        CreatedAt       DATETIME2           NOT NULL,
        SourceLanguage  NVARCHAR(10)        NOT NULL,
        TargetLanguage  NVARCHAR(10)        NOT NULL,
        Status          NVARCHAR(50)        NOT NULL,
        TotalItems      INT                 NOT NULL DEFAULT 0,
        CompletedItems  INT                 NOT NULL DEFAULT 0,
        FailedItems     INT                 NOT NULL DEFAULT 0,
        CachedItems     INT                 NOT NULL DEFAULT 0,
        HangfireJobId   NVARCHAR(50)        NULL
    );
END

IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.TABLES
    WHERE TABLE_NAME = 'olm_TranslationJobItem')
BEGIN
    CREATE TABLE olm_TranslationJobItem (
        ItemId              UNIQUEIDENTIFIER    NOT NULL PRIMARY KEY,
        JobId               UNIQUEIDENTIFIER    NOT NULL,
        ContentId           INT                 NOT NULL,
        ContentGuid         UNIQUEIDENTIFIER    NOT NULL,
        ItemName            NVARCHAR(500)       NULL,
        PublishState        NVARCHAR(20)        NOT NULL DEFAULT 'Draft',
        AssignedProviderId  NVARCHAR(50)        NULL,
        ActualProviderId    NVARCHAR(50)        NULL,
        Status              NVARCHAR(50)        NOT NULL DEFAULT 'Pending',
        ErrorDetail         NVARCHAR(MAX)       NULL,
        CONSTRAINT FK_olm_TranslationJobItem_Job
            FOREIGN KEY (JobId) REFERENCES olm_TranslationJob(JobId)
    );
    CREATE INDEX IX_olm_JobItem_JobId
        ON olm_TranslationJobItem(JobId);
END

IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'olm_TranslationJobItem' AND COLUMN_NAME = 'TranslateName')
    ALTER TABLE olm_TranslationJobItem ADD TranslateName BIT NOT NULL DEFAULT 1;

IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'olm_TranslationJobItem' AND COLUMN_NAME = 'TranslateSlug')
    ALTER TABLE olm_TranslationJobItem ADD TranslateSlug BIT NOT NULL DEFAULT 0;

IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'olm_TranslationJob' AND COLUMN_NAME = 'ProviderSourceLanguage')
    ALTER TABLE olm_TranslationJob ADD ProviderSourceLanguage NVARCHAR(50) NULL;

IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'olm_TranslationJob' AND COLUMN_NAME = 'ProviderTargetLanguage')
    ALTER TABLE olm_TranslationJob ADD ProviderTargetLanguage NVARCHAR(50) NULL;";

    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // No explicit OpenAsync is needed here, because Dapper opens a closed connection for the
        // call and closes it afterwards.
        await conn.ExecuteAsync(SchemaScript);
    }

    public async Task<Guid> CreateJobAsync(
        TranslationJob job,
        IReadOnlyList<TranslationJobItem> items,
        CancellationToken ct = default)
    {
        // The connection is opened explicitly because BeginTransactionAsync needs an open
        // connection.
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // If any insert below throws, CommitAsync is never reached and disposing the uncommitted
        // transaction rolls back the job and any items already inserted.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // CreatedAt, Status and the counters come from the server side rather than from the job
        // object: the time is DateTime.UtcNow, the status is Pending, and the three progress
        // counters start at 0. TotalItems is items.Count, so an empty list creates a job with
        // TotalItems 0 and no item rows. HangfireJobId stays NULL until SetHangfireJobIdAsync.
        await conn.ExecuteAsync(@"
            INSERT INTO olm_TranslationJob
                (JobId,JobName,CreatedBy,CreatedAt,SourceLanguage,TargetLanguage,
                 ProviderSourceLanguage,ProviderTargetLanguage,
                 Status,TotalItems,CompletedItems,FailedItems,CachedItems)
            VALUES
                (@JobId,@JobName,@CreatedBy,@CreatedAt,@SourceLanguage,@TargetLanguage,
                 @ProviderSourceLanguage,@ProviderTargetLanguage,
                 @Status,@TotalItems,0,0,0)",
            new
            {
                job.JobId,
                job.JobName,
                job.CreatedBy,
                CreatedAt               = DateTime.UtcNow,
                job.SourceLanguage,
                job.TargetLanguage,
                job.ProviderSourceLanguage,
                job.ProviderTargetLanguage,
                Status                  = TranslationJobStatus.Pending.ToString(),
                TotalItems              = items.Count
            }, transaction: tx);

        foreach (var item in items)
        {
            // Each item uses its own item.JobId, not job.JobId, so callers must set it to the new
            // job's id. The foreign key rejects an id with no job row. ActualProviderId and
            // ErrorDetail are left NULL for UpdateItemStatusAsync to fill.
            await conn.ExecuteAsync(@"
                INSERT INTO olm_TranslationJobItem
                    (ItemId,JobId,ContentId,ContentGuid,ItemName,
                     PublishState,AssignedProviderId,Status,TranslateName,TranslateSlug)
                VALUES
                    (@ItemId,@JobId,@ContentId,@ContentGuid,@ItemName,
                     @PublishState,@AssignedProviderId,@Status,@TranslateName,@TranslateSlug)",
                new
                {
                    item.ItemId,
                    item.JobId,
                    item.ContentId,
                    item.ContentGuid,
                    item.ItemName,
                    item.PublishState,
                    item.AssignedProviderId,
                    Status         = TranslationItemStatus.Pending.ToString(),
                    item.TranslateName,
                    item.TranslateSlug
                }, transaction: tx);
        }

        await tx.CommitAsync(ct);
        // Returns the caller-supplied id; no id is generated here.
        return job.JobId;
    }

    public async Task<TranslationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        var row = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM olm_TranslationJob WHERE JobId = @jobId",
            new { jobId });
        // Returns null for an unknown id. MapJob uses Enum.Parse on Status, which throws if the
        // stored text is not a TranslationJobStatus name; the store itself always writes names via
        // ToString().
        return row is null ? null : MapJob(row);
    }

    public async Task<IReadOnlyList<TranslationJob>> GetRecentJobsAsync(int count = 50, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Newest first by CreatedAt. For example, count 50 with 120 jobs returns the 50 most
        // recent ones, and count 0 returns an empty list.
        var rows = await conn.QueryAsync(
            "SELECT TOP (@count) * FROM olm_TranslationJob ORDER BY CreatedAt DESC",
            new { count });
        return rows.Select(MapJob).ToList();
    }

    public async Task<PagedResult<TranslationJob>> GetJobsAsync(JobFilter filter, CancellationToken ct = default)
    {
        // A null TargetLanguage, Status, Editor, From or To turns its WHERE condition into a
        // match-all, so an empty filter pages over every job.
        var parms = new { filter.TargetLanguage, filter.Status, filter.Editor, filter.From, filter.To, filter.Offset, filter.PageSize };

        await using var conn = new SqlConnection(_connectionString);
        // Two statements run in one round trip: the page, then the total count under the same
        // WHERE without paging. Editor matches any substring of CreatedBy, and From and To are
        // both inclusive. For example, Offset 40 and PageSize 20 return rows 41–60 in newest-first
        // order. SQL Server rejects a negative OFFSET or a FETCH count below 1.
        using var multi = await conn.QueryMultipleAsync(@"
            SELECT * FROM olm_TranslationJob 
            WHERE (@TargetLanguage IS NULL OR TargetLanguage = @TargetLanguage)
              AND (@Status         IS NULL OR Status         = @Status)
              AND (@Editor         IS NULL OR CreatedBy LIKE '%' + @Editor + '%')
              AND (@From           IS NULL OR CreatedAt      >= @From)
              AND (@To             IS NULL OR CreatedAt      <= @To)
            ORDER BY CreatedAt DESC
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;

            SELECT COUNT(*) FROM olm_TranslationJob 
            WHERE (@TargetLanguage IS NULL OR TargetLanguage = @TargetLanguage)
              AND (@Status         IS NULL OR Status         = @Status)
              AND (@Editor         IS NULL OR CreatedBy LIKE '%' + @Editor + '%')
              AND (@From           IS NULL OR CreatedAt      >= @From)
              AND (@To             IS NULL OR CreatedAt      <= @To);", parms);

        // The reads must follow the statement order: the page rows first, then the single count
        // value.
        var rows = await multi.ReadAsync();
        var total = await multi.ReadFirstAsync<int>();
        // Page is copied from the filter as is; only Offset decides which rows were fetched.
        return new PagedResult<TranslationJob>
        {
            Items = rows.Select(MapJob).ToList(),
            TotalCount = total,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task<IReadOnlyList<TranslationJobItem>> GetJobItemsAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Sorted by ItemName ascending, where SQL Server puts NULL names first. An unknown job id
        // yields an empty list.
        var rows = await conn.QueryAsync(
            "SELECT * FROM olm_TranslationJobItem WHERE JobId = @jobId ORDER BY ItemName",
            new { jobId });
        return rows.Select(MapItem).ToList();
    }

    public async Task UpdateJobStatusAsync(Guid jobId, TranslationJobStatus status, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Stores the enum name, which MapJob parses back. An unknown jobId updates zero rows
        // without an error.
        await conn.ExecuteAsync(
            "UPDATE olm_TranslationJob SET Status = @status WHERE JobId = @jobId",
            new { jobId, status = status.ToString() });
    }

    public async Task SetHangfireJobIdAsync(Guid jobId, string hangfireJobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Overwrites any earlier background-job reference for the same job.
        await conn.ExecuteAsync(
            "UPDATE olm_TranslationJob SET HangfireJobId = @hangfireJobId WHERE JobId = @jobId",
            new { jobId, hangfireJobId });
    }

    public async Task UpdateItemStatusAsync(
        Guid itemId,
        TranslationItemStatus status,
        string? actualProviderId,
        string? errorDetail,
        CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // All three columns are replaced on every call, so passing null for actualProviderId or
        // errorDetail clears a value stored earlier.
        await conn.ExecuteAsync(@"
            UPDATE olm_TranslationJobItem
            SET Status = @status, ActualProviderId = @actualProviderId, ErrorDetail = @errorDetail
            WHERE ItemId = @itemId",
            new
            {
                itemId,
                status          = status.ToString(),
                actualProviderId,
                errorDetail
            });
    }

    public async Task IncrementCompletedAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // The increment happens inside one UPDATE, so concurrent workers finishing items of the
        // same job do not lose counts. Nothing here keeps the counters within TotalItems.
        await conn.ExecuteAsync(
            "UPDATE olm_TranslationJob SET CompletedItems = CompletedItems + 1 WHERE JobId = @jobId",
            new { jobId });
    }

    public async Task IncrementFailedAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Same single-statement increment as IncrementCompletedAsync, applied to FailedItems.
        await conn.ExecuteAsync(
            "UPDATE olm_TranslationJob SET FailedItems = FailedItems + 1 WHERE JobId = @jobId",
            new { jobId });
    }

    public async Task IncrementCachedAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Same single-statement increment, applied to CachedItems.
        await conn.ExecuteAsync(
            "UPDATE olm_TranslationJob SET CachedItems = CachedItems + 1 WHERE JobId = @jobId",
            new { jobId });
    }

    public async Task DeleteAllJobsAsync(CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Items are deleted before jobs because the foreign key from olm_TranslationJobItem would
        // block deleting job rows that still have items.
        await conn.ExecuteAsync(
            "DELETE FROM olm_TranslationJobItem; DELETE FROM olm_TranslationJob;");
    }

    // ── Private helpers ────────────────────────────────────────────────────────

    private static TranslationJob MapJob(dynamic r) => new()
    {
        JobId                   = r.JobId,
        JobName                 = r.JobName,
        CreatedBy               = r.CreatedBy,
        CreatedAt               = r.CreatedAt,
        SourceLanguage          = r.SourceLanguage,
        TargetLanguage          = r.TargetLanguage,
        ProviderSourceLanguage  = r.ProviderSourceLanguage,
        ProviderTargetLanguage  = r.ProviderTargetLanguage,
        Status                  = Enum.Parse<TranslationJobStatus>((string)r.Status),
        TotalItems              = r.TotalItems,
        CompletedItems          = r.CompletedItems,
        FailedItems             = r.FailedItems,
        CachedItems             = r.CachedItems,
        HangfireJobId           = r.HangfireJobId
    };

    /// <summary>
    /// Converts a dynamic Dapper row into a TranslationJobItem. Enum.Parse throws on a Status that
    /// is not a TranslationItemStatus name. The null fallbacks for TranslateName (true) and
    /// TranslateSlug (false) match the column defaults in SchemaScript.
    /// </summary>
    private static TranslationJobItem MapItem(dynamic r) => new()
    {
        ItemId              = r.ItemId,
        JobId               = r.JobId,
        ContentId           = r.ContentId,
        ContentGuid         = r.ContentGuid,
        ItemName            = r.ItemName,
        PublishState        = r.PublishState,
        AssignedProviderId  = r.AssignedProviderId,
        ActualProviderId    = r.ActualProviderId,
        Status              = Enum.Parse<TranslationItemStatus>((string)r.Status),
        ErrorDetail         = r.ErrorDetail,
        TranslateName       = r.TranslateName ?? true,
        TranslateSlug       = r.TranslateSlug ?? false
    };
}
