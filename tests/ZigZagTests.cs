/*
 * Runs Generate Query end to end against the PostgreSQL sample database. Each call writes the
 * project's Base0 outputs, Meta_RI.txt among them, to a fresh temp directory. It then runs
 * SearchResult.SearchJoinsUsingZigZagsAsync for the chosen columns and builds SQL for every result
 * that has a path. xunit creates a new instance per test, so each test imports its own project and
 * a disabled relationship doesn't carry over. Dispose puts the static switches back to AIM alone
 * with no waiting for all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JustQuery.Model;
using Xunit;

namespace JustQuery.Tests
{
    /// <summary>
    /// Generate Query as the main window runs it, minus the window. SearchResult's algorithm
    /// switches are static: the tests that set them stay in this class, which xunit runs one test
    /// at a time, and each test restores them.
    /// </summary>
    public class ZigZagTests : IDisposable
    {
        /// <summary>
        /// The title prefix of a result when no join holds all the selected tables.
        /// </summary>
        private const string CannotBeFormed = "A SQL join cannot be formed.";

        private readonly Project _proj = SampleDatabase.Import("PostgreSQL");

        public void Dispose()
        {
            UseOnly("AIM");
            SearchResult.IsWaitForAll = false;
        }

        /// <summary>
        /// Sets the static fields named "Is" + name + "Enabled" through reflection, so that exactly
        /// one algorithm is switched on.
        /// </summary>
        private static void UseOnly(string algorithm)
        {
            foreach (var name in new[] { "AIM", "AIO", "FC", "RC", "FZ", "RZ", "FE", "RE" })
            {
                typeof(SearchResult).GetField("Is" + name + "Enabled").SetValue(null, name == algorithm);
            }
        }

        private Column Col(string table, string column)
        {
            return _proj.Catalogs[0].Tables.Single(t => t.Name == table).Columns.Single(c => c.Name == column);
        }

        private List<SearchResult> GenerateQuery(params Column[] columns)
        {
            // A new directory per call means Meta_RI.txt always reflects the project's current
            // relationships, including one disabled earlier in the same test.
            var directoryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directoryPath);
            _proj.WriteBase0Outputs(directoryPath);
            var results = SearchResult.SearchJoinsUsingZigZagsAsync(columns.ToList(), Path.Combine(directoryPath, "Meta_RI.txt"), _proj, CancellationToken.None).Result;
            // Results with no joins or no path, such as "cannot be formed", get no SQL.
            foreach (var r in results.Where(r => r.NumOfJoins != 0 && r.Path != null))
            {
                r.Query = Helpers.GetSqlFromJoinPath(_proj, r);
            }
            return results;
        }

        /// <summary>
        /// Sorts the tables named in the title, so algorithms that add tables in different orders
        /// compare equal. For example, "customers --&gt; orders --&gt; order_items" gives
        /// "customers,order_items,orders". A title without a path is returned as it stands.
        /// </summary>
        private static string Tables(SearchResult result)
        {
            return result.Path == null ? result.Title : string.Join(",", result.Title.Split(" --> ").OrderBy(t => t));
        }

        [Fact]
        public void AimJoinsTwoTablesTwoJoinsApart()
        {
            var results = GenerateQuery(Col("customers", "name"), Col("order_items", "quantity"));

            // With the default switches only AIM runs, so exactly one result is expected.
            var result = Assert.Single(results);
            Assert.Equal("customers --> orders --> order_items", result.Title);
            Assert.Equal("AIM", result.AlgorithmName);
            Assert.Equal(
                "SELECT DISTINCT public.customers.name\r\n\t,public.order_items.quantity\r\n" +
                "FROM jq_sample.public.customers\r\n" +
                "INNER JOIN jq_sample.public.orders\r\n\tON jq_sample.public.orders.customer_id = jq_sample.public.customers.id\r\n" +
                "INNER JOIN jq_sample.public.order_items\r\n\tON jq_sample.public.order_items.order_id = jq_sample.public.orders.id\r\n",
                result.Query);
        }

        [Theory]
        [InlineData("FC")]
        [InlineData("RC")]
        [InlineData("FZ")]
        [InlineData("RZ")]
        [InlineData("FE")]
        [InlineData("RE")]
        [InlineData("AIO")]
        public void EachAlgorithmFindsTheSameJoinThroughMetaRi(string algorithm)
        {
            // The AIM result is taken first, while AIM is still the only algorithm, as the
            // reference for the algorithm under test.
            var aim = GenerateQuery(Col("customers", "name"), Col("order_items", "quantity")).Single();
            UseOnly(algorithm);

            var result = GenerateQuery(Col("customers", "name"), Col("order_items", "quantity"))[0];

            Assert.Equal(algorithm, result.AlgorithmName);
            Assert.Equal(Tables(aim), Tables(result));
            Assert.Equal(aim.Path.RelationshipCodes.OrderBy(c => c), result.Path.RelationshipCodes.OrderBy(c => c));
            foreach (var join in result.Query.Split("INNER JOIN ").Skip(1))
            {
                // each table joins ON the relationship that links it to a table before it
                var parts = join.Split("\r\n\tON ");
                // parts[0] is the joined table's qualified name and parts[1] its ON condition,
                // which must name a column of that table.
                Assert.Contains(parts[0] + ".", parts[1]);
            }
        }

        [Theory]
        [InlineData("AIM")]
        [InlineData("FZ")]
        public void UnjoinedTablesCannotBeFormedAndADisabledRelationshipIsNeverUsed(string algorithm)
        {
            UseOnly(algorithm);
            // notes has no foreign key, so no path can reach it from customers.
            Assert.StartsWith(CannotBeFormed, Assert.Single(GenerateQuery(Col("customers", "name"), Col("notes", "body"))).Title);

            var direct = _proj.Relationships.Single(r => r.Table1.Name == "orders" && r.Table2.Name == "customers");
            direct.IsEnabled = false;
            var results = GenerateQuery(Col("customers", "name"), Col("orders", "id"));

            // With orders to customers disabled, the only way left to join them is through
            // invoices, which references both.
            Assert.Equal("customers,invoices,orders", Tables(Assert.Single(results)));
            Assert.DoesNotContain(direct.Code, results[0].Path.RelationshipCodes);
        }

        [Fact]
        public void AChainCannotReachATreeShapedJoinThatAZigzagFinds()
        {
            var columns = new[] { Col("products", "name"), Col("orders", "id"), Col("shipments", "id") };
            UseOnly("FC");
            // From products the chain reaches order_items. From there it can add only orders or
            // shipments, and whichever it takes leaves the other unreachable from the last table.
            // So no chain holds all three.
            Assert.StartsWith(CannotBeFormed, Assert.Single(GenerateQuery(columns)).Title);

            UseOnly("FZ");
            Assert.Equal("order_items,orders,products,shipments", Tables(Assert.Single(GenerateQuery(columns))));

            // not waiting for all: the chain finding nothing doesn't end the search, whichever ends first
            UseOnly("FE");
            // With IsWaitForAll false, FC and FE run together and either may finish first. The
            // loop repeats the search so that a chain ending empty can't hide the zigzag's result.
            SearchResult.IsFCEnabled = true;
            for (int i = 0; i < 10; i++)
            {
                Assert.Contains("order_items,orders,products,shipments", GenerateQuery(columns).Select(Tables));
            }
        }

        [Fact]
        public void AJoinOnAKeyOfTwoColumnsJoinsOnBoth()
        {
            var result = Assert.Single(GenerateQuery(Col("transfers", "id"), Col("stock", "warehouse")));

            // The first ON clause is split at AND: a key of two columns must give two conditions.
            var on = result.Query.Split("\tON ")[1].Split("AND ").Select(c => c.Trim()).ToList();
            Assert.Equal(2, on.Count);
            Assert.Contains("jq_sample.public.transfers.product_id = jq_sample.public.stock.product_id", on);
            // Either key from transfers to stock may be used, so only the end of the warehouse
            // condition is checked.
            Assert.Contains(on, c => c.EndsWith("_warehouse = jq_sample.public.stock.warehouse"));
        }

        [Fact]
        public void MetaCodeListsTheSchemaOfEachDatabase()
        {
            UseOnly("FC");
            var proj = Project.ReadProjectFromDbSchema(SampleDatabase.Provider("PostgreSQL"), new List<string> { SampleDatabase.Name, SampleDatabase.Other });
            var directoryPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directoryPath);

            proj.WriteBase0Outputs(directoryPath);

            // Keeps the Schema lines of Meta_Code.txt, cut at their last ';' so that the trailing
            // field is dropped.
            var schemas = File.ReadAllLines(Path.Combine(directoryPath, "Meta_Code.txt")).Where(l => l.StartsWith("Schema;")).Select(l => l.Substring(0, l.LastIndexOf(';')));
            Assert.Equal(new[] { "Schema;jq_sample.archive", "Schema;jq_sample.public", "Schema;jq_sample2.public" }, schemas.OrderBy(s => s));
        }

        [Fact]
        public void AnExhaustiveSearchAlsoReturnsTheLongerAlternative()
        {
            UseOnly("FE");
            var results = GenerateQuery(Col("customers", "name"), Col("orders", "id"));

            // The direct join of two tables comes first, then the one through invoices, which
            // joins both selected tables.
            Assert.Equal(new[] { "customers,orders", "customers,invoices,orders" }, results.Select(Tables));
            // one table more only where every table that wasn't selected joins two or more others
            Assert.Single(GenerateQuery(Col("orders", "id"), Col("products", "name")));
        }
    }
}
