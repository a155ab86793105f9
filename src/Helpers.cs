/*
 * Shared static helpers for the query builder. It keeps the recent-project list in user settings,
 * maps an RDBMS name to its provider, and turns comma-separated column text back into the
 * project's Column objects. It writes the SELECT for a join path either as plain SQL text or as a
 * FlowDocument with blue keywords, and appends errors to a log file in the temp folder. Both SQL
 * builders walk SearchResult.Path the same way: table 0 goes in FROM, and table i is joined
 * through RelationshipCodes[i - 1].
 */
using JustQuery.DbAccess;
using JustQuery.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace JustQuery
{
    class Helpers
    {
        /// <summary>
        /// Removing before adding moves a reopened project to the end, so the list runs oldest to
        /// newest without duplicates: [a, b] plus a gives [b, a]. The settings are saved on every
        /// call.
        /// </summary>
        public static void AddRecentProject(string fileName)
        {
            if (Properties.Settings.Default.RecentProjects == null)
            {
                Properties.Settings.Default.RecentProjects = new System.Collections.Specialized.StringCollection();
            }
            if (Properties.Settings.Default.RecentProjects.Contains(fileName))
            {
                Properties.Settings.Default.RecentProjects.Remove(fileName);
            }

            Properties.Settings.Default.RecentProjects.Add(fileName);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Columns are joined with bare commas, and names are catalog-qualified unless the project
        /// has exactly one catalog; with zero or several catalogs the qualification stays.
        /// </summary>
        public static string GetColumnListString(Project proj, List<Column> columnList)
        {
            StringBuilder result = new StringBuilder();
            foreach (var c in columnList)
            {
                if (result.Length > 0)
                {
                    result.AppendFormat(",");
                }
                // adding columns: if there is only one catalog, even if database type allows for catalog-qualification of columns, omit it
                result.Append( c.GetQualifiedName(proj.DbAccessProvider, proj.Catalogs.Count != 1));
            }
            return result.ToString();
        }

        /// <summary>
        /// The name is trimmed before matching; "MySQL" and "MySQL Server" give the same provider,
        /// and any unmatched name returns null.
        /// </summary>
        public static IDbAccessProvider GetDbProvider(string name)
        {
            IDbAccessProvider p = null;
            switch (name.Trim())
            {
                case "SQL Server":
                    p = new SqlServerProvider();
                    break;
                case "MySQL":
                case "MySQL Server":
                    p = new MySQLServerProvider();
                    break;
                case "PostgreSQL":
                    p = new PgsqlProvider();
                    break;
                case "Oracle":
                    p = new OracleProvider();
                    break;
                default:
                    break;
            }
            return p;
        }

        /// <summary>
        /// Parses text such as copied column names into Column objects from proj.Catalogs. Any
        /// failure shows a message or beeps and returns null, never a partial list. Empty or null
        /// text only beeps.
        /// </summary>
        public static List<Column> GetColumnListFromString(Project proj, String columnsText)
        {
            if (string.IsNullOrEmpty(columnsText))
            {
                SystemSounds.Beep.Play();
                return null;
            }

            List<Column> result = new List<Column>();
            // proj.RDBMS must be a name GetDbProvider recognises, since the provider's escape
            // characters and schema rule are used straight away.
            var prov = GetDbProvider(proj.RDBMS);
            // Every quoting character is removed anywhere in the text before splitting, so
            // "[dbo].[Orders].[Id]" becomes "dbo.Orders.Id".
            columnsText = columnsText.Replace(prov.IdentifierEscapeChars[0].ToString(), string.Empty);
            if (prov.IdentifierEscapeChars[0]!= prov.IdentifierEscapeChars[1])
            {
                columnsText = columnsText.Replace(prov.IdentifierEscapeChars[1].ToString(), string.Empty);
            }
            string[] columns = columnsText.Split(',');
            foreach (var c in columns)
            {
                var items = c.Split('.');
                var itemCount = items.Length;
                // Two parts is the minimum (table.column). The maximum is four parts when the
                // provider has schemas in table names and three otherwise: "a.b.c.d" is rejected
                // for Oracle but accepted for SQL Server.
                if (itemCount<2 || (prov.IsSchemaInTableName && itemCount>4) || (!prov.IsSchemaInTableName && itemCount>3))
                {
                    MessageBox.Show(string.Format("Unabel to resolve column '{0}'", c));
                    return null;
                }
                string catalog = string.Empty, schema = string.Empty;
                // Four parts read as catalog.schema.table.column. Three parts read as
                // schema.table.column, or catalog.table.column where schema is not in table names.
                // Two parts leave catalog and schema empty, which the search below treats as
                // "any".
                if(itemCount==4)
                {
                    catalog = items[itemCount - 4];
                    schema = items[itemCount - 3];
                }
                else if(itemCount==3)
                {
                    if(prov.IsSchemaInTableName)
                    {
                        schema = items[itemCount - 3];
                    }
                    else
                    {
                        catalog = items[itemCount - 3];
                    }
                }
                string column = items[itemCount - 1];
                string table = items[itemCount - 2];
                // now, lookup the column 
                bool foundOne = false;
                // Empty catalog or schema match everything, and all name comparisons ignore case.
                // As soon as a second column matches the same text anywhere in the project, the
                // whole parse fails as ambiguous. A column already in result is not added again,
                // but it still counts as found.
                foreach (Catalog cg in proj.Catalogs)
                {
                    if(string.IsNullOrEmpty(catalog) || string.Compare(cg.Name, catalog,true)==0)
                    {
                        foreach(Model.Table tb in cg.Tables)
                        {
                            if(string.IsNullOrEmpty(schema) || string.Compare(tb.Schema, schema, true)==0)
                            {
                                if (string.IsNullOrEmpty(table) || string.Compare(tb.Name, table, true) == 0)
                                {
                                    foreach (Column cl in tb.Columns)
                                    {
                                        if (!string.IsNullOrEmpty(column) && string.Compare(cl.Name, column, true) == 0)
                                        {
                                            if (!foundOne)
                                            {
                                                if (!result.Contains(cl))
                                                {
                                                    result.Add(cl);
                                                }
                                                foundOne = true;
                                            }
                                            else
                                            {
                                                MessageBox.Show(string.Format("Ambiguous column '{0}'", c));
                                                return null;
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A piece with no match at all discards everything parsed so far.
                if(!foundOne)
                {
                    MessageBox.Show(string.Format("Text in clipboard is not valid for for this project", c));
                    return null;
                }
            }
            return result;
        }

        /// <summary>
        /// Each call appends a block with local time, severity, message and exception text, closed
        /// by a dashed separator line; a null ex leaves Details empty.
        /// </summary>
        public static void LogError(string msg, string severity, Exception ex)
        {
            string exceptionFileName = Path.Combine(Path.GetTempPath(), "justQuery.log");
            string debugMessage = string.Format("Time: {0}\r\nSeverity: {1}\r\nMessage: {2}\r\nDetails: {3}\r\n--------------------\r\n",
                DateTime.Now.ToString(),
                severity,
                msg,
                (ex == null) ? string.Empty : ex.ToString());
            File.AppendAllText(exceptionFileName, debugMessage);
        }

        /// <summary>
        /// Builds the query text. For path [A, B] with one condition A.x = B.y and ColumnList
        /// "c1,c2", it gives "SELECT DISTINCT c1\r\n\t,c2\r\nFROM A\r\nINNER JOIN B\r\n\tON A.x =
        /// B.y\r\n". Each relationship needs at least one condition, and RelationshipCodes needs
        /// one entry per table after the first.
        /// </summary>
        public static string GetSqlFromJoinPath(Project proj, SearchResult sr)
        {
            StringBuilder result = new StringBuilder();
            result.AppendFormat("SELECT DISTINCT {0}\r\nFROM {1}", sr.ColumnList.Replace(",", "\r\n\t,"), proj.GetTableFromCode(sr.Path.TableCodes[0]).GetQualifiedName(proj.DbAccessProvider, true));
            for (int i = 1; i < sr.Path.TableCodes.Count; i++)
            {
                var table = proj.GetTableFromCode(sr.Path.TableCodes[i]);
                var rel = proj.GetRelationshipFromCode(sr.Path.RelationshipCodes[i - 1]);
                result.AppendFormat("\r\nINNER JOIN {0}\r\n\tON {1} = {2}",
                    table.GetQualifiedName(proj.DbAccessProvider, true),
                    rel.Conditions[0].Item1.GetQualifiedName(proj.DbAccessProvider, true),
                    rel.Conditions[0].Item2.GetQualifiedName(proj.DbAccessProvider, true));
                // The first condition goes on the ON line; each further condition of a
                // multi-column relationship adds an AND line.
                for (int j = 1; j < rel.Conditions.Count; j++)
                {
                    result.AppendFormat("\r\n\tAND {0} = {1}", rel.Conditions[j].Item1.GetQualifiedName(proj.DbAccessProvider, true), rel.Conditions[j].Item2.GetQualifiedName(proj.DbAccessProvider, true));
                }
            }
            result.Append("\r\n");
            return result.ToString();
        }

        /// <summary>
        /// Produces the same statement as GetSqlFromJoinPath, but as one paragraph per output line
        /// with SELECT DISTINCT, FROM, INNER JOIN, ON and AND in blue. The second and later columns
        /// each get their own paragraph prefixed with "    ,".
        /// </summary>
        public static FlowDocument GetFlowDocumentFromJoinPath(Project proj, SearchResult sr)
        {
            FlowDocument doc = new FlowDocument();

            string [] columns = sr.ColumnList.Split(',');

            Paragraph p = new Paragraph(new Run("SELECT DISTINCT ") { Foreground = Brushes.Blue });
            // The first column shares the SELECT paragraph; a plain string added to Inlines
            // becomes an uncoloured run.
            p.Inlines.Add(columns[0]);
            doc.Blocks.Add(p);
            for (int i = 1; i < columns.Length; i++)
            {
                p = new Paragraph(new Run("    ,"));
                p.Inlines.Add(new Run(columns[i]));
                doc.Blocks.Add(p);
            }

            p = new Paragraph(new Run("FROM ") { Foreground = Brushes.Blue });
            p.Inlines.Add(new Run(proj.GetTableFromCode(sr.Path.TableCodes[0]).GetQualifiedName(proj.DbAccessProvider, true)));
            doc.Blocks.Add(p);
            for (int i = 1; i < sr.Path.TableCodes.Count; i++)
            {
                var table = proj.GetTableFromCode(sr.Path.TableCodes[i]);
                var rel = proj.GetRelationshipFromCode(sr.Path.RelationshipCodes[i - 1]);
                p = new Paragraph(new Run("INNER JOIN ") { Foreground = Brushes.Blue });
                p.Inlines.Add(new Run(table.GetQualifiedName(proj.DbAccessProvider, true)));
                doc.Blocks.Add(p);
                p = new Paragraph(new Run("        ON ") { Foreground = Brushes.Blue });
                p.Inlines.Add(new Run(rel.Conditions[0].Item1.GetQualifiedName(proj.DbAccessProvider, true)));
                p.Inlines.Add(new Run(" = "));
                p.Inlines.Add(new Run(rel.Conditions[0].Item2.GetQualifiedName(proj.DbAccessProvider, true)));
                doc.Blocks.Add(p);
                for (int j = 1; j < rel.Conditions.Count; j++)
                {
                    p = new Paragraph(new Run("        AND ") { Foreground = Brushes.Blue });
                    p.Inlines.Add(new Run(rel.Conditions[j].Item1.GetQualifiedName(proj.DbAccessProvider, true)));
                    p.Inlines.Add(new Run(" = "));
                    p.Inlines.Add(new Run(rel.Conditions[j].Item2.GetQualifiedName(proj.DbAccessProvider, true)));
                    doc.Blocks.Add(p);
                }
            }
            return doc;
        }
    }
}
