/*
 * Connects to PostgreSQL through Npgsql, where each database is a catalog and tables are qualified
 * by schema. The catalog argument is added to the connection string as Database, so the schema and
 * relations queries read the information_schema of that database without any query parameter. Each
 * query method opens and disposes its own connection. The result columns carry the same aliases as
 * the other providers (TABLE_CATALOG…DATA_TYPE, Left_/Right_…/ConstraintName), so callers can read
 * any provider's tables alike.
 */
using Npgsql;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

namespace JustQuery.DbAccess
{
    class PgsqlProvider : IDbAccessProvider
    {
        public string Name
        {
            get { return "PostgreSQL"; }
        }
        public string Server { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public bool UseIntegratedAuthentication { get; set; }

        /// <summary>
        /// True, so name parsing accepts up to four parts and reads three parts as
        /// schema.table.column.
        /// </summary>
        public bool IsSchemaInTableName
        {
            get { return true; }
        }

        private char[] _escapeChars = new char[] { '\"', '\"' };

        public char[] IdentifierEscapeChars
        {
            get { return _escapeChars; }
        }

        /// <summary>
        /// On top of spaces and ifRequired false, any identifier that lowercasing would change is
        /// quoted. PostgreSQL folds unquoted names to lower case, so without the quotes "Orders"
        /// would be looked up as orders. With ifRequired true, "orders" stays bare, while "Orders"
        /// and "my col" become "\"Orders\"" and "\"my col\"". Text that already starts with a quote
        /// is left untouched.
        /// </summary>
        public string GetQuotedIdentifier(string identifier, bool ifRequired)
        {
            if (identifier[0] != _escapeChars[0])
            {
                if (!ifRequired
                    || identifier.Contains(' ')
                    || identifier.ToLowerInvariant().CompareTo(identifier) != 0)
                {
                    identifier = string.Format("{0}{1}{2}", _escapeChars[0], identifier, _escapeChars[1]);
                }
            } 
            return identifier;
        }

        public DbConnection GetDbConnection(string catalog = null)
        {
            string connectionString = GetConnectionString(catalog);
            return new NpgsqlConnection(connectionString);
        }

        /// <summary>
        /// A Port of 0 leaves the Port key out, so the driver's default port applies, and
        /// UseIntegratedAuthentication is ignored. For example, Server=db1, Port=5432, User Id=u,
        /// Password=p and catalog sales give "Server=db1;Port=5432;User
        /// Id=u;Password=p;;Database=sales".
        /// </summary>
        public string GetConnectionString(string catalog = null)
        {
            string connectionString;
            if (Port != 0)
            {
                connectionString = string.Format("Server={0};Port={1};User Id={2};Password={3};",
                    Server,
                    Port,
                    UserID,
                    Password);
            }
            else
            {
                connectionString = string.Format("Server={0};User Id={1};Password={2};",
                    Server,
                    UserID,
                    Password);
            }

            if (!string.IsNullOrEmpty(catalog))
            {
                connectionString += string.Format(";Database={0}", catalog);
            }
            return connectionString;
        }

        /// <summary>
        /// Connects without a Database key and lists the non-template databases, leaving out the
        /// one named exactly "postgres".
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
                    "SELECT datname FROM pg_database WHERE datistemplate = false";

                var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    string[] sysNames = new string[] { "postgres" };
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
                // Only base tables are listed, since the join requires TABLE_TYPE = 'BASE TABLE',
                // and the information_schema and pg_catalog schemas are left out. The rows are
                // ordered by catalog, schema, then table.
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
                                       WHERE IST.TABLE_SCHEMA NOT IN ('information_schema', 'pg_catalog')
                                       ORDER BY 1,2,3";

                // No parameter is bound: the database was already chosen by the connection string
                // built from catalog.
                NpgsqlCommand command =  conn.CreateCommand() as NpgsqlCommand;
                command.CommandText = query;

                NpgsqlDataAdapter sqlAdapter = new NpgsqlDataAdapter(command);
                DataTable dt = new DataTable();
                sqlAdapter.Fill(dt);
                return dt;
            }
        }


        public DataTable GetDatabaseRelations(string catalog)
        {
            using (DbConnection conn = GetDbConnection(catalog))
            {
                conn.Open();
                // KCU holds the referencing columns of each constraint that
                // REFERENTIAL_CONSTRAINTS lists as a foreign key. KCU1 holds the columns of the
                // unique or primary key it points to. POSITION_IN_UNIQUE_CONSTRAINT =
                // ORDINAL_POSITION pairs each referencing column with its target column in
                // composite keys. Because these are inner joins, a constraint with no visible
                // target columns yields no rows.
                string query =
                @"SELECT DISTINCT 
                                            KCU.TABLE_CATALOG AS Left_TableCatalog,
                                            KCU.TABLE_SCHEMA AS Left_TableSchema,
                                            KCU.TABLE_NAME AS Left_TableName,
                                            KCU.COLUMN_NAME AS Left_ColumnName,
                                            KCU1.TABLE_CATALOG AS Right_TableCatalog,
                                            KCU1.TABLE_SCHEMA AS Right_TableSchema,
                                            KCU1.TABLE_NAME AS Right_TableName,
                                            KCU1.COLUMN_NAME AS Right_ColumnName,
                                            KCU.CONSTRAINT_NAME AS ConstraintName 
                                       FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU 
                                       INNER JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS RC ON 
                                            KCU.CONSTRAINT_NAME = RC.CONSTRAINT_NAME AND KCU.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA 
                                       INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU1 ON 
                                            RC.UNIQUE_CONSTRAINT_NAME = KCU1.CONSTRAINT_NAME AND RC.UNIQUE_CONSTRAINT_SCHEMA = KCU1.CONSTRAINT_SCHEMA 
                                            AND KCU.POSITION_IN_UNIQUE_CONSTRAINT = KCU1.ORDINAL_POSITION";

                NpgsqlCommand command = conn.CreateCommand() as NpgsqlCommand;
                command.CommandText = query;
                NpgsqlDataAdapter sqlAdapter = new NpgsqlDataAdapter(command);
                DataTable dt = new DataTable();
                sqlAdapter.Fill(dt);
                return dt;
            }
        }
    }
}
