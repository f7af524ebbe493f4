/*
 * Lets ASP.NET Core Data Protection read and write its key ring from a SQL Server table instead of
 * local storage. The constructor creates the table when missing, so building the repository needs
 * a reachable database. GetAllElements turns each stored row back into an XElement, and
 * StoreElement inserts or overwrites a row by friendly name. Each call opens and disposes its own
 * connection.
 */
using System.Xml.Linq;
using Dapper;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Data.SqlClient;

namespace OptiLanguageMaster.Infrastructure.Storage;

/// <summary>
/// Persists ASP.NET Core DataProtection keys in the MSSQL database so that
/// credentials encrypted in one container remain decryptable after a restart.
/// </summary>
public sealed class SqlDataProtectionKeyRepository : IXmlRepository
{
    private readonly string _connectionString;

    public SqlDataProtectionKeyRepository(string connectionString)
    {
        _connectionString = connectionString;
        // Schema creation runs synchronously here, so a database error surfaces when the
        // repository is constructed.
        EnsureSchema();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        using var conn = new SqlConnection(_connectionString);
        // Dapper opens the closed connection for the query. Rows come back in no guaranteed order,
        // and any row holding malformed XML makes XElement.Parse throw.
        return conn
            .Query<string>("SELECT XmlValue FROM olm_DataProtectionKeys")
            .Select(XElement.Parse)
            .ToList();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        using var conn = new SqlConnection(_connectionString);
        // MERGE with HOLDLOCK keeps two concurrent writers with the same friendly name from both
        // inserting. A matching name is overwritten with UpdatedAt refreshed and CreatedAt kept.
        // The XML is stored unindented.
        conn.Execute("""
            MERGE olm_DataProtectionKeys WITH (HOLDLOCK) AS t
            USING (SELECT @FriendlyName AS FriendlyName) AS s
                ON t.FriendlyName = s.FriendlyName
            WHEN MATCHED THEN
                UPDATE SET XmlValue = @XmlValue, UpdatedAt = GETUTCDATE()
            WHEN NOT MATCHED THEN
                INSERT (FriendlyName, XmlValue, CreatedAt, UpdatedAt)
                VALUES (@FriendlyName, @XmlValue, GETUTCDATE(), GETUTCDATE());
            """, new { FriendlyName = friendlyName, XmlValue = element.ToString(SaveOptions.DisableFormatting) });
    }

    private void EnsureSchema()
    {
        using var conn = new SqlConnection(_connectionString);
        // The existence check matches on table name alone, in any schema, so repeated runs are
        // harmless. FriendlyName at 450 characters fills the 900-byte index key limit for the
        // primary key.
        conn.Execute("""
            IF NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_NAME = 'olm_DataProtectionKeys')
            BEGIN
                CREATE TABLE olm_DataProtectionKeys (
                    FriendlyName    NVARCHAR(450)   NOT NULL PRIMARY KEY,
                    XmlValue        NVARCHAR(MAX)   NOT NULL,
                    CreatedAt       DATETIME2       NOT NULL,
                    UpdatedAt       DATETIME2       NOT NULL
                );
            END
            """);
    }
}
