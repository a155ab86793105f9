/*
 * Modal dialog where the user picks one column in each of two trees bound to the project, and gets
 * back a new user-defined ColumnRelationship in Result. Both radio-button handlers record the
 * chosen column, enable Save once both sides are set, and refresh the data type warning. Save
 * rejects a pair already in the shared list in either order, then fills Result, while Cancel
 * clears it.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using JustQuery.Model;

namespace JustQuery
{
    /// <summary>
    /// Interaction logic for AddRelationship.xaml
    /// </summary>
    public partial class AddRelationship : Window
    {
        Project _proj;
        Column _leftColumn;
        Column _rightColumn;
        ObservableCollection<ColumnRelationship> _crList;
        internal ColumnRelationship Result { get; set; }
        /// <summary>
        /// When toEdit is given, it is only used to skip itself in the duplicate check. No columns
        /// are preselected, so the user must pick both sides before Save enables.
        /// </summary>
        internal AddRelationship(Project proj, ObservableCollection<ColumnRelationship> crList, ColumnRelationship toEdit = null)
        {
            InitializeComponent();
            _proj = proj;
            _crList = crList;
            this.Result = toEdit;

            this.LeftTree.DataContext = _proj;
            this.RightTree.DataContext = _proj;
            
            SaveButton.IsEnabled = _leftColumn != null && _rightColumn != null;
            if (this.Result == null)
            {
                SaveButton.Content = "Add";
                this.Title = "Add Relationship";
            }
            else
            {
                SaveButton.Content = "Edit";
                this.Title = "Edit Relationship";
            }
        }

        private void LeftTreeRadioButton_Click(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            // Clicks that leave the button unchecked are ignored, and the previously chosen column
            // stays.
            if (rb.IsChecked == false)
            {
                return;
            }

            // Tag carries the bound Column. A tag that is not a Column gives null and keeps Save
            // disabled.
            _leftColumn = rb.Tag as Column;

            SaveButton.IsEnabled = _leftColumn != null && _rightColumn != null;

            CheckDataTypeMismatch();
        }

        private void RightTreeRadioButton_Click(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb.IsChecked == false)
            {
                return;
            }

            _rightColumn = rb.Tag as Column;
            SaveButton.IsEnabled = _leftColumn != null && _rightColumn != null;

            CheckDataTypeMismatch();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cr in _crList)
            {
                // Matches in either direction, so A-B and B-A count as the same relation. The row
                // being edited is skipped, so re-saving its own pair is allowed.
                if (cr != this.Result && ((cr.Col1 == _leftColumn && cr.Col2 == _rightColumn) ||
                    (cr.Col1 == _rightColumn && cr.Col2 == _leftColumn)))
                {
                    MessageBox.Show("A relation between selected columns already exist.");
                    return;
                }
            }

            // Result is always replaced by a fresh object in state New, even in edit mode.
            // RelationshipEditor then removes the old row and adds this one.
            this.Result = new ColumnRelationship();
            this.Result.Col1 = _leftColumn;
            this.Result.Col2 = _rightColumn;
            this.Result.Type = "User";
            this.Result.IsEnabled = true;
            this.Result.State = ColumnRelationshipState.New;
            // This Code is not copied onto the Relationship built on OK, because
            // RelationshipEditor.OkButton_Click reads NextCode again.
            this.Result.Code = _proj.NextCode;
            this.Result.Comments = commentsTextBox.Text.Trim();
            this.Result.CreatedTime = DateTime.UtcNow;
            this.Result.CreatedBy = string.Format(@"{0}\{1}", Environment.UserDomainName, Environment.UserName);

            this.Result.Col1QualifiedName = _leftColumn.GetQualifiedName(_proj.DbAccessProvider, true);
            this.Result.Col2QualifiedName = _rightColumn.GetQualifiedName(_proj.DbAccessProvider, true);

            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Result = null;
            this.DialogResult = false;
            this.Close();
        }

        private void CheckDataTypeMismatch()
        {
            // Until both sides are chosen, the warning keeps its current visibility.
            if( _leftColumn == null || _rightColumn == null)
            {
                return;
            }
            bool datatypeIsSame = _leftColumn.DataType.CompareTo(_rightColumn.DataType) == 0;
            datatypeMismatchWarning.Visibility = datatypeIsSame ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
