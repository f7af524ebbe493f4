/*
 * Persists translation projects and their items in two SQL Server tables through Dapper, opening a
 * new SqlConnection in every method, so the store keeps no state beyond the connection string.
 * EnsureSchemaAsync creates the tables, indexes and the ProviderTargetLanguage column when absent,
 * and it must run before the other methods can find their tables. Reads turn dynamic rows into
 * models through MapProject and MapItem, and GetAllAsync adds each project's distinct language
 * pairs from a second query. Writes of several items share one transaction and go through
 * InsertItemAsync, which skips an item whose project, content and language pair already have a
 * row.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Jobs;

public sealed class SqlTranslationProjectStore : ITranslationProjectStore
{
    /// <summary>
    /// This is the only state the store keeps, and each method opens its own connection from it.
    /// </summary>
    private readonly string _connectionString;

    // ── Schema management ────────────────────────────────────────────────────

    private const string SchemaScript = """

            IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'olm_TranslationProject')
            BEGIN
                CREATE TABLE olm_TranslationProject (
                    Id          UNIQUEIDENTIFIER    NOT NULL PRIMARY KEY,
                    Name        NVARCHAR(255)       NOT NULL,
                    Status      NVARCHAR(20)        NOT NULL DEFAULT 'InProgress',
                    CreatedBy   NVARCHAR(255)       NULL,
                    CreatedAt   DATETIME2           NOT NULL,
                    CompletedAt DATETIME2           NULL
                );
            END

            IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'olm_ProjectItem')
            BEGIN
                CREATE TABLE olm_ProjectItem (
                    Id              UNIQUEIDENTIFIER    NOT NULL PRIMARY KEY,
                    ProjectId       UNIQUEIDENTIFIER    NOT NULL,
                    ContentId       INT                 NOT NULL,
                    ContentGuid     UNIQUEIDENTIFIER    NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
                    ContentName     NVARCHAR(500)       NULL,
                    SourceLanguage  NVARCHAR(10)        NOT NULL,
                    TargetLanguage  NVARCHAR(10)        NOT NULL,
                    PublishState    NVARCHAR(20)        NOT NULL DEFAULT 'Draft',
                    TranslateName   BIT                 NOT NULL DEFAULT 1,
                    TranslateSlug   BIT                 NOT NULL DEFAULT 0,
                    ProviderId      NVARCHAR(50)        NULL,
                    AddedAt         DATETIME2           NOT NULL,
                    CONSTRAINT FK_olm_ProjectItem_Project
                        FOREIGN KEY (ProjectId) REFERENCES olm_TranslationProject(Id)
                );
                CREATE INDEX IX_olm_ProjectItem_ProjectId ON olm_ProjectItem(ProjectId);
                CREATE INDEX IX_olm_ProjectItem_ContentId  ON olm_ProjectItem(ContentId);
            END

            IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                           WHERE TABLE_NAME = 'olm_ProjectItem' AND COLUMN_NAME = 'ProviderTargetLanguage')
                ALTER TABLE olm_ProjectItem ADD ProviderTargetLanguage NVARCHAR(50) NULL;
            """;

    public SqlTranslationProjectStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Dapper opens the closed connection for this single call and closes it again. Every block in
    /// the script checks INFORMATION_SCHEMA first, so repeated runs change nothing. The final ALTER
    /// adds ProviderTargetLanguage to an existing olm_ProjectItem table that lacks it.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(SchemaScript);
    }

    // ── Projects ─────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<TranslationProject>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // ItemCount comes from a correlated subquery per project, so a project with no items gets
        // 0. The newest projects come first.
        var rows = (await conn.QueryAsync<dynamic>("""
            SELECT p.*,
                   (SELECT COUNT(*) FROM olm_ProjectItem i WHERE i.ProjectId = p.Id) AS ItemCount
            FROM olm_TranslationProject p
            ORDER BY p.CreatedAt DESC
            """)).ToList();

        // The early return means the IN query below never runs with an empty id list.
        if (rows.Count == 0) return Array.Empty<TranslationProject>();

        // Bulk-fetch distinct language pairs for all projects in one query
        var projectIds = rows.Select(r => (Guid)r.Id).ToArray();
        // Dapper expands @ids into one parameter per element of projectIds, so a single round trip
        // fetches the pairs for every listed project.
        var pairRows = await conn.QueryAsync<dynamic>("""
            SELECT DISTINCT ProjectId, SourceLanguage, TargetLanguage
            FROM olm_ProjectItem
            WHERE ProjectId IN @ids
            """, new { ids = projectIds });

        // DISTINCT has already collapsed repeats in SQL, so each group holds unique pairs. For
        // example, items en→de, en→de and en→fr in one project give that project the list (en,de),
        // (en,fr).
        var pairsByProject = pairRows
            .GroupBy(r => (Guid)r.ProjectId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<(string Source, string Target)>)g
                    .Select(r => ((string)r.SourceLanguage, (string)r.TargetLanguage))
                    .ToList());

        // The CreatedAt order from the first query is kept. A project with no items is missing
        // from pairsByProject and gets an empty pair list.
        return rows
            .Select<dynamic, TranslationProject>(r => MapProject(r, pairsByProject.TryGetValue((Guid)r.Id, out var p) ? p : Array.Empty<(string Source, string Target)>()))
            .ToList();
    }

    public async Task<TranslationProject?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // MapProject gets no pairs here, so LanguagePairs comes back empty. Only GetAllAsync fills
        // in the pairs.
        var row = await conn.QueryFirstOrDefaultAsync<dynamic>("""
            SELECT p.*,
                   (SELECT COUNT(*) FROM olm_ProjectItem i WHERE i.ProjectId = p.Id) AS ItemCount
            FROM olm_TranslationProject p
            WHERE p.Id = @id
            """, new { id });
        return row is null ? null : MapProject(row);
    }

    public async Task<IReadOnlyList<ProjectItem>> GetItemsAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // The items come back sorted by content name and then by target language, so one content
        // item's languages sit together.
        var rows = await conn.QueryAsync<dynamic>("""
            SELECT * FROM olm_ProjectItem WHERE ProjectId = @projectId
            ORDER BY ContentName, TargetLanguage
            """, new { projectId });
        return rows.Select(MapItem).ToList();
    }

    /// <summary>
    /// CreatedAt is taken from the UTC clock, not from the project, and CompletedAt stays null. If
    /// any item insert throws, the transaction is disposed without a commit, so neither the project
    /// row nor its items are kept.
    /// </summary>
    public async Task<Guid> CreateAsync(
        TranslationProject project, IReadOnlyList<ProjectItem> items, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        await conn.ExecuteAsync("""
            INSERT INTO olm_TranslationProject (Id, Name, Status, CreatedBy, CreatedAt)
            VALUES (@Id, @Name, @Status, @CreatedBy, @CreatedAt)
            """,
            new
            {
                project.Id, project.Name, project.Status,
                project.CreatedBy,
                CreatedAt = DateTime.UtcNow
            }, tx);

        // Each item is written with its own ProjectId value, inside the same transaction as the
        // project row.
        foreach (var item in items)
            await InsertItemAsync(conn, tx, item, item.ProjectId);

        await tx.CommitAsync(ct);
        return project.Id;
    }

    /// <summary>
    /// The items are added in one transaction, so either all the new rows commit or none do. Items
    /// already present for the same project, content and language pair are skipped without an
    /// error.
    /// </summary>
    public async Task AddItemsAsync(Guid projectId, IReadOnlyList<ProjectItem> items, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        foreach (var item in items)
            await InsertItemAsync(conn, tx, item, projectId);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Deleting an id that does not exist affects no rows and raises no error.
    /// </summary>
    public async Task RemoveItemAsync(Guid itemId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(
            "DELETE FROM olm_ProjectItem WHERE Id = @itemId", new { itemId });
    }

    public async Task<int> GetProjectItemCountAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // COUNT(*) always returns exactly one row, so QueryFirstAsync gets 0 for a project without
        // items.
        return await conn.QueryFirstAsync<int>(
            "SELECT COUNT(*) FROM olm_ProjectItem WHERE ProjectId = @projectId", new { projectId });
    }

    public async Task CompleteAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // An unknown projectId updates no rows. CompletedAt uses UTC, like the other timestamps
        // this store writes.
        await conn.ExecuteAsync("""
            UPDATE olm_TranslationProject SET Status = 'Completed', CompletedAt = @now
            WHERE Id = @projectId
            """, new { projectId, now = DateTime.UtcNow });
    }

    public async Task DeleteAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Items must be deleted before the project, because the foreign key on olm_ProjectItem
        // blocks deleting a project that still has rows.
        await conn.ExecuteAsync("""
            DELETE FROM olm_ProjectItem WHERE ProjectId = @projectId;
            DELETE FROM olm_TranslationProject WHERE Id = @projectId
            """, new { projectId });
    }

    public async Task<IReadOnlySet<int>> GetMemberContentIdsAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // DISTINCT is needed because one content item has a row per language pair. The set answers
        // whether a content item belongs to the project.
        var ids = await conn.QueryAsync<int>(
            "SELECT DISTINCT ContentId FROM olm_ProjectItem WHERE ProjectId = @projectId",
            new { projectId });
        return ids.ToHashSet();
    }

    public async Task<IReadOnlyList<ProjectItem>> GetItemsByContentIdsAsync(
        Guid projectId, IReadOnlyList<int> contentIds, CancellationToken ct = default)
    {
        // The early return avoids building the invalid SQL "IN ()" when there are no ids.
        if (contentIds.Count == 0) return Array.Empty<ProjectItem>();
        await using var conn = new SqlConnection(_connectionString);
        // Each id gets its own numbered parameter. For example, three ids give "@id0,@id1,@id2",
        // and the loop below binds id0, id1 and id2 to the matching positions in contentIds.
        var paramNames = string.Join(",", contentIds.Select((_, i) => $"@id{i}"));
        var sql = $"SELECT * FROM olm_ProjectItem WHERE ProjectId = @projectId AND ContentId IN ({paramNames})";
        var p = new DynamicParameters();
        p.Add("projectId", projectId);
        for (var i = 0; i < contentIds.Count; i++)
            p.Add($"id{i}", contentIds[i]);
        var rows = await conn.QueryAsync<dynamic>(sql, p);
        return rows.Select(MapItem).ToList();
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    private static Task InsertItemAsync(SqlConnection conn, DbTransaction tx, ProjectItem item, Guid projectId)
        => conn.ExecuteAsync("""
            IF NOT EXISTS (
                SELECT 1 FROM olm_ProjectItem
                WHERE ProjectId = @ProjectId AND ContentId = @ContentId
                  AND SourceLanguage = @SourceLanguage AND TargetLanguage = @TargetLanguage)
            INSERT INTO olm_ProjectItem
                (Id, ProjectId, ContentId, ContentGuid, ContentName,
                 SourceLanguage, TargetLanguage, PublishState, TranslateName, TranslateSlug,
                 ProviderId, ProviderTargetLanguage, AddedAt)
            VALUES
                (@Id, @ProjectId, @ContentId, @ContentGuid, @ContentName,
                 @SourceLanguage, @TargetLanguage, @PublishState, @TranslateName, @TranslateSlug,
                 @ProviderId, @ProviderTargetLanguage, @AddedAt)
            """,
            new
            {
                item.Id, ProjectId = projectId, item.ContentId, item.ContentGuid, item.ContentName,
                item.SourceLanguage, item.TargetLanguage, item.PublishState,
                item.TranslateName, item.TranslateSlug, item.ProviderId, item.ProviderTargetLanguage,
                AddedAt = DateTime.UtcNow
            }, tx);

    /// <summary>
    /// ItemCount falls back to 0 when the row has no value for it. When no pairs are passed,
    /// LanguagePairs is an empty array rather than null.
    /// </summary>
    private static TranslationProject MapProject(dynamic r, IReadOnlyList<(string Source, string Target)>? pairs = null) => new()
    {
        Id          = r.Id,
        Name        = r.Name,
        Status      = r.Status,
        CreatedBy   = r.CreatedBy,
        CreatedAt   = r.CreatedAt,
        CompletedAt = r.CompletedAt,
        ItemCount   = r.ItemCount ?? 0,
        LanguagePairs = pairs ?? Array.Empty<(string, string)>()
    };

    /// <summary>
    /// A null TranslateName becomes true and a null TranslateSlug becomes false, which matches the
    /// column defaults in the schema script.
    /// </summary>
    private static ProjectItem MapItem(dynamic r) => new()
    {
        Id                    = r.Id,
        ProjectId             = r.ProjectId,
        ContentId             = r.ContentId,
        ContentGuid           = r.ContentGuid,
        ContentName           = r.ContentName,
        SourceLanguage        = r.SourceLanguage,
        TargetLanguage        = r.TargetLanguage,
        PublishState          = r.PublishState,
        TranslateName         = r.TranslateName ?? true,
        TranslateSlug         = r.TranslateSlug ?? false,
        ProviderId            = r.ProviderId,
        ProviderTargetLanguage = r.ProviderTargetLanguage,
        AddedAt               = r.AddedAt
    };
}
