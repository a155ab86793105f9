/*
 * Checks the identifier quoting and connection strings of the four providers that
 * Helpers.GetDbProvider returns, without opening a connection. Each connection string is parsed
 * back with its own client library's builder, so the checks hold whatever order or spelling of
 * keys the provider uses.
 */
using System;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace JustQuery.Tests
{
    /// <summary>
    /// The rules of the four providers. SQL Server and Oracle have no server here, so this is where they are checked.
    /// </summary>
    public class ProviderRuleTests
    {
        /// <summary>
        /// Each row gives the provider's opening and closing quote and whether it quotes a name
        /// only because of its capitals.
        /// </summary>
        [Theory]
        [InlineData("SQL Server", "[", "]", false)]
        [InlineData("MySQL", "`", "`", false)]
        [InlineData("PostgreSQL", "\"", "\"", true)]
        [InlineData("Oracle", "\"", "\"", false)]
        public void QuotesIdentifiersThatNeedItOrWhenAsked(string rdbms, string open, string close, bool isCaseQuoted)
        {
            var dbap = Helpers.GetDbProvider(rdbms);

            // With true, a name is quoted only when it needs it. With false, it is always quoted,
            // but a name that already has the quotes keeps them once.
            Assert.Equal("orders", dbap.GetQuotedIdentifier("orders", true));
            Assert.Equal(open + "orders" + close, dbap.GetQuotedIdentifier("orders", false));
            Assert.Equal(open + "order items" + close, dbap.GetQuotedIdentifier("order items", true));
            Assert.Equal(open + "orders" + close, dbap.GetQuotedIdentifier(open + "orders" + close, false));
            // Only the PostgreSQL row expects a mixed-case name to be quoted when quoting is left
            // to need.
            Assert.Equal(isCaseQuoted ? "\"Orders\"" : "Orders", dbap.GetQuotedIdentifier("Orders", true));
        }

        [Fact]
        public void ConnectionStringsCarryPortCatalogAndAuthentication()
        {
            var pg = new NpgsqlConnectionStringBuilder(Connect("PostgreSQL", "db1", 5433));
            Assert.Equal(("db1", 5433, "jq", "secret"), (pg.Database, pg.Port, pg.Username, pg.Password));

            var my = new MySqlConnectionStringBuilder(Connect("MySQL", "db1", 3307));
            // The MySQL builder's Port is unsigned, hence 3307u.
            Assert.Equal(("db1", 3307u, "jq", "secret"), (my.Database, my.Port, my.UserID, my.Password));
            // A null catalog and port 0 give an empty database and 3306, MySQL's default port.
            my = new MySqlConnectionStringBuilder(Connect("MySQL", null, 0));
            Assert.Equal((string.Empty, 3306u), (my.Database, my.Port));

            var sql = new SqlConnectionStringBuilder(Connect("SQL Server", "db1", 0));
            Assert.Equal(("host", "db1", false, "jq"), (sql.DataSource, sql.InitialCatalog, sql.IntegratedSecurity, sql.UserID));
            var dbap = Helpers.GetDbProvider("SQL Server");
            dbap.Server = "host";
            dbap.UseIntegratedAuthentication = true;
            // With integrated authentication, the SQL Server string turns IntegratedSecurity on
            // and carries no user ID.
            sql = new SqlConnectionStringBuilder(dbap.GetConnectionString("db1"));
            Assert.Equal(("host", "db1", true, ""), (sql.DataSource, sql.InitialCatalog, sql.IntegratedSecurity, sql.UserID));
            Assert.Equal(Environment.UserDomainName + "\\" + Environment.UserName, dbap.UserID);

            var ora = new OracleConnectionStringBuilder(Connect("Oracle", "db1", 0));
            Assert.Equal(("host", "jq", "secret"), (ora.DataSource, ora.UserID, ora.Password));
            dbap = Helpers.GetDbProvider("Oracle");
            dbap.Server = "host";
            dbap.UseIntegratedAuthentication = true;
            // Oracle's integrated authentication is expressed as the user ID "/".
            Assert.Equal("/", new OracleConnectionStringBuilder(dbap.GetConnectionString("db1")).UserID);
        }

        /// <summary>
        /// Sets one server, user and password, plus the given port, and returns the string the
        /// provider builds for the catalog.
        /// </summary>
        private static string Connect(string rdbms, string catalog, int port)
        {
            var dbap = Helpers.GetDbProvider(rdbms);
            dbap.Server = "host";
            dbap.Port = port;
            dbap.UserID = "jq";
            dbap.Password = "secret";
            return dbap.GetConnectionString(catalog);
        }
    }
}
