/*
 * Wizard window that creates a project from a live database. On leaving the DbConnect page it
 * builds an access provider from the vendor, server and login fields, then fills CatalogList with
 * the catalogs that provider reports. Cancelling the page change keeps the user on that page when
 * parsing or connecting fails. The checkboxes bound to CatalogList enable Finish. Finish reads the
 * schema of every selected catalog into a Project, which CreatedProject exposes after the dialog
 * closes with DialogResult true.
 */
using JustQuery.DbAccess;
using JustQuery.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Core;
using MessageBox = System.Windows.MessageBox;

namespace JustQuery
{
    /// <summary>
    /// Interaction logic for NewProject.xaml
    /// </summary>
    public partial class NewProject : Window
    {
        /// <summary>
        /// One row of the catalog checklist, holding the catalog name and whether it is ticked.
        /// </summary>
        public class BoolStringClass
        {
            public string ItemText { get; set; }
            public bool IsSelected { get; set; }
        }

        /// <summary>
        /// Starts as an empty Project and is replaced only after a successful schema read in
        /// Wizard_Finish.
        /// </summary>
        private Project _newProj;
        /// <summary>
        /// Set on leaving the DbConnect page and reused in Wizard_Finish, so Finish depends on that
        /// earlier step having run.
        /// </summary>
        private IDbAccessProvider _dbap;

