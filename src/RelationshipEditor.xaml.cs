/*
 * Dialog that edits a project's relationships through a flat copy, in which each condition of each
 * Relationship becomes one ColumnRelationship row carrying that relationship's Code. Add, Edit,
 * Remove and the enable check boxes change only these rows, their State and a list of removed
 * rows. Nothing reaches the project until OK, which creates, updates or deletes Relationship
 * objects from those states and sets IsModified when anything changed, so Cancel discards every
 * edit. Only user-defined rows can be edited or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using JustQuery.Model;

namespace JustQuery
{
    /// <summary>
    /// Interaction logic for RelationshipEditor.xaml
    /// </summary>
    public partial class RelationshipEditor : Window
    {
        Project _proj;
        ObservableCollection<ColumnRelationship> _columnRelations;
        /// <summary>
        /// Created on the first removal and left null when nothing was removed, which is why OK
        /// checks it for null.
        /// </summary>
        List<ColumnRelationship> _removedRelations;

        public RelationshipEditor(Project proj)
        {
            InitializeComponent();

            _proj = proj;
            BuildColumnRelationships();
            this.relationList.DataContext = _columnRelations;
        }

        private void BuildColumnRelationships()
        {
            _columnRelations = new ObservableCollection<ColumnRelationship>();

            ColumnRelationship colRs;
            foreach (var relationship in _proj.Relationships)
            {
                // A relationship with two conditions gives two rows that share the same Code,
                // IsEnabled and comments.
                foreach (var cond in relationship.Conditions)
                {
                    colRs = new ColumnRelationship();
                    colRs.Col1 = cond.Item1;
                    colRs.Col2 = cond.Item2;

                    colRs.Type = relationship.IsUserDefined ? "User" : "System";
                    colRs.IsEnabled = relationship.IsEnabled;
                    colRs.Code = relationship.Code;
                    colRs.State = ColumnRelationshipState.Unchanged;
                    colRs.Comments = relationship.Comments;
                    colRs.CreatedBy = relationship.CreatedBy;
                    colRs.CreatedTime = relationship.CreatedTime;

                    //Set Qualified names
                    colRs.Col1QualifiedName = cond.Item1.GetQualifiedName(_proj.DbAccessProvider, true);
                    colRs.Col2QualifiedName = cond.Item2.GetQualifiedName(_proj.DbAccessProvider, true);
                    _columnRelations.Add(colRs);
                }
            }
        }

        private void AddRelationship_Click(object sender, RoutedEventArgs e)
        {
            //show add relationship window
            var addWindow = new AddRelationship(_proj, _columnRelations);
            var result = addWindow.ShowDialog();
            // Anything other than true means the dialog was not saved.
            if (result == false || result == null)
            {
                return;
            }

            _columnRelations.Add(addWindow.Result);
        }

        private void EditRelationship_Click(object sender, RoutedEventArgs e)
        {
            // With no selection this is null, and the dialog opens in Add mode.
            var crToModify = relationList.SelectedItem as ColumnRelationship;
            var addWindow = new AddRelationship(_proj, _columnRelations, crToModify);
            var result = addWindow.ShowDialog();
            if (result == false || result == null)
            {
                return;
            }

            // Reuses Remove on the row that is still selected. An existing row is queued for
            // deletion and the new row, in state New, is added, so on OK the old relationship is
            // deleted and a fresh one is created. A row that was itself New is simply dropped from
            // the list.
            RemoveButton_Click(sender, e);
            _columnRelations.Add(addWindow.Result);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            bool hasUpdates = false;
            foreach (var cr in _columnRelations)
            {
                switch (cr.State)
                {
                    case ColumnRelationshipState.New:
                        {
                            //Instantiate new relationship
                            var t1 = _proj.GetTableContainingColumn(cr.Col1);
                            var t2 = _proj.GetTableContainingColumn(cr.Col2);

                            // Each new row becomes its own Relationship with a single condition
                            // and a fresh code, even when two new rows join the same tables.
                            var newR = new Relationship(t1, t2);
                            newR.Code = _proj.NextCode;
                            newR.IsUserDefined = cr.Type.CompareTo("User") == 0;
                            newR.IsEnabled = cr.IsEnabled;
                            newR.Comments = cr.Comments;
                            newR.CreatedBy = cr.CreatedBy;
                            newR.CreatedTime = cr.CreatedTime;

                            newR.Conditions = new List<Tuple<Column, Column>>();
                            newR.Conditions.Add(new Tuple<Column, Column>(cr.Col1, cr.Col2));
                            _proj.Relationships.Add(newR);
                            hasUpdates = true;
                        }
                        break;
                    // Only IsEnabled is written back. Rows that share a code all target the same
                    // Relationship, so the last Modified row in list order decides its value.
                    case ColumnRelationshipState.Modified:
                        {
                            var r = _proj.GetRelationshipFromCode(cr.Code);
                            r.IsEnabled = cr.IsEnabled;
                            hasUpdates = true;
                        }
                        break;
                }
            }

            if (_removedRelations != null)
            {
                foreach (var rem in _removedRelations)
                {
                    // Removing one row deletes the whole Relationship with that code, including
                    // conditions shown on other rows. System relationships are never deleted here.
                    var rt = _proj.GetRelationshipFromCode(rem.Code);
                    if (rt.IsUserDefined)
                    {
                        _proj.Relationships.Remove(rt);
                        hasUpdates = true;
                    }
                }
            }
            // The OR keeps a modification flag that was already set elsewhere.
            _proj.IsModified |= hasUpdates;
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void EnableCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var chk = sender as CheckBox;
            if (chk == null) return;

            var cr = chk.Tag as ColumnRelationship;
            if (cr == null) return;

            cr.IsEnabled = chk.IsChecked == true;
            // A New row stays New so OK still creates it. An existing row toggled back to its
            // first value is still marked Modified.
            if (cr.State != ColumnRelationshipState.New)
            {
                cr.State = ColumnRelationshipState.Modified;
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            var cr = relationList.SelectedItem as ColumnRelationship;
            if (cr == null) return;

            // System rows are ignored, so Remove does nothing for them.
            if (cr.Type.CompareTo("User") == 0)
            {
                // New rows were never in the project, so they need no deletion.
                if (cr.State != ColumnRelationshipState.New)
                {
                    if (_removedRelations == null)
                    {
                        _removedRelations = new List<ColumnRelationship>();
                    }
                    _removedRelations.Add(cr);
                }
                _columnRelations.Remove(cr);
            }
        }

        private void relationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var r = relationList.SelectedItem as ColumnRelationship;
            // With no selection, the buttons keep their previous state.
            if (r == null) return;
            RemoveButton.IsEnabled = r.Type.CompareTo("User") == 0;
            EditButton.IsEnabled = r.Type.CompareTo("User") == 0;
        }
    }
}
