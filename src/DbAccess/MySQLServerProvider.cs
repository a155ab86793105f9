/*
 * Implements IDbAccessProvider for MySQL. It builds connection strings from Server, Port, UserID
 * and Password, lists schemas, and reads column metadata and foreign-key column pairs from
 * INFORMATION_SCHEMA into DataTables. MySQL schemas are reported in the catalog columns, and every
 * schema column holds an empty string. Each query method opens its own connection and disposes it
 * through using.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace JustQuery.DbAccess
{
    class MySQLServerProvider : IDbAccessProvider
    {
        public string Name
        {
            get { return "MySQL"; }
        }
        public string Server { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool UseIntegratedAuthentication { get; set; }
        /// <summary>
        /// Always false, matching the empty schema columns returned by both metadata queries.
        /// </summary>
        public bool IsSchemaInTableName { get { return false; } }

        public MySQLServerProvider()
        {
        }

        /// <summary>
        /// Opener and closer are both backtick; GetQuotedIdentifier uses index 0 as the opener and
        /// index 1 as the closer.
        /// </summary>
        char[] _escapeChars = { '`', '`' };
        public char[] IdentifierEscapeChars
        {
            get { return _escapeChars; }
        }

        /// <summary>
        /// The identifier must be non-empty because its first character is read. With ifRequired
        /// true, "order date" becomes "`order date`" and "Orders" is left as is. With ifRequired
        /// false, "Orders" becomes "`Orders`". "`x`" is never wrapped again.
        /// </summary>
        public string GetQuotedIdentifier(string identifier, bool ifRequired)
        {
            //escape only if it is not already escaped
            if (identifier[0] != _escapeChars[0])
            {
                //Escape only if identifier has spaces or If It is not Column
                if (identifier.Contains(' ') || !ifRequired)
                {
                    identifier = string.Format("{0}{1}{2}", _escapeChars[0], identifier, _escapeChars[1]);
                }
            }
            return identifier;
        }

        public DbConnection GetDbConnection(string catalog = null)
        {
            string connString = GetConnectionString(catalog);
            return new MySqlConnection(connString);
        }

        public string GetConnectionString(string catalog = null)
        {
            string conString;
            // A Port of 0 omits the port key. For example, Server "db" with Port 3307 gives
            // "server=db;port=3307;user=...;password=...;".
            if (Port != 0)
            {
                conString = string.Format("server={0};port={1};user={2};password={3};", Server, Port, UserID, Password);
            }
            else
            {
                conString = string.Format("server={0};user={1};password={2};", Server, UserID, Password);
            }
            // A null or empty catalog connects without a default database, as GetCatalogList does.
            if (!string.IsNullOrEmpty(catalog))
            {
                conString += string.Format(";database={0}", catalog);
            }

            return conString;
        }

        public List<string> GetCatalogList()
        {
            var catalogs = new List<string>();
            using (var cnn = GetDbConnection())
            {
                cnn.Open();
                DbCommand cmd = cnn.CreateCommand();
                cmd.Connection = cnn;
                // Only base tables are counted, so a schema holding only views is not listed.
                // DISTINCT returns each schema once.
                cmd.CommandText = "SELECT DISTINCT TABLE_SCHEMA FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // System schemas are excluded by exact string match.
                    var notAllowed = new string[] { "mysql", "performance_schema" };
                    var c = reader.GetString(0);
                    if (!notAllowed.Contains(c))
                    {
                        catalogs.Add(c);
                    }
                }
            }
            return catalogs;
        }

        public DataTable GetDatabaseSchema(string catalog)
        {
            using (var cnn = GetDbConnection(catalog))
            {
                cnn.Open();
                // One row per column of each base table in the catalog, with MySQL's TABLE_SCHEMA
                // returned as TABLE_CATALOG, ordered by catalog, schema and table.
                var sql = @"SELECT DISTINCT 
                                            IST.TABLE_SCHEMA AS TABLE_CATALOG,
                                            '' AS TABLE_SCHEMA,
                                            IST.TABLE_NAME AS TABLE_NAME,
                                            ISC.COLUMN_NAME  AS COLUMN_NAME,
                                            ISC.DATA_TYPE AS DATA_TYPE
                                        FROM 
                                            INFORMATION_SCHEMA.TABLES IST 
                                            INNER JOIN INFORMATION_SCHEMA.COLUMNS ISC ON 
                                                   IST.TABLE_CATALOG = ISC.TABLE_CATALOG AND 
                                                   IST.TABLE_SCHEMA = ISC.TABLE_SCHEMA AND 
                                                   IST.TABLE_NAME = ISC.TABLE_NAME AND 
                                                   IST.TABLE_TYPE = 'BASE TABLE'
                                        WHERE IST.TABLE_SCHEMA = @catalog
                                        ORDER BY 1,2,3";
                var cmd = cnn.CreateCommand() as MySqlCommand;
                cmd.CommandText = sql;
                // The catalog is bound as a parameter rather than placed into the SQL text.
                cmd.Parameters.AddWithValue("@catalog", catalog);
                var da = new MySqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        public DataTable GetDatabaseRelations(string catalog)
        {
            using (var cnn = GetDbConnection(catalog))
            {
                cnn.Open();
                // Each row is one column of a foreign key, with the referencing column on the Left
                // and the referenced column on the Right. A composite key gives one row per
                // column, and those rows share a ConstraintName. The IS NOT NULL filters drop
                // primary and unique key entries, which have no referenced columns.
                var sql = @"SELECT TABLE_SCHEMA AS Left_TableCatalog
                                        ,'' AS Left_TableSchema
                                        ,TABLE_NAME AS Left_TableName
                                        ,COLUMN_NAME AS Left_ColumnName
                                        ,REFERENCED_TABLE_SCHEMA AS Right_TableCatalog
                                        ,'' AS Right_TableSchema
                                        ,REFERENCED_TABLE_NAME AS Right_TableName
                                        ,REFERENCED_COLUMN_NAME AS Right_ColumnName
                                        ,CONSTRAINT_NAME AS ConstraintName
                                    FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE
                                    WHERE TABLE_SCHEMA = @catalog
                                        AND REFERENCED_TABLE_SCHEMA IS NOT NULL
                                        AND REFERENCED_TABLE_NAME IS NOT NULL
                                        AND REFERENCED_COLUMN_NAME IS NOT NULL";
                var cmd = cnn.CreateCommand() as MySqlCommand;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@catalog", catalog);
                var da = new MySqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }
    }
}
