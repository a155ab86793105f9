/*
 * Read-mostly dialog that shows a project's file name and folder, counts of catalogs, tables
 * summed over all catalogs, and relationships, plus connection details parsed from the stored
 * connection string. Only the comments box is editable. OK writes it back and marks the project
 * modified when it changed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JustQuery.Model;

namespace JustQuery
{
    /// <summary>
    /// Interaction logic for ProjectProperties.xaml
    /// </summary>
    public partial class ProjectProperties : Window
    {
        Project _proj;
        public ProjectProperties(Project proj)
        {
            InitializeComponent();

            _proj = proj;

            fileName.Text = Path.GetFileName(_proj.FilePath);

            int tableCount = 0;
            foreach (Catalog catalog in _proj.Catalogs)
            {
                tableCount += catalog.Tables.Count;
            }

            fileLocation.Text = Path.GetDirectoryName(_proj.FilePath);
            this.catalogCount.Content = _proj.Catalogs.Count.ToString();
            this.tableCount.Content = tableCount.ToString();
            this.relationshipCount.Content = _proj.Relationships.Count.ToString();
            this.rdbmsName.Content = _proj.RDBMS;
            comments.Text = _proj.Comments;

            // The string is split into key=value pairs, and pieces without exactly one '=' are
            // skipped. For example, "Server=db1;UserID=sa;WinAuth=True" shows db1, sa and Windows.
            var connStringElements = _proj.ConnectionString.Split(';');
            foreach (var e in connStringElements)
            {
                var el = e.Split('=');
                if (el.Length == 2)
                {
                    switch (el[0])
                    {
                        case "Server": serverName.Content = el[1]; break;
                        case "UserID": userID.Content = el[1]; break;
                        // Any WinAuth value other than exactly "True" shows RDBMS.
                        case "WinAuth": authType.Content = el[1].CompareTo("True") == 0 ? "Windows" : "RDBMS"; break;
                    }
                }
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Null comments become empty so the Trim below cannot throw.
            if (string.IsNullOrEmpty(_proj.Comments))
            {
                _proj.Comments = string.Empty;
            }
            // Differences only in leading or trailing whitespace are ignored, so they do not mark
            // the project modified.
            if (_proj.Comments.Trim().CompareTo(this.comments.Text.Trim()) != 0)
            {
                _proj.Comments = this.comments.Text.Trim();
                _proj.IsModified = true;
            }
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching the project, so comment edits are discarded.
            this.Close();
        }
    }
}
