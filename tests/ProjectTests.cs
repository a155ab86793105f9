/*
 * Tests how a Project is read from a database, saved and loaded again, and how loading rejects
 * files that aren't projects. Describe flattens a project into one sorted list of strings, so two
 * projects, or a project and an expected list, compare equal whatever order their tables, columns
 * and relationships come in. The database tests rely on SampleDatabase, which creates jq_sample
 * once per run for each provider before handing the provider back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using JustQuery.Model;
using Xunit;

namespace JustQuery.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Each table becomes catalog.schema.name(columns), with its columns sorted by name. Each
        /// condition of each relationship becomes table.column=table.column, followed by IsEnabled,
        /// so disabling a relationship changes the description.
        /// </summary>
        private static List<string> Describe(Project proj)
        {
            var items = new List<string>();
            foreach (var cat in proj.Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    items.Add(string.Format("{0}.{1}.{2}({3})", cat.Name, tbl.Schema, tbl.Name, string.Join(",", tbl.Columns.Select(c => c.Name).OrderBy(n => n))));
                }
            }
            foreach (var rel in proj.Relationships)
            {
                // One item is added per condition, not per relationship. A key of two columns
                // therefore adds two items, which is why transfers.product_id=stock.product_id
                // appears twice in the expected list.
                items.AddRange(rel.Conditions.Select(c => string.Format("{0}.{1}={2}.{3} {4}", c.Item1.Table, c.Item1.Name, c.Item2.Table, c.Item2.Name, rel.IsEnabled)));
            }
            items.Sort();
            return items;
        }

        /// <summary>
        /// MySQL has no schema level here, so its names carry an empty schema: "jq_sample" + "." +
        /// "" + "." + "customers" gives jq_sample..customers.
        /// </summary>
        [Theory]
        [InlineData("PostgreSQL", "public")]
        [InlineData("MySQL", "")]
        public void NewProjectReadsTheTablesColumnsAndForeignKeysOfTheSelectedDatabase(string rdbms, string schema)
        {
            var dbap = SampleDatabase.Provider(rdbms);
            Assert.Contains(SampleDatabase.Name, dbap.GetCatalogList());

            var proj = Project.ReadProjectFromDbSchema(dbap, new List<string> { SampleDatabase.Name });

            Assert.Equal(rdbms, proj.RDBMS);
            // A project just read from a database counts as modified until it is saved.
            Assert.True(proj.IsModified);
            var expected = new List<string>
            {
                "customers(id,name)", "invoices(customer_id,id,order_id)", "notes(body,id)", "order_items(id,order_id,product_id,quantity)",
                "orders(customer_id,id)", "products(id,name)", "shipments(id,order_item_id)",
                "stock(product_id,warehouse)", "transfers(from_warehouse,id,product_id,to_warehouse)",
            }.Select(t => string.Format("{0}.{1}.{2}", SampleDatabase.Name, schema, t)).ToList();
            expected.AddRange(new[]
            {
                "invoices.customer_id=customers.id True", "invoices.order_id=orders.id True", "order_items.order_id=orders.id True",
                "order_items.product_id=products.id True", "orders.customer_id=customers.id True", "shipments.order_item_id=order_items.id True",
                // each key of two columns is one relationship, its columns paired in the key's order
                "transfers.product_id=stock.product_id True", "transfers.from_warehouse=stock.warehouse True",
                "transfers.product_id=stock.product_id True", "transfers.to_warehouse=stock.warehouse True",
            });
            // Only the PostgreSQL sample has the archive schema. Its foreign key bears the same
            // name as the one from orders to customers in public, yet both relationships are
            // expected.
            if (rdbms == "PostgreSQL")
            {
                expected.AddRange(new[] { "jq_sample.archive.bills(client_id,id)", "jq_sample.archive.clients(id)", "bills.client_id=clients.id True" });
            }
            expected.Sort();
            Assert.Equal(expected, Describe(proj));
        }

        [Fact]
        public void SaveThenOpenGivesBackTheProjectWhileTheTreeListensToIt()
        {
            var proj = SampleDatabase.Import("PostgreSQL");
            proj.Comments = "sample";
            // Disabling a relationship shows whether IsEnabled survives the round trip, since
            // Describe includes it.
            proj.Relationships[0].IsEnabled = false;
            // the main window's tree binds every catalog, table and column
            foreach (var tbl in proj.Catalogs.SelectMany(c => c.Tables))
            {
                // Any PropertyChanged from a table sets IsModified. The assertion after the save
                // then also shows that saving raises no table change after clearing the flag.
                tbl.PropertyChanged += (s, e) => proj.IsModified = true;
            }
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".jqp");

            proj.SaveProject(file);
            var opened = Project.LoadProject(file);

            Assert.False(proj.IsModified);
            Assert.Equal(Describe(proj), Describe(opened));
            Assert.Equal("sample", opened.Comments);
            // The loaded project records the path it was read from.
            Assert.Equal(file, opened.FilePath);
            Assert.False(opened.IsModified);
            Assert.Equal("PostgreSQL", opened.DbAccessProvider.Name);
            Assert.Equal(proj.MaxCode, opened.MaxCode);
            File.Delete(file);
        }

        [Fact]
        public void OpenOfAFileThatIsNotAProjectThrowsTheErrorTheWindowReports()
        {
            // GetTempFileName creates an empty file, which is then filled with plain SQL text that
            // is no formatter stream.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "SELECT * FROM customers");

            Assert.Throws<SerializationException>(() => Project.LoadProject(file));

            // a file that the formatter wrote, of something other than a project
            file = Path.GetTempFileName();
            using (var stream = File.Create(file))
            {
                // A well-formed BinaryFormatter stream whose object is a List<string>. A wrong
                // object type must give the same SerializationException as unreadable bytes.
                new BinaryFormatter().Serialize(stream, new List<string> { "customers" });
            }
            Assert.Throws<SerializationException>(() => Project.LoadProject(file));
        }
    }
}
