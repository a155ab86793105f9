/*
 * Holds an imported database schema as a tree of catalogs, tables and columns, plus relationships
 * built from foreign-key rows, and saves, loads and exports it. ReadProjectFromDbSchema drives the
 * import: it reads each catalog through the access provider, then reads relationships against the
 * catalogs it has built. One integer counter runs through both steps, so every catalog, schema,
 * table, column and relationship gets its own code. Projects are persisted with BinaryFormatter,
 * and loading goes through ProjectFileBinder before the non-serialized view state and provider are
 * rebuilt. WriteBase0Outputs flattens the tree into semicolon-separated text files keyed by those
 * codes and needs the provider set by import or load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Data.SqlClient;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using JustQuery.DbAccess;

namespace JustQuery.Model
{
    /// <summary>
    /// One database catalog with its tables; Visible and Expanded are view state that raises change
    /// notifications and is left out of the saved file.
    /// </summary>
    [Serializable]
    public class Catalog : INotifyPropertyChanged
    {
        /// <summary>
        /// Not saved. BinaryFormatter runs no field initializers or constructors, so this is false
        /// after deserialization until LoadProject sets it again.
        /// </summary>
        [NonSerialized]
        bool _visible = true;

        /// <summary>
        /// Not saved, so a loaded catalog always starts collapsed.
        /// </summary>
        [NonSerialized]
        bool _isExpanded = false;

        public Catalog()
        {
            // Starts empty so ReadDatabaseSchema can add tables straight away.
            this.Tables = new List<Table>();
        }
        public string Name { get; set; }
        public List<Table> Tables { get; set; }
        public int Code { get; set; }

        public bool Visible { get { return _visible; } 
            set { 
                // Notifies only on a real change, so setting the same value twice raises one
                // event.
                if(_visible != value)
                {
                    _visible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool Expanded { get { return _isExpanded; } 
            set { 
                if(_isExpanded != value)
                {
                    _isExpanded = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Builds one catalog from the provider's flat schema table, whose rows carry catalog,
        /// schema, table, column and type in columns 0 to 4. code is the caller's counter: it is
        /// pre-incremented for the catalog, each schema change, each table and each column, and the
        /// last value used is left in it for the next caller.
        /// </summary>
        public static Catalog ReadDatabaseSchema(IDbAccessProvider dbap, string catalogName, ref int code)
        {
            var schema = dbap.GetDatabaseSchema(catalogName);
            var result = new Catalog();
            result.Name = catalogName;
            // With code 0 on entry and rows s.A.x, s.A.y, s.B.z, the catalog gets 1, schema s gets
            // 2, table A 3, x 4, y 5, table B 6, z 7, and code leaves as 7.
            result.Code = ++code;
            // A new schema, table or column starts only when its name differs, ignoring case, from
            // the previous row's. Rows must therefore arrive grouped by schema, then table, then
            // column, and a table whose rows are split apart is added twice.
            string currentSchemaName = null;
            int currentSchemaCode = 0;
            Table currentTable = null;
            Column currentColumn = null;
            foreach (System.Data.DataRow row in schema.Rows)
            {
                string catName = row[0].ToString();
                string schemaName = row[1].ToString();
                string tblName = row[2].ToString();
                string colName = row[3].ToString();
                string colType = row[4].ToString();
                int position = 0;
                // Rows for other catalogs are skipped; the comparison ignores case.
                if (string.Compare(catName, catalogName, true) == 0)
                {
                    bool isSchemaChanged = false;
                    // An empty schema name keeps the previous schema code (0 if none was seen) and
                    // does not by itself start a new table.
                    if (!string.IsNullOrEmpty(schemaName))
                    {
                        if (currentSchemaName == null || string.Compare(currentSchemaName, schemaName, true) != 0)
                        {
                            currentSchemaName = schemaName;
                            currentSchemaCode = ++code;
                            isSchemaChanged = true;
                        }
                    }
                    bool isTableChanged = false;
                    // A schema change forces a new table even when the table name repeats, so
                    // same-named tables in two schemas stay apart.
                    if (currentTable == null || isSchemaChanged || string.Compare(currentTable.Name, tblName, true) != 0)
                    {
                        currentTable = new Table();
                        currentTable.Name = tblName;
                        currentTable.Code = ++code;
                        currentTable.Catalog = catName;
                        currentTable.Schema = schemaName;
                        currentTable.SchemaCode = currentSchemaCode;
                        result.Tables.Add(currentTable);
                        isTableChanged = true;
                    }
                    // A new table always starts a new column, so the first column of each table is
                    // added even when it shares the previous row's column name.
                    if (currentColumn == null || isTableChanged || string.Compare(currentColumn.Name, colName, true) != 0)
                    {
                        currentColumn = new Column();
                        currentColumn.Name = colName;
                        currentColumn.Code = ++code;
                        currentColumn.DataType = colType;
                        currentColumn.Catalog = catName;
                        currentColumn.Schema = schemaName;
                        currentColumn.Table = tblName;
                        currentColumn.OrdinalPosition = position;
                        currentTable.Columns.Add(currentColumn);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Kept out of the saved file so the handlers subscribed to it are not serialized along
        /// with the catalog.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Visible setter raises the
        /// event with "Visible".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }

    /// <summary>
    /// A column that carries its catalog, schema and table names as strings, so it can build its
    /// qualified name without walking back up the tree.
    /// </summary>
    [Serializable]
    public class Column : INotifyPropertyChanged
    {
        [NonSerialized]
        bool _visible = true;
        [NonSerialized]
        bool _selected = false;
        public string Name { get; set; }

        /// <summary>
        /// Joins the provider-quoted parts with dots and drops the schema part when Schema is
        /// empty. For example, catalog C, schema S, table T and column N give C.S.T.N with the
        /// catalog and S.T.N without it; with no schema they give C.T.N and T.N. The quoting itself
        /// is left to the provider.
        /// </summary>
        public string GetQualifiedName(IDbAccessProvider dbap, bool includeCatalog)
        {
            string result;
            if (includeCatalog)
            {
                if (string.IsNullOrEmpty(this.Schema))
                {
                    result = string.Format("{0}.{1}.{2}", dbap.GetQuotedIdentifier(this.Catalog, true), dbap.GetQuotedIdentifier(this.Table, true), dbap.GetQuotedIdentifier(this.Name, true));
                }
                else
                {
                    result = string.Format("{0}.{1}.{2}.{3}", dbap.GetQuotedIdentifier(this.Catalog, true), dbap.GetQuotedIdentifier(this.Schema, true), dbap.GetQuotedIdentifier(this.Table, true), dbap.GetQuotedIdentifier(this.Name, true));
                }
            }
            else
            {
                if (string.IsNullOrEmpty(this.Schema))
                {
                    result = string.Format("{0}.{1}", dbap.GetQuotedIdentifier(this.Table, true), dbap.GetQuotedIdentifier(this.Name, true));
                }
                else
                {
                    result = string.Format("{0}.{1}.{2}", dbap.GetQuotedIdentifier(this.Schema, true), dbap.GetQuotedIdentifier(this.Table, true), dbap.GetQuotedIdentifier(this.Name, true));
                }
            }
            return result;
        }

        /// <summary>
        /// For example, column Id of type int shows as "Id (int)".
        /// </summary>
        public string DisplayName { get { return string.Format("{0} ({1})", this.Name, this.DataType); } }
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public int OrdinalPosition { get; set; }
        public string DataType { get; set; }
        public int Code { get; set; }
        public bool Visible { get { return _visible; } 
            set {
                if(_visible != value)
                {
                    _visible = value;
                    NotifyPropertyChanged();
                }
            } 
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// The root of a saved file: the imported catalogs and relationships, connection details and
    /// the code counter. The file path, modified flag and provider are kept only in memory.
    /// </summary>
    [Serializable]
    public class Project
    {
        public Project()
        {
            this.MaxCode = 0;
            // Placeholder path until the project is saved or loaded.
            this.FilePath = "New Project";
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Packs major and minor into one int, so 1.2 becomes 258; the value is serialized with
            // the project.
            _projectVersion = v.Major * 256 + v.Minor;
        }

        [NonSerialized]
        private string _fileName;

        public string FilePath { get { return _fileName; } set { _fileName = value; } }

        [NonSerialized]
        private bool _isModified;

        public bool IsModified { get { return _isModified; } set { _isModified = value; } }
                

        [NonSerialized]
        private IDbAccessProvider _dbap;
        /// <summary>
        /// Set only by LoadProject and ReadProjectFromDbSchema from the RDBMS name; a project made
        /// with new Project() leaves it null.
        /// </summary>
        public IDbAccessProvider DbAccessProvider { get { return _dbap; } }

        public string Comments { get; set; }
        public string RDBMS { get; set; }
        public string ConnectionString { get; set; }
        public List<Catalog> Catalogs { get; private set; }
        public List<Relationship> Relationships { get; private set; }
        public DateTime SchemaImportedTime { get; private set; }

        private int _projectVersion;
        /// <summary>
        /// The highest code handed out so far; ReadProjectFromDbSchema sets it from the import
        /// counter.
        /// </summary>
        internal int MaxCode;
        /// <summary>
        /// Each read hands out a new code one above the last: with MaxCode 40 it returns 41 and
        /// leaves 41, so reading it twice uses up two codes.
        /// </summary>
        public int NextCode { get { return ++MaxCode; } }

        /// <summary>
        /// Matches names with a case-sensitive, culture-aware CompareTo and returns null when there
        /// are no catalogs or none matches.
        /// </summary>
        public Catalog GetCatalog(string catalogName)
        {
            if (Catalogs == null || Catalogs.Count == 0)
            {
                return null;
            }
            else
            {
                foreach (var cat in this.Catalogs)
                {
                    if (cat.Name.CompareTo(catalogName) == 0)
                    {
                        return cat;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Matches by reference, so only a Column instance from this project's own tree is found;
        /// returns the first table holding it, or null.
        /// </summary>
        public Table GetTableContainingColumn(Column column)
        {
            foreach (var cat in this.Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    foreach (var col in tbl.Columns)
                    {
                        if (col == column)
                        {
                            return tbl;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search over every table of every catalog; returns the first with the code, or
        /// null.
        /// </summary>
        public Table GetTableFromCode(int code)
        {
            foreach (var cat in Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    if (tbl.Code == code)
                    {
                        return tbl;
                    }
                }
            }
            return null;
        }

        public Relationship GetRelationshipFromCode(int code)
        {
            foreach (var rel in Relationships)
            {
                if (rel.Code == code)
                {
                    return rel;
                }
            }
            return null;
        }

        /// <summary>
        /// Deserializes through ProjectFileBinder, so a file naming any type outside its list fails
        /// with a SerializationException. It then restores what was not saved: the path, the
        /// provider rebuilt from RDBMS, and Visible on every column, table and catalog. Expanded
        /// and Selected stay false, and the result counts as unmodified.
        /// </summary>
        public static Project LoadProject(string fileName)
        {
            IFormatter formatter = new BinaryFormatter();
            formatter.Binder = new ProjectFileBinder();
            Project proj;
            using (Stream stream = new FileStream(fileName,
                                      FileMode.Open,
                                      FileAccess.Read,
                                      FileShare.Read))
            {
                proj = formatter.Deserialize(stream) as Project;
            }
            proj._fileName = fileName;
            proj._dbap = Helpers.GetDbProvider(proj.RDBMS);
            foreach (var cat in proj.Catalogs)
            {
                foreach (var table in cat.Tables)
                {
                    foreach (var col in table.Columns)
                    {
                        col.Visible = true;
                    }
                    table.Visible = true;
                }
                cat.Visible = true;
            }
            proj._isModified = false;
            return proj;
        }

        /// <summary>
        /// A null or empty name saves to the current path, and any other name becomes the new path.
        /// FileMode.Create overwrites an existing file, and the modified flag is cleared only after
        /// Serialize returns, so a failed write leaves it set.
        /// </summary>
        public void SaveProject(string fileName = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = this._fileName;
            }
            else
            {
                this._fileName = fileName;
            }
             IFormatter formatter = new BinaryFormatter();
             using (Stream stream = new FileStream(fileName,
                                       FileMode.Create,
                                       FileAccess.Write, FileShare.None))
            {
                formatter.Serialize(stream, this);
            }
            _isModified = false;
        }

        /// <summary>
        /// Imports the named catalogs into a new project. maxCode is passed by ref through every
        /// catalog read and then the relationship read, so codes run on without reuse. MaxCode ends
        /// at the last one, so NextCode continues above it.
        /// </summary>
        public static Project ReadProjectFromDbSchema(IDbAccessProvider dbap, List<string> catalogs)
        {
            var result = new Project();
            result.Catalogs = new List<Catalog>();
            result.Relationships = new List<Relationship>();
            result.SchemaImportedTime = DateTime.UtcNow;
            result.RDBMS = dbap.Name;
            // Holds only server, port, user and the integrated-auth flag; no password is written
            // into it.
            result.ConnectionString = string.Format("Server={0};Port={1};UserID={2};WinAuth={3}", 
                dbap.Server, dbap.Port, dbap.UserID, dbap.UseIntegratedAuthentication);
            int maxCode = 0;
            foreach (var cat in catalogs)
            {
                result.Catalogs.Add(Catalog.ReadDatabaseSchema(dbap, cat, ref maxCode));
            }
            result.Relationships.AddRange(Relationship.ReadRelationships(dbap, result.Catalogs, ref maxCode));
            result.MaxCode = maxCode;
            // Marked modified because the imported project has not been saved yet.
            result._isModified = true;
            result._dbap = Helpers.GetDbProvider(result.RDBMS);
            return result;
        }

        /// <summary>
        /// Writes into outputFolder up to three files: Meta_Schema.txt, Meta_Code.txt and
        /// Meta_RI.txt. The qualified names include the catalog and are quoted by the project's
        /// provider, so _dbap must already be set.
        /// </summary>
        public void WriteBase0Outputs(string outputFolder)
        {
            var customJoins = false;
            // Because customJoins is false, this returns without writing anything whenever
            // SearchResult.IsOnlyAimEnabled is set.
            if (SearchResult.IsOnlyAimEnabled && (!customJoins))
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            foreach (var cat in Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    foreach (var col in tbl.Columns)
                    {
                        // Writes one CRLF-ended line per column as
                        // catalog;schema;table;column;type, for example Sales;main;Orders;Id;int.
                        sb.AppendFormat("{0};{1};{2};{3};{4}\r\n", cat.Name, tbl.Schema, tbl.Name, col.Name, col.DataType);
                    }
                }
            }
            File.WriteAllText(Path.Combine(outputFolder, "Meta_Schema.txt"), sb.ToString());

            // Meta_Code.txt pairs each code with its kind and name, one \n-ended line each:
            // catalogs, schemas, tables and columns in that order, then one line per join
            // condition carrying its relationship's code.
            sb.Clear();
            foreach (var cat in this.Catalogs)
            {
                sb.AppendFormat("Catalog;{0};{1}\n", cat.Name, cat.Code);
            }
            List<string> addedSchemas = new List<string>();
            foreach (var cat in this.Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    // Schemas are keyed by catalog.schema, so each is written once per catalog
                    // with the SchemaCode of the first table met in it.
                    if (!addedSchemas.Contains(cat.Name + "." + tbl.Schema))
                    {
                        addedSchemas.Add(cat.Name + "." + tbl.Schema);
                        sb.AppendFormat("Schema;{0}.{1};{2}\n", cat.Name, tbl.Schema, tbl.SchemaCode);
                    }
                }
            }
            foreach (var cat in this.Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    sb.AppendFormat("Table;{0};{1}\n", tbl.GetQualifiedName(this._dbap, true), tbl.Code);
                }
            }
            foreach (var cat in this.Catalogs)
            {
                foreach (var tbl in cat.Tables)
                {
                    foreach (var col in tbl.Columns)
                    {
                        sb.AppendFormat("Column;{0};{1}\n", col.GetQualifiedName(_dbap,true), col.Code);
                    }
                }
            }
            foreach (var rel in this.Relationships)
            {
                foreach (var cond in rel.Conditions)
                {
                    // Each condition is written as left = right, both fully qualified, as in
                    // JoinCondition;A = B;12, so a multi-column relationship gives several lines
                    // with the same code.
                    sb.AppendFormat("JoinCondition;{0} = {1};{2}\n", cond.Item1.GetQualifiedName(_dbap, true), cond.Item2.GetQualifiedName(_dbap, true), rel.Code);
                }
            }
            File.WriteAllText(Path.Combine(outputFolder, "Meta_Code.txt"), sb.ToString());

            sb.Clear();
            // Meta_RI.txt describes each relationship from its first condition only;
            // ReadRelationships always gives a relationship at least one condition.
            foreach (var rel in this.Relationships)
            {
                var cond = rel.Conditions[0];
                var c1 = this.GetCatalog(cond.Item1.Catalog);
                var t1 = this.GetTableContainingColumn(cond.Item1);
                var c2 = this.GetCatalog(cond.Item2.Catalog);
                var t2 = this.GetTableContainingColumn(cond.Item2);
                if(SearchResult.IsOnlyAimEnabled)
                {
                    // Short form: 2 followed by the two table codes.
                    sb.AppendFormat("2;{0};{1}\n", t1.Code, t2.Code);
                }
                else
                {
                    // Writes each relationship twice, once per direction. Each line holds the
                    // relationship code, then the catalog, schema, table and column codes of one
                    // side, then those of the other side, then the two table codes again.
                    sb.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9},{10};2;{11};{12}\n", 
                        rel.Code, c1.Code, t1.SchemaCode, t1.Code, cond.Item1.Code, c2.Code, t2.SchemaCode, t2.Code,
                        cond.Item2.Code, t1.Code, t2.Code, t1.Code, t2.Code);
                    sb.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9},{10};2;{11};{12}\n",
                        rel.Code, c2.Code, t2.SchemaCode, t2.Code, cond.Item2.Code, c1.Code, t1.SchemaCode, t1.Code,
                        cond.Item1.Code, t2.Code, t1.Code, t2.Code, t1.Code);
                }
            }
            if(!SearchResult.IsOnlyAimEnabled || customJoins)
            { 
                File.WriteAllText(Path.Combine(outputFolder, "Meta_RI.txt"), sb.ToString());
            }
        }
    }

    /// <summary>
    /// Lets a project file hold only the types of a project, so that opening a file builds no other object.
    /// </summary>
    internal class ProjectFileBinder : SerializationBinder
    {
        /// <summary>
        /// The only types a project file may name: the model classes plus the generic lists and
        /// tuple used in their properties.
        /// </summary>
        private static readonly Type[] ProjectTypes =
        {
            typeof(Project), typeof(Catalog), typeof(Table), typeof(Column), typeof(Relationship), typeof(Tuple<Column, Column>),
            typeof(List<Catalog>), typeof(List<Table>), typeof(List<Column>), typeof(List<Relationship>), typeof(List<Tuple<Column, Column>>),
        };

        /// <summary>
        /// Ignores the assembly name and compares the type name with each allowed type after
        /// stripping assembly details from generic arguments. Anything unmatched throws, which
        /// stops deserialization.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (var type in ProjectTypes)
            {
                if (WithoutAssemblies(type.FullName) == WithoutAssemblies(typeName))
                {
                    return type;
                }
            }
            throw new SerializationException(string.Format("{0} is not part of a project", typeName));
        }

        // the assemblies that a file names for the type arguments vary with the runtime that wrote it
        private static string WithoutAssemblies(string typeName)
        {
            // For a generic name such as List`1[[JustQuery.Model.Catalog, JustQuery, ...]], this
            // removes everything from the comma to the closing bracket, leaving
            // List`1[[JustQuery.Model.Catalog]]. A non-generic name has no bracket and comes back
            // unchanged.
            return System.Text.RegularExpressions.Regex.Replace(typeName, @", [^\[\]]*\]", "]");
        }
    }

    /// <summary>
    /// A join between two tables, held as a list of column pairs; Table1 and Table2 are fixed at
    /// construction.
    /// </summary>
    [Serializable]
    public class Relationship
    {
        public Relationship(Table t1, Table t2)
        {
            this.Table1 = t1;
            this.Table2 = t2;
        }
        public Table Table1 { get; private set; }
        public Table Table2 { get; private set; }
        public List<Tuple<Column,Column>> Conditions { get; set; }
        public int Code { get; set; }

        public bool IsUserDefined { get; set; }
        public bool IsEnabled { get; set; }
        public string Comments { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// Reads each catalog's foreign-key rows: columns 0 to 3 hold the first column's catalog,
        /// schema, table and name, columns 4 to 7 the second's, and column 8 the constraint name.
        /// Rows of one constraint on the same table pair merge into one Relationship that holds
        /// each column pair once, so a two-column key gives one relationship with two conditions.
        /// Each new relationship takes ++code.
        /// </summary>
        public static List<Relationship> ReadRelationships(IDbAccessProvider dbap, List<Catalog> catalogs, ref int code)
        {
            var result = new List<Relationship>();
            // Constraint names are kept beside the relationships, keyed by instance, because
            // Relationship has no property for them; they are needed only to group rows.
            var constraintNames = new Dictionary<Relationship, string>();
            foreach (var cat in catalogs)
            {
                var info = dbap.GetDatabaseRelations(cat.Name);
                foreach (System.Data.DataRow row in info.Rows)
                {
                    string col1CatalogName = row[0].ToString();
                    string col1SchemaName = row[1].ToString();
                    string col1TableName = row[2].ToString();
                    string col1Name = row[3].ToString();
                    string col2CatalogName = row[4].ToString();
                    string col2SchemaName = row[5].ToString();
                    string col2TableName = row[6].ToString();
                    string col2Name = row[7].ToString();
                    string constraintName = row[8].ToString();

                    // Names are matched exactly here. First throws InvalidOperationException when
                    // a referenced catalog, table or column was not imported, which aborts the
                    // whole read.
                    var col1Cat = catalogs.Where(c => c.Name == col1CatalogName).First();
                    Table col1Table;
                    // With no schema name, the first table of that name in the catalog is taken,
                    // whatever its schema.
                    if (string.IsNullOrEmpty(col1SchemaName))
                    {
                        col1Table = col1Cat.Tables.Where(t => t.Name == col1TableName).First();
                    }
                    else
                    {
                        col1Table = col1Cat.Tables.Where(t => t.Name == col1TableName && t.Schema == col1SchemaName).First();
                    }
                    var col1 = col1Table.Columns.Where(col => col.Name == col1Name).First();

                    var col2Cat = catalogs.Where(c => c.Name == col2CatalogName).First();
                    Table col2Table;
                    if (string.IsNullOrEmpty(col2SchemaName))
                    {
                        col2Table = col2Cat.Tables.Where(t => t.Name == col2TableName).First();
                    }
                    else
                    {
                        col2Table = col2Cat.Tables.Where(t => t.Name == col2TableName && t.Schema == col2SchemaName).First();
                    }
                    var col2 = col2Table.Columns.Where(col => col.Name == col2Name).First();

                    // Searches the whole result, so rows of one constraint need not be adjacent,
                    // even across catalogs.
                    var relationship = result.Find(r => r.Table1 == col1Table && r.Table2 == col2Table && constraintNames[r] == constraintName);
                    if (relationship == null)
                    {
                        relationship = new Relationship(col1Table, col2Table);
                        relationship.Code = ++code;
                        relationship.IsUserDefined = false;
                        relationship.IsEnabled = true;
                        relationship.Conditions = new List<Tuple<Column, Column>>();
                        constraintNames.Add(relationship, constraintName);
                        result.Add(relationship);
                    }
                    // A column pair already present from an earlier row is not added twice.
                    var condition = relationship.Conditions.Find(c => c.Item1 == col1 && c.Item2 == col2);
                    if(condition == null)
                    {
                        condition = new Tuple<Column, Column>(col1, col2);
                        relationship.Conditions.Add(condition);
                    }
                }
            }
            return result;
        }
    }

}
