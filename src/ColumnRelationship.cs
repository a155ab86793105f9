/*
 * A flat, editable row used by the relationship dialogs: one column pair with display names and
 * metadata, plus a State field that RelationshipEditor reads on OK to decide what to write back.
 */
using JustQuery.Model;
using System;

namespace JustQuery
{
    internal class ColumnRelationship
    {
        internal ColumnRelationshipState State;
        public JustQuery.Model.Column Col1 { get; set; }
        public string Col1QualifiedName { get; set; }
        public JustQuery.Model.Column Col2 { get; set; }
        public string Col2QualifiedName { get; set; }
        public string Type { get; set; }
        public bool IsEnabled { get; set; }
        public int Code { get; set; }
        public string Comments { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
