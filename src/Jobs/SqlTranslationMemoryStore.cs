/*
 * Persists and looks up translation-memory rows in the olm_TranslationMemory SQL Server table.
 * Each public method opens and disposes its own SqlConnection from the stored connection string,
 * so the store holds no other state. EnsureSchemaAsync must have created the table before the
 * other methods query it. Reads match on item, property, language, provider and source-text hash,
 * so a row with a different hash counts as a miss. SaveAsync's MERGE matches on the same columns
 * except the hash and overwrites that row in place. The delete methods clear rows by property, by
 * item or by whole language across every provider, and GetCachedGuidsAsync reports which of the
 * given items have any row.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Jobs;

/// <summary>
/// SQL Server-backed implementation of ITranslationMemoryStore.
/// Uses Dapper for all database access and MERGE for atomic upserts.
/// Schema: olm_TranslationMemory.
/// </summary>
public sealed class SqlTranslationMemoryStore : ITranslationMemoryStore
{
    /// <summary>
    /// The only field, set once in the constructor and read by every method to open a fresh
    /// connection per call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// The string is stored as given and not checked here; a bad value only surfaces when a method
    /// first opens a connection.
    /// </summary>
    public SqlTranslationMemoryStore(string connectionString)
        => _connectionString = connectionString;

    // ── Schema ──────────────────────────────────────────────────────────────

    private const string SchemaScript = """

        -- Create table for new installations (ProviderId is part of the unique key from the start).
        IF NOT EXISTS (
            SELECT 1 FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_NAME = 'olm_TranslationMemory')
        BEGIN
            CREATE TABLE olm_TranslationMemory (
                RecordId        UNIQUEIDENTIFIER    NOT NULL DEFAULT NEWID() PRIMARY KEY,
                ContentGuid     UNIQUEIDENTIFIER    NOT NULL,
                PropertyName    NVARCHAR(255)       NOT NULL,
                TargetLanguage  NVARCHAR(10)        NOT NULL,
                SourceTextHash  CHAR(64)            NOT NULL,
                TranslatedText  NVARCHAR(MAX)       NOT NULL,
                ProviderId      NVARCHAR(50)        NOT NULL,
                CachedAt        DATETIME2           NOT NULL,
                CONSTRAINT UQ_TM_Key
                    UNIQUE (ContentGuid, PropertyName, TargetLanguage, ProviderId)
            );
        END

        -- Migrate existing installations: rebuild UQ_TM_Key to include ProviderId.
        -- Safe to run repeatedly — the inner check is idempotent.
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UQ_TM_Key' AND object_id = OBJECT_ID('olm_TranslationMemory'))
        BEGIN
            DECLARE @hasProvider BIT = 0;
            SELECT @hasProvider = 1
            FROM   sys.index_columns ic
            JOIN   sys.columns       c  ON ic.object_id = c.object_id AND ic.column_id = c.column_id
            WHERE  ic.object_id = OBJECT_ID('olm_TranslationMemory')
              AND  ic.index_id  = (SELECT TOP 1 index_id FROM sys.indexes
                                   WHERE name = 'UQ_TM_Key' AND object_id = OBJECT_ID('olm_TranslationMemory'))
              AND  c.name = 'ProviderId';

            IF @hasProvider = 0
            BEGIN
                ALTER TABLE olm_TranslationMemory DROP CONSTRAINT UQ_TM_Key;
                ALTER TABLE olm_TranslationMemory ADD CONSTRAINT UQ_TM_Key
                    UNIQUE (ContentGuid, PropertyName, TargetLanguage, ProviderId);
            END
        END

        -- Drop the redundant index that duplicates the unique constraint's implicit index.
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_TM_Lookup' AND object_id = OBJECT_ID('olm_TranslationMemory'))
            DROP INDEX IX_TM_Lookup ON olm_TranslationMemory;
        """;

    /// <summary>
    /// Running the script repeatedly is harmless because each step is guarded by an existence
    /// check: the table is created only if missing, the unique key is rebuilt only when ProviderId
    /// is not among its columns, and IX_TM_Lookup is dropped only if present.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        try
        {
            // Dapper opens the closed connection for the call, and the whole script runs as one
            // batch.
            await conn.ExecuteAsync(SchemaScript);
        }
        catch (SqlException ex) when (ex.Number is 2714 or 1913)
        {
            // 2714 = object already exists (concurrent creation across multiple CMS nodes) — fine.
            // 1913 = index not found (can occur during SQL Server recovery windows).
        }
    }

    // ── Read ────────────────────────────────────────────────────────────────

    public async Task<TranslationMemoryRecord?> GetAsync(
        Guid contentGuid, string propertyName, string targetLanguage,
        string sourceTextHash, string providerId, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // The hash filter means a stored row for the same property, language and provider but
        // older source text returns no row, which callers see as a miss.
        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(new CommandDefinition(
            """
            SELECT * FROM olm_TranslationMemory
            WHERE ContentGuid    = @contentGuid
              AND PropertyName   = @propertyName
              AND TargetLanguage = @targetLanguage
              AND SourceTextHash = @sourceTextHash
              AND ProviderId     = @providerId
            """,
            new { contentGuid, propertyName, targetLanguage, sourceTextHash, providerId },
            cancellationToken: ct));

        // The dynamic row is copied into a typed record column by column through MapRecord.
        return row is null ? null : MapRecord(row);
    }

    /// <summary>
    /// Batch lookup — fetches all matching TM entries for a content item in a single query.
    /// Uses an inline VALUES table for the IN clause so that SQL Server does not need a
    /// sequential key scan.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, TranslationMemoryRecord?>> GetBatchAsync(
        Guid contentGuid,
        string targetLanguage,
        string providerId,
        IReadOnlyList<(string PropertyName, string SourceTextHash)> keys,
        CancellationToken ct = default)
    {
        // An empty key list returns an empty dictionary without touching the database.
        if (keys.Count == 0)
            return new Dictionary<string, TranslationMemoryRecord?>(StringComparer.OrdinalIgnoreCase);

        // Each key adds two parameters plus three shared ones, so 500 keys need 1003 parameters,
        // well under SQL Server's 2100-parameter limit; above 500 the method falls back to one
        // GetAsync round trip per key.
        if (keys.Count > 500)
        {
            // Per-key lookups for large batches to stay within SQL Server's parameter limit.
            var fallback = new Dictionary<string, TranslationMemoryRecord?>(StringComparer.OrdinalIgnoreCase);
            // In the fallback, a repeated property name simply overwrites the earlier entry, and
            // misses are stored as null.
            foreach (var k in keys)
                fallback[k.PropertyName] = await GetAsync(
                    contentGuid, k.PropertyName, targetLanguage, k.SourceTextHash, providerId, ct);
            return fallback;
        }

        await using var conn = new SqlConnection(_connectionString);
        // Values are bound as parameters; only generated parameter names are spliced into the SQL
        // text.
        var p = new DynamicParameters();
        // One "(@pnN, @phN)" row per key for the inline VALUES table.
        var rows = new string[keys.Count];
        for (var i = 0; i < keys.Count; i++)
        {
            p.Add($"pn{i}", keys[i].PropertyName);
            p.Add($"ph{i}", keys[i].SourceTextHash);
            // For two keys this yields "(@pn0, @ph0)" and "(@pn1, @ph1)", joined below into
            // "VALUES (@pn0, @ph0), (@pn1, @ph1)".
            rows[i] = $"(@pn{i}, @ph{i})";
        }
        // These three shared filters apply to every row of the VALUES table.
        p.Add("contentGuid",    contentGuid);
        p.Add("targetLanguage", targetLanguage);
        p.Add("providerId",     providerId);

        // INNER JOIN against an inline VALUES table for index-friendly equality lookups.
        // At most one row per (ContentGuid, TargetLanguage, ProviderId, PropertyName, SourceTextHash).
        var sql = $"""
            SELECT tm.*
            FROM olm_TranslationMemory tm
            INNER JOIN (VALUES {string.Join(", ", rows)})
                AS input(PropertyName, SourceTextHash)
                ON  tm.ContentGuid    = @contentGuid
                AND tm.TargetLanguage = @targetLanguage
                AND tm.ProviderId     = @providerId
                AND tm.PropertyName   = input.PropertyName
                AND tm.SourceTextHash = input.SourceTextHash
            """;

        // Only rows whose property and hash both match come back, so a property with a changed
        // source hash is absent from the result.
        var matchedRows = await conn.QueryAsync<dynamic>(new CommandDefinition(sql, p, cancellationToken: ct));
        // Matches are keyed by property name ignoring case; the returned dictionary is then built
        // from the requested keys, so every requested property gets an entry (null on a miss), and
        // a property name repeated in keys makes ToDictionary throw.
        var hits = matchedRows.ToDictionary(r => (string)r.PropertyName, MapRecord,
                                            StringComparer.OrdinalIgnoreCase);

        // Null for keys with no matching (or stale-hash) record.
        return keys.ToDictionary(
            k => k.PropertyName,
            k => hits.TryGetValue(k.PropertyName, out var r) ? r : null,
            StringComparer.OrdinalIgnoreCase);
    }

    // ── Write ───────────────────────────────────────────────────────────────

    public async Task SaveAsync(TranslationMemoryRecord record, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // The match ignores SourceTextHash, so saving a new translation for changed source text
        // replaces the existing row for that item, property, language and provider instead of
        // adding a second one, and the RecordId of an existing row is kept. An unset (default)
        // CachedAt is replaced with the current UTC time before it is sent.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            MERGE olm_TranslationMemory WITH (HOLDLOCK) AS target
            USING (SELECT @ContentGuid, @PropertyName, @TargetLanguage,
                          @SourceTextHash, @TranslatedText, @ProviderId, @CachedAt)
                AS source (ContentGuid, PropertyName, TargetLanguage,
                           SourceTextHash, TranslatedText, ProviderId, CachedAt)
            ON  target.ContentGuid    = source.ContentGuid
            AND target.PropertyName   = source.PropertyName
            AND target.TargetLanguage = source.TargetLanguage
            AND target.ProviderId     = source.ProviderId
            WHEN MATCHED THEN
                UPDATE SET SourceTextHash = source.SourceTextHash,
                           TranslatedText = source.TranslatedText,
                           ProviderId     = source.ProviderId,
                           CachedAt       = source.CachedAt
            WHEN NOT MATCHED THEN
                INSERT (RecordId, ContentGuid, PropertyName, TargetLanguage,
                        SourceTextHash, TranslatedText, ProviderId, CachedAt)
                VALUES (NEWID(), source.ContentGuid, source.PropertyName, source.TargetLanguage,
                        source.SourceTextHash, source.TranslatedText, source.ProviderId, source.CachedAt);
            """,
            new
            {
                record.ContentGuid,
                record.PropertyName,
                record.TargetLanguage,
                record.SourceTextHash,
                record.TranslatedText,
                record.ProviderId,
                CachedAt = record.CachedAt == default ? DateTime.UtcNow : record.CachedAt
            },
            cancellationToken: ct));
    }

    // ── Invalidation ─────────────────────────────────────────────────────────

    public async Task InvalidateAsync(Guid contentGuid, string propertyName, string targetLanguage, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        // Removes the row for this property and language under every provider, since ProviderId is
        // not in the filter; deleting nothing is not an error.
        await conn.ExecuteAsync(
            """
            DELETE FROM olm_TranslationMemory
            WHERE ContentGuid    = @contentGuid
              AND PropertyName   = @propertyName
              AND TargetLanguage = @targetLanguage
            """,
            new { contentGuid, propertyName, targetLanguage });
    }

    /// <summary>
    /// Clears every property and provider of one content item for one language, for example after
    /// the item changes as a whole.
    /// </summary>
    public async Task InvalidateForContentAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(
            """
            DELETE FROM olm_TranslationMemory
            WHERE ContentGuid    = @contentGuid
              AND TargetLanguage = @targetLanguage
            """,
            new { contentGuid, targetLanguage });
    }

    /// <summary>
    /// Deletes rows for all content items in this language, across all providers.
    /// </summary>
    public async Task InvalidateForLanguageAsync(string targetLanguage, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.ExecuteAsync(
            "DELETE FROM olm_TranslationMemory WHERE TargetLanguage = @targetLanguage",
            new { targetLanguage });
    }

    // ── Content guid polling ─────────────────────────────────────────────────

    /// <summary>Returns the subset of the supplied content GUIDs that have ≥1 cached TM row for the given language.</summary>
    public async Task<IReadOnlySet<Guid>> GetCachedGuidsAsync(
        string targetLanguage,
        IReadOnlyList<Guid> contentGuids,
        CancellationToken ct = default)
    {
        // An empty input list returns an empty set without a query.
        if (contentGuids.Count == 0) return new HashSet<Guid>();

        await using var conn = new SqlConnection(_connectionString);
        // Dapper expands the list parameter into one parameter per GUID inside the IN clause;
        // DISTINCT collapses items that have several property or provider rows to a single GUID.
        var results = await conn.QueryAsync<Guid>(
            """
            SELECT DISTINCT ContentGuid FROM olm_TranslationMemory
              WHERE TargetLanguage = @targetLanguage
                AND ContentGuid IN @contentGuids
            """,
            new { targetLanguage, contentGuids });
        // The result is a subset of the supplied GUIDs; items with no row for this language are
        // simply absent.
        return results.ToHashSet();
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    private static TranslationMemoryRecord MapRecord(dynamic r) => new()
    {
        RecordId        = r.RecordId,
        ContentGuid     = r.ContentGuid,
        PropertyName    = r.PropertyName,
        TargetLanguage  = r.TargetLanguage,
        SourceTextHash  = r.SourceTextHash,
        TranslatedText  = r.TranslatedText,
        ProviderId      = r.ProviderId,
        CachedAt        = r.CachedAt
    };
}
