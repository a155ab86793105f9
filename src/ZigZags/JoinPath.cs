using System.Collections.Generic;

namespace ZigZags
{
    /// <summary>
    /// A join of tables: TableCodes[0] is the first table, and each later TableCodes[i] joins
    /// a table before it through relationship RelationshipCodes[i - 1]. The algorithms that read
    /// Meta_RI.txt return the path as MetaPath instead, in the form of a Meta_RI line.
    /// </summary>
    public class JoinPath
    {
        public int Length { get; set; }
        public List<int> TableCodes { get; set; }
        public List<int> RelationshipCodes { get; set; }
        public string MetaPath { get; set; }
    }
}