        public ObservableCollection<BoolStringClass> CatalogList { get; set; }
        public string LocationPath { get; set; }
        public NewProject()
        {
            InitializeComponent();
            _newProj = new Project();
            CatalogList = new System.Collections.ObjectModel.ObservableCollection<BoolStringClass>();
            // Binding to the window itself lets the XAML reach CatalogList and LocationPath
            // directly.
            DataContext = this;

            LocationPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        public Project CreatedProject { get { return _newProj; } }

        /// <summary>
        /// Runs on every Next click but acts only when leaving the DbConnect page; setting e.Cancel
        /// keeps the wizard on that page.
        /// </summary>
        private void Wizard_Next(object sender, CancelRoutedEventArgs e)
        {
            var wizard = sender as Wizard;
            if (wizard == null)
            {
                return;
            }

            // Do not want to execute this for every page transition
            if (wizard.CurrentPage.Name.CompareTo("DbConnect") != 0)
            {
                return;
            }

            // An unrecognized vendor leaves _dbap null and the page change proceeds without
            // loading catalogs.
            _dbap = Helpers.GetDbProvider(dbVendor.Text);
            if (_dbap == null)
            {
                return;
            }

            // server name can be be of the format myserver:portnum
            if (serverName.Text.Trim().Contains(":"))
            {
                // For example, "dbhost:5432" gives Server "dbhost" and Port 5432, while "dbhost:"
                // or "dbhost:abc" fails TryParse and cancels the page change.
                string[] hostAndPort = serverName.Text.Trim().Split(':');
                _dbap.Server = hostAndPort[0];
                int port;
                if (!Int32.TryParse(hostAndPort[1], out port))
                {
                    e.Cancel = true;
                    MessageBox.Show("Invalid connection details");
                    return;
                }
                _dbap.Port = port;
            }
            else
            {
                // Without a colon, Port 0 is stored.
                _dbap.Server = serverName.Text;
                _dbap.Port = 0;
            }
            _dbap.UserID = loginID.Text;
            _dbap.Password = loginPassword.Password;
            // A null (indeterminate) checkbox state counts as unchecked.
            _dbap.UseIntegratedAuthentication = winAuth.IsChecked.GetValueOrDefault() && winAuth.IsChecked.HasValue;

            // Passing e lets a connection failure cancel the page change.
            PopulateCatalogs(e);
        }

        /// <summary>
        /// Replaces CatalogList with one unticked row per catalog name. Only a DbException is
        /// caught, turning a failed connection into a cancelled page change plus a message.
        /// </summary>
        private void PopulateCatalogs(CancelRoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (_dbap == null)
                {
                    throw new InvalidOperationException("Database provider not selected");
                }

                CatalogList.Clear();
                var lst = _dbap.GetCatalogList();
                foreach (var itm in lst)
                {
                    var bsc = new BoolStringClass();
                    bsc.IsSelected = false;
                    bsc.ItemText = itm;
                    CatalogList.Add(bsc);
                }
            }
            catch (DbException)
            {
                e.Cancel = true;
                // The cursor is reset before the blocking message box so the box is not shown
                // under the wait cursor; finally resets it again on every path.
                Mouse.OverrideCursor = null;
                MessageBox.Show("Invalid connection details");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Collects the ticked catalog names, reads their schema into a new Project and closes the
        /// dialog with DialogResult true.
        /// </summary>
        private void Wizard_Finish(object sender, RoutedEventArgs e)
        {
            var dbNames = new List<string>();
            foreach (var itm in CatalogList)
            {
                if (itm.IsSelected)
                {
                    dbNames.Add(itm.ItemText);
                }
            }

            // With nothing ticked, the method returns and the window stays open.
            if (dbNames.Count == 0)
            {
                MessageBox.Show("Please select one or more database(s)");
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // If this throws a DbException, _newProj keeps its previous value and the window
                // stays open after the error message.
                _newProj = Project.ReadProjectFromDbSchema(_dbap, dbNames);
                _newProj.FilePath = "New Project";
                _newProj.IsModified = true;
                // Setting DialogResult ends ShowDialog with true, so the caller knows
                // CreatedProject holds the read schema.
                this.DialogResult = true;
                Close();
            }
            catch (DbException ex)
            {
                Helpers.LogError(ex.Message, "Error", ex);
                Mouse.OverrideCursor = null;
                MessageBox.Show("Error reading database schema, please ensure user has access to the selected database(s)");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Re-applies authentication options for the newly selected vendor. The null checks cover
        /// the controls being absent when the event fires.
        /// </summary>
        private void dbVendor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            var itm = e.AddedItems[0] as ComboBoxItem;
            string val = itm.Content as string;

            // Integrated authentication is offered only for the "SQL Server" vendor; any other
            // vendor forces SQL authentication on.
            bool isMssql = (val.CompareTo("SQL Server") == 0);

            if (winAuth != null)
            {
                winAuth.IsEnabled = isMssql;
            }
            if (sqlAuth != null)
            {
                sqlAuth.Content = string.Format("Use {0} Authentication", val);
                if (!isMssql)
                {
                    sqlAuth.IsChecked = true;
                }
            }
            if (loginID != null)
            {
                // Login fields are editable only while SQL authentication is checked.
                loginID.IsEnabled = sqlAuth.IsChecked.GetValueOrDefault() && sqlAuth.IsChecked.HasValue;
            }
            if (loginPassword != null)
            {
                loginPassword.IsEnabled = sqlAuth.IsChecked.GetValueOrDefault() && sqlAuth.IsChecked.HasValue;
            }
        }

        /// <summary>
        /// Shared handler for both authentication options; it toggles the login fields and
        /// re-evaluates whether Next is allowed.
        /// </summary>
        private void Auth_Checked(object sender, RoutedEventArgs e)
        {
            if (loginID != null)
            {
                loginID.IsEnabled = sqlAuth.IsChecked.GetValueOrDefault() && sqlAuth.IsChecked.HasValue;
            }
            if (loginPassword != null)
            {
                loginPassword.IsEnabled = sqlAuth.IsChecked.GetValueOrDefault() && sqlAuth.IsChecked.HasValue;
            }

            if (DbConnect != null)
            {
                // Next is allowed only when HasDbConnectionDetails returns true.
                DbConnect.CanSelectNextPage = HasDbConnectionDetails();
            }
        }

        private void serverName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DbConnect != null)
            {
                DbConnect.CanSelectNextPage = HasDbConnectionDetails();
            }
        }

        private void loginID_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DbConnect != null)
            {
                DbConnect.CanSelectNextPage = HasDbConnectionDetails();
            }
        }

        /// <summary>
        /// True when a server name is present and either integrated authentication is checked or a
        /// login ID is entered; the password is never required.
        /// </summary>
        private bool HasDbConnectionDetails()
        {
            if (!String.IsNullOrEmpty(serverName.Text))
            {
                if (winAuth.IsChecked.GetValueOrDefault() && winAuth.IsChecked.HasValue)
                {
                    return true;
                }
                else
                {
                    if (!String.IsNullOrEmpty(loginID.Text))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Marks the row bound to the ticked checkbox and enables Finish as soon as any row is
        /// selected. It never disables Finish, since a row has just been ticked.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ((BoolStringClass)((FrameworkElement)sender).DataContext).IsSelected = true;
            foreach (var bsc in CatalogList)
            {
                if(bsc.IsSelected)
                {
                    selectCatalogsPage.CanFinish = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Unmarks the row, then rescans all rows, so Finish stays enabled only if another row is
        /// still ticked.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ((BoolStringClass)((FrameworkElement)sender).DataContext).IsSelected = false;
            bool canFinish = false;
            foreach (var bsc in CatalogList)
            {
                if (bsc.IsSelected)
                {
                    canFinish = true;
                    break;
                }
            }
            selectCatalogsPage.CanFinish = canFinish;
        }
    }
}
