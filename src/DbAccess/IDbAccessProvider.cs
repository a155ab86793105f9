/*
 * Contract for one database vendor's access layer. It holds connection settings (server, port,
 * credentials and authentication mode), quotes identifiers, builds connection strings and
 * connections, and reads the catalog list plus schema and relation tables for a catalog. The
 * new-project wizard fills the settings before calling GetCatalogList, and Table uses
 * GetQuotedIdentifier.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace JustQuery.DbAccess
{
    public interface IDbAccessProvider
    {
        string Name { get; }
        string Server { get; set; }
        string UserID { get; set; }
        string Password { get; set; }
        int Port { get; set; }
        bool UseIntegratedAuthentication { get; set; }
        bool IsSchemaInTableName { get; }
        char[] IdentifierEscapeChars { get; }

        string GetQuotedIdentifier(string identifier, bool ifRequired);
        string GetConnectionString(string catalog = null);
        DbConnection GetDbConnection(string catalog = null);
        List<string> GetCatalogList();
        DataTable GetDatabaseSchema(string catalog);
        DataTable GetDatabaseRelations(string catalog);
    }
}
