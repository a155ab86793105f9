/*
 * Connects to Oracle through ODP.NET and reads the data dictionary views to list users, the
 * columns of one owner's tables, and the column pairs of foreign keys. An Oracle owner plays the
 * role of a catalog: it is passed in as the catalog argument and bound to the :owner query
 * parameter, while the connection string never changes with it. Each query method opens its own
 * connection inside a using block, so nothing stays open between calls. The result columns are
 * aliased TABLE_CATALOG…DATA_TYPE and Left_/Right_…/ConstraintName, and the schema columns are
 * filled with empty literals.
 */
using JustQuery.Model;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace JustQuery.DbAccess
{
    class OracleProvider : IDbAccessProvider
    {
        public string Name
        {
            get { return "Oracle"; }
        }

        public string Server { get; set; }

        public string UserID { get; set; }

        public string Password { get; set; }

        public int Port { get; set; }

        public bool UseIntegratedAuthentication { get; set; }

        /// <summary>
        /// False because owners are used as catalogs and schema columns come back empty, so a
        /// three-part name such as OWNER.TABLE.COLUMN is read as catalog.table.column when names
        /// are parsed.
        /// </summary>
        public bool IsSchemaInTableName
        {
            get { return false; }
        }

        /// <summary>
        /// The same double-quote character opens and closes an identifier, so text is stripped of
        /// quotes by a single replace.
        /// </summary>
        private char[] _escapeChars = new char[] { '\"', '\"' };

        public char[] IdentifierEscapeChars
        {
            get { return _escapeChars; }
        }

        /// <summary>
        /// An identifier that already starts with a quote is returned as is; otherwise it is
        /// wrapped when it contains a space or when ifRequired is false. For example, with
        /// ifRequired true, "ORDER LINES" becomes "\"ORDER LINES\"" and "EMP" stays "EMP"; with
        /// ifRequired false, "EMP" becomes "\"EMP\"". An empty identifier throws at identifier[0].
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
            return new OracleConnection(connectionString);
        }

        /// <summary>
        /// The catalog argument and Port are not used: the Server value is the whole Data Source.
        /// With integrated authentication, "User Id=/" selects operating-system authentication in
        /// ODP.NET, so no user name or password goes into the string.
        /// </summary>
        public string GetConnectionString(string catalog = null)
        {
            string connectionString;
            if (UseIntegratedAuthentication)
            {
                connectionString = string.Format("Data Source={0};User Id=/;",
                Server);
            }
            else
            {
                connectionString = string.Format("Data Source={0};User Id={1};Password={2}",
                  Server,
                  UserID,
                  Password);
            }
            return connectionString;
        }

        /// <summary>
        /// Every row from all_users is read in name order, and the sysNames filter holds only an
        /// empty string, so in effect each username becomes a catalog entry.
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
                    "select username from all_users order by 1";

                var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    string[] sysNames = new string[] { string.Empty };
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
                conn.Open();
                // DISTINCT with ORDER BY 1,2,3 sorts by owner, the empty schema literal, and then
                // table name. A null catalog binds DBNull, and "owner = NULL" is never true in
                // SQL, so the table comes back empty rather than listing all owners.
                string query = @"SELECT DISTINCT 
                                            owner AS TABLE_CATALOG,
                                            '' AS TABLE_SCHEMA,
                                            table_name AS TABLE_NAME,
                                            column_name AS COLUMN_NAME,
                                            data_type AS DATA_TYPE
                                        FROM 
                                            all_tab_columns 
                                        WHERE owner = :owner
                                        ORDER BY 1,2,3";

                // The "as" cast succeeds because GetDbConnection always builds an OracleConnection
                // here.
                OracleCommand command = conn.CreateCommand() as OracleCommand;
                command.CommandText = query;
                command.Parameters.Add(new OracleParameter("owner", (object)catalog ?? DBNull.Value));

                OracleDataAdapter sqlAdapter = new OracleDataAdapter(command);

                DataTable dt = new DataTable();
                // Fill runs on the connection already opened above, and the using block closes it
                // once dt is returned.
                sqlAdapter.Fill(dt);
                return dt;
            }
        }

        public DataTable GetDatabaseRelations(string catalog)
        {
            using (DbConnection conn = GetDbConnection(catalog))
            {
              
                conn.Open();
                // Starts from the foreign-key constraints (type 'R') owned by :owner and the
                // columns they cover. These are joined through r_constraint_name/r_owner to the
                // referenced key and its columns, matched on position, so a two-column key yields
                // two rows. Both constraints must be ENABLED. Only the referencing owner is
                // filtered, so a key into another owner's table comes back with that owner as
                // Right_TableCatalog.
                string query =
           "SELECT DISTINCT \r\n" +
          "                          l_acc.owner AS Left_TableCatalog,\r\n" +
          "                          '' AS Left_TableSchema,\r\n" +
          "                          l_acc.table_name AS Left_TableName,\r\n" +
          "                          l_acc.column_name AS Left_ColumnName,\r\n" +
          "                          r_acc.owner AS Right_TableCatalog,\r\n" +
          "                          '' as Right_TableSchema,\r\n" +
          "                          r_acc.table_name Right_TableName,\r\n" +
          "                          r_acc.column_name AS Right_ColumnName,\r\n" +
          "                          l_alc.constraint_name AS ConstraintName\r\n" +
          "                    FROM all_cons_columns l_acc\r\n" +
          "                        INNER JOIN all_constraints l_alc ON l_alc.constraint_name = l_acc.constraint_name and l_alc.owner = l_acc.owner\r\n" +
          "                        INNER JOIN all_constraints r_alc ON r_alc.constraint_name = l_alc.r_constraint_name AND r_alc.owner = l_alc.r_owner\r\n" +
          "                        INNER JOIN all_cons_columns r_acc ON r_acc.constraint_name = r_alc.constraint_name and r_acc.owner = r_alc.owner and r_acc.position = l_acc.position\r\n" +
          "                    WHERE l_alc.constraint_type = 'R' AND l_alc.owner = :owner AND l_alc.status = 'ENABLED' and r_alc.status = 'ENABLED'";


                OracleCommand command = conn.CreateCommand() as OracleCommand;

                command.CommandText = query;
                command.Parameters.Add(new OracleParameter("owner", (object)catalog ?? DBNull.Value));


                OracleDataAdapter sqlAdapter = new OracleDataAdapter(command);
                DataTable dt = new DataTable();
                sqlAdapter.Fill(dt);
                return dt;
            }
        }
    }
}
