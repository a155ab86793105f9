/*
 * Serializable model of one database table: its name parts, its columns and two pieces of view
 * state. GetQualifiedName builds a quoted, dot-joined name through the access provider, while
 * DisplayName joins the raw parts. Visible and Expanded raise PropertyChanged only when their
 * value actually changes. Those backing fields and the event are excluded from serialization, so
 * they are never written out with the table's data.
 */
using JustQuery.DbAccess;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JustQuery.Model
{
    [Serializable()]
    public class Table : INotifyPropertyChanged
    {
        [NonSerialized()]
        private bool _isExpanded;
        [NonSerialized()]
        private bool _visible = true;

        /// <summary>
        /// Columns starts as an empty list, so a new table can be filled without a null check.
        /// </summary>
        public Table()
        {
            Columns = new List<Column>();
        }
        public string Name { get; set; }
        public string Catalog { get; set; }
        public string Schema { get; set; }
        public int SchemaCode { get; set; }

        /// <summary>
        /// Each part is quoted by the provider with ifRequired true. For example, with Catalog
        /// "Sales", Schema "dbo" and Name "Orders", includeCatalog true gives the quoted parts
        /// joined as Sales.dbo.Orders, and false gives dbo.Orders. A null or empty Schema drops
        /// that part entirely.
        /// </summary>
        public string GetQualifiedName(IDbAccessProvider dbap, bool includeCatalog)
        {
            if(includeCatalog)
            {
                if (String.IsNullOrEmpty(Schema))
                {
                    return String.Format("{0}.{1}", dbap.GetQuotedIdentifier(Catalog, true), dbap.GetQuotedIdentifier(Name, true));
                }
                return String.Format("{0}.{1}.{2}", dbap.GetQuotedIdentifier(Catalog, true), dbap.GetQuotedIdentifier(Schema, true), dbap.GetQuotedIdentifier(Name, true));
            }
            else
            {
                if (String.IsNullOrEmpty(Schema))
                {
                    return String.Format("{0}", dbap.GetQuotedIdentifier(Name, true));
                }
                return String.Format("{0}.{1}", dbap.GetQuotedIdentifier(Schema, true), dbap.GetQuotedIdentifier(Name, true));
            }
        }
        /// <summary>
        /// Same joining as GetQualifiedName without quoting or catalog, e.g. "dbo.Orders", or just
        /// "Orders" when Schema is empty.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (String.IsNullOrEmpty(Schema))
                {
                    return Name;
                }
                else
                {
                    return String.Format("{0}.{1}", Schema, Name);
                }
            }
        }
        public List<Column> Columns { get; set; }
        public int Code { get; set; }
        /// <summary>
        /// Defaults to true for a newly constructed table.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    NotifyPropertyChanged("Visible");
                }
            }
        }

        public bool Expanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    NotifyPropertyChanged("Expanded");
                }
            }
        }

        /// <summary>
        /// The attribute targets the event's backing delegate field, so subscribers are not
        /// serialized along with the table.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass the property name explicitly; CallerMemberName only supplies it when
        /// omitted.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
