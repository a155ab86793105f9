using System;
using System.Collections.Generic;
using JustQuery.DbAccess;
using JustQuery.Model;

namespace JustQuery.Tests
{
    /// <summary>
    /// The sample database "jq_sample" on the PostgreSQL and MariaDB servers named by JQ_PGSQL_SERVER
    /// and JQ_MYSQL_SERVER (localhost by default), on JQ_PGSQL_PORT and JQ_MYSQL_PORT where set, made
    /// anew once per run.
    /// </summary>
    internal static class SampleDatabase
    {
        public const string Name = "jq_sample";

        /// <summary>A second PostgreSQL database, with a table in its public schema.</summary>
        public const string Other = "jq_sample2";

        /// <summary>
        /// Referenced tables come first, as each foreign key needs its table to exist.
        /// </summary>
        private static readonly string[] Tables =
        {
            "CREATE TABLE customers (id INT PRIMARY KEY, name VARCHAR(50))",
            "CREATE TABLE products (id INT PRIMARY KEY, name VARCHAR(50))",
            "CREATE TABLE orders (id INT PRIMARY KEY, customer_id INT, FOREIGN KEY (customer_id) REFERENCES customers (id))",
            "CREATE TABLE order_items (id INT PRIMARY KEY, order_id INT, product_id INT, quantity INT, FOREIGN KEY (order_id) REFERENCES orders (id), FOREIGN KEY (product_id) REFERENCES products (id))",
            "CREATE TABLE invoices (id INT PRIMARY KEY, customer_id INT, order_id INT, FOREIGN KEY (customer_id) REFERENCES customers (id), FOREIGN KEY (order_id) REFERENCES orders (id))",
            "CREATE TABLE shipments (id INT PRIMARY KEY, order_item_id INT, FOREIGN KEY (order_item_id) REFERENCES order_items (id))",
            "CREATE TABLE notes (id INT PRIMARY KEY, body VARCHAR(200))",
            // two keys of two columns each, from one table to another
            "CREATE TABLE stock (product_id INT, warehouse INT, PRIMARY KEY (product_id, warehouse))",
            "CREATE TABLE transfers (id INT PRIMARY KEY, product_id INT, from_warehouse INT, to_warehouse INT, " +
                "FOREIGN KEY (product_id, from_warehouse) REFERENCES stock (product_id, warehouse), FOREIGN KEY (product_id, to_warehouse) REFERENCES stock (product_id, warehouse))",
        };

        // PostgreSQL alone: a schema whose foreign key has the name of one in public
        private static readonly string[] ArchiveSchema =
        {
            "CREATE SCHEMA archive",
            "CREATE TABLE archive.clients (id INT PRIMARY KEY)",
            "CREATE TABLE archive.bills (id INT PRIMARY KEY, client_id INT, CONSTRAINT orders_customer_id_fkey FOREIGN KEY (client_id) REFERENCES archive.clients (id))",
        };

        private static readonly HashSet<string> Created = new HashSet<string>();

        /// <summary>The provider with its connection details set as the New Project wizard sets them.</summary>
        public static IDbAccessProvider Provider(string rdbms)
        {
            var dbap = Helpers.GetDbProvider(rdbms);
            dbap.Server = Environment.GetEnvironmentVariable(rdbms == "PostgreSQL" ? "JQ_PGSQL_SERVER" : "JQ_MYSQL_SERVER") ?? "localhost";
            // "0" when unset. A value that is not a number makes int.Parse throw.
            dbap.Port = int.Parse(Environment.GetEnvironmentVariable(rdbms == "PostgreSQL" ? "JQ_PGSQL_PORT" : "JQ_MYSQL_PORT") ?? "0");
            dbap.UserID = Environment.GetEnvironmentVariable("JQ_DB_USER") ?? "justquery";
            dbap.Password = Environment.GetEnvironmentVariable("JQ_DB_PASSWORD") ?? "justquery";
            dbap.UseIntegratedAuthentication = false;
            // xunit runs test classes in parallel, so the lock makes one caller create each
            // database while the others wait.
            lock (Created)
            {
                // Add is false for a system already set up in this run, so each database is made
                // once.
                if (Created.Add(rdbms))
                {
                    // No catalog is used, as a database cannot be dropped over a connection to
                    // itself. WITH (FORCE) ends other sessions on it, and MySQL has no such
                    // syntax.
                    Execute(dbap, null, "DROP DATABASE IF EXISTS " + Name + (rdbms == "PostgreSQL" ? " WITH (FORCE)" : string.Empty), "CREATE DATABASE " + Name);
                    Execute(dbap, Name, Tables);
                    if (rdbms == "PostgreSQL")
                    {
                        Execute(dbap, Name, ArchiveSchema);
                        // A second database with a table named notes, as in the first.
                        Execute(dbap, null, "DROP DATABASE IF EXISTS " + Other + " WITH (FORCE)", "CREATE DATABASE " + Other);
                        Execute(dbap, Other, "CREATE TABLE notes (id INT PRIMARY KEY)");
                    }
                }
            }
            return dbap;
        }

        /// <summary>A project imported from the sample database, as New Project makes it.</summary>
        public static Project Import(string rdbms)
        {
            // The schema is read anew on every call, but the database is made only once.
            return Project.ReadProjectFromDbSchema(Provider(rdbms), new List<string> { Name });
        }

        /// <summary>
        /// Statements run in order on one connection. The first that fails throws, and the rest are
        /// not run.
        /// </summary>
        private static void Execute(IDbAccessProvider dbap, string catalog, params string[] statements)
        {
            using (var cnn = dbap.GetDbConnection(catalog))
            {
                cnn.Open();
                foreach (var sql in statements)
                {
                    var cmd = cnn.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
