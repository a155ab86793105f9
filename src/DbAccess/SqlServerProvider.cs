/*
 * Connects to SQL Server through SqlClient, using either Windows or SQL login credentials, and
 * treats each database as a catalog by appending Initial Catalog to the connection string. It
 * lists the user databases from sys.databases. It reads INFORMATION_SCHEMA for the columns of base
 * tables and for foreign-key column pairs. Each query method opens and disposes its own
 * connection, and the result columns carry the aliases shared with the other providers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;

namespace JustQuery.DbAccess
{
    class SqlServerProvider : IDbAccessProvider
    {
        public string Name
        {
            get { return "SQL Server"; }
        }
        public string Server { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool UseIntegratedAuthentication { get; set; }

        public bool IsSchemaInTableName
        {
            get { return true; }
        }

        /// <summary>
        /// The opening and closing characters differ, so name parsing strips each of them
        /// separately.
        /// </summary>
        private char[] _escapeChars = new char[] { '[', ']' };

        public char[] IdentifierEscapeChars
        {
            get { return _escapeChars; }
        }

        /// <summary>
        /// Text that already starts with '[' is returned as is, even when ifRequired is false.
        /// Otherwise a name is bracketed when it has a space or when ifRequired is false: "Order
        /// Details" becomes "[Order Details]", and "Orders" with ifRequired true stays bare.
        /// </summary>
        public string GetQuotedIdentifier(string identifier, bool ifRequired)
        {
            if (identifier[0] != _escapeChars[0]) 
            {    
                if (identifier.Contains(' ')
                    || !ifRequired)
                {
                    identifier = string.Format("{0}{1}{2}", _escapeChars[0], identifier, _escapeChars[1]);
                }
            } 
            return identifier;
        }

        public DbConnection GetDbConnection(string catalog = null)
        {
            string connectionString = GetConnectionString(catalog);
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Port is not used. In integrated mode, building the string also overwrites UserID with
        /// the current Windows account as DOMAIN\name, so that property shows who will log on after
        /// any connection is created.
        /// </summary>
        public string GetConnectionString(string catalog =  null)
        {
            string connectionString;
            if (UseIntegratedAuthentication)
            {
                connectionString = string.Format("Data Source={0};Integrated Security=true;",
                    Server);
                UserID = string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);
            }
            else
            {
                connectionString = string.Format("Data Source={0};User ID={1};Password={2}",
                  Server,
                  UserID,
                  Password);
            }

            // For example, SQL login with Server=srv, UserID=u, Password=p and catalog Sales gives
            // "Data Source=srv;User ID=u;Password=p;Initial Catalog=Sales".
            if (!string.IsNullOrEmpty(catalog))
            {
                connectionString += string.Format(";Initial Catalog={0}", catalog);
            }
            return connectionString;
        }

        /// <summary>
        /// Connects without Initial Catalog, so the login's default database serves, and leaves out
        /// the four listed system databases by exact, case-sensitive match.
        /// </summary>
        public List<string> GetCatalogList()
        {
            List<string> s = new List<string>();

            using (DbConnection conn = GetDbConnection())
            {
                conn.Open();

                DbCommand command = conn.CreateCommand();
                command.Connection = conn;

                command.CommandText =
                    "SELECT name FROM sys.databases";

                var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    string[] sysNames = new string[] { "master", "model", "tempdb", "msdb" };
                    string sysName = reader.GetString(0);
                    
                    if (!sysNames.Contains(sysName))
                    {
                        s.Add(sysName);
                    }
                }
            }
            return s;
        }

        public DataTable GetDatabaseSchema(string catalog)
        {
            using (DbConnection conn = GetDbConnection(catalog))
            {
                // Lists every base table's columns in every schema of the connected database,
                // sorted by catalog, schema, then table. The text is built before Open, which is
                // fine because the command is only created after the connection opens.
                string query =
                    @"SELECT DISTINCT 
                                            IST.TABLE_CATALOG AS TABLE_CATALOG,
                                            IST.TABLE_SCHEMA AS TABLE_SCHEMA,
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
                                        ORDER BY 1,2,3";

                conn.Open();
                SqlCommand command = conn.CreateCommand() as SqlCommand;
                command.CommandText = query;
                
                SqlDataAdapter sqlAdapter = new SqlDataAdapter(command);
                DataTable dt = new DataTable();
                sqlAdapter.Fill(dt);
                
                return dt;
            }
        }

        public DataTable GetDatabaseRelations(string catalog)
        {
            using (DbConnection conn = GetDbConnection(catalog))
            {
                // Starts from REFERENTIAL_CONSTRAINTS: ISCC holds the foreign key's columns and
                // ISCC1 those of the key it references, paired by ORDINAL_POSITION. These are LEFT
                // JOINs, so a constraint still yields a row when no column matches, with null
                // column fields.
                string query =
                    @"SELECT DISTINCT 
                                         ISCC.TABLE_CATALOG AS Left_TableCatalog
                                        ,ISCC.TABLE_SCHEMA AS Left_TableSchema 
                                        ,ISCC.TABLE_NAME AS Left_TableName 
                                        ,ISCC.COLUMN_NAME AS Left_ColumnName 
                                        ,ISCC1.TABLE_CATALOG AS Right_TableCatalog 
                                        ,ISCC1.TABLE_SCHEMA AS Right_TableSchema 
                                        ,ISCC1.TABLE_NAME AS Right_TableName 
                                        ,ISCC1.COLUMN_NAME AS Right_ColumnName 
                                        ,ISRC.CONSTRAINT_NAME AS ConstraintName 
                                    FROM 
                                        INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS ISRC 
                                        LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ISCC ON ISRC.CONSTRAINT_NAME = ISCC.CONSTRAINT_NAME AND ISRC.CONSTRAINT_SCHEMA = ISCC.CONSTRAINT_SCHEMA 
                                        LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ISCC1 ON ISRC.UNIQUE_CONSTRAINT_NAME = ISCC1.CONSTRAINT_NAME AND ISRC.UNIQUE_CONSTRAINT_SCHEMA = ISCC1.CONSTRAINT_SCHEMA 
                                            AND ISCC.ORDINAL_POSITION = ISCC1.ORDINAL_POSITION";

                conn.Open();
                SqlCommand command = conn.CreateCommand() as SqlCommand;
                command.CommandText = query;
                SqlDataAdapter sqlAdapter = new SqlDataAdapter(command);
                DataTable dt = new DataTable();
                sqlAdapter.Fill(dt);
                return dt;
            }
        }
    }

}
