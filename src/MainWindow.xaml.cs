/*
 * Drives the main window of a query builder: a project is created or loaded into _currentProject
 * and bound to the DbSchema tree, columns are picked by checkbox or by pasting a column list, and
 * Generate Query runs a join search and fills ResultsListBox with SQL text for each result.
 * _selectedColumns, each Column's Selected flag and ColumnsTextBox are kept in step by the
 * checkbox, paste and clear handlers. A running search owns _cts, and IsSearchInProgress locks
 * state-changing controls until it ends. Creating, opening, closing and exiting all pass through
 * SaveProjectIfDirty first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using JustQuery.Model;
using JustQuery.Properties;

namespace JustQuery
{
    public partial class MainWindow
    {
        #region Member Data

        /// <summary>
        /// Path of the last project opened through OpenProject; creating a new project does not
        /// change it.
        /// </summary>
        private string _currentFileName;
        /// <summary>
        /// The project shown in the tree and used by search, save and the dialogs; null until a
        /// project is created or opened.
        /// </summary>
        private Project _currentProject;
        
        // is null when project is not loaded or search is not in progress
        private CancellationTokenSource _cts;

        /// <summary>
        /// Suffix appended to the window title; stays null for a non-trial licence, which
        /// string.Format renders as nothing.
        /// </summary>
        private string _trialText;
        /// <summary>
        /// Columns in the order the user picked them; this list, not the tree, is what the search
        /// and the column text box are built from.
        /// </summary>
        private List<Column> _selectedColumns;
        /// <summary>
        /// Backing field for IsSearchInProgress; the CanExecute handlers read it directly.
        /// </summary>
        private bool _isSearchInProgress = false;
        /// <summary>
        /// Set while PasteColumnList rebuilds the selection so CheckBox_Click leaves
        /// _selectedColumns alone during that time.
        /// </summary>
        private bool _isColumnListPasteInProgress = false;

        /// <summary>
        /// Locks or unlocks the UI around a search; the setter is the single place that switches
        /// the button label, the progress indicator and every state-changing control together.
        /// </summary>
        private bool IsSearchInProgress
        {
            get { return _isSearchInProgress; }
            set
            {
                // Returning early on an unchanged value keeps a second assignment from redoing the
                // UI work or clearing _cts twice.
                if (_isSearchInProgress == value) return;

                _isSearchInProgress = value;

                // disable all *important* (state changing) menus and controls
                NewMenuItem.IsEnabled = !_isSearchInProgress;
                OpenMenuItem.IsEnabled = !_isSearchInProgress;
                SaveMenuItem.IsEnabled = !_isSearchInProgress;
                SaveAsMenuItem.IsEnabled = !_isSearchInProgress;
                CloseMenuItem.IsEnabled = !_isSearchInProgress;
                reSeparator.IsEnabled = !_isSearchInProgress;
                ProjectPropertiesMenuItem.IsEnabled = !_isSearchInProgress;
                RelationshipEditorMenuItem.IsEnabled = !_isSearchInProgress;
                ruMenu.IsEnabled = !_isSearchInProgress;

                DbSchema.IsEnabled = !_isSearchInProgress;
                ColumnsTextBox.IsEnabled = !_isSearchInProgress;
                FindColumns.IsEnabled = !_isSearchInProgress;
                ExpandAllButton.IsEnabled = !_isSearchInProgress;
                CollapseAllButton.IsEnabled = !_isSearchInProgress;
                ClearSelectionsButton.IsEnabled = !_isSearchInProgress;

                // While searching, the same button acts as the cancel control; SearchButton_Click
                // tells the two roles apart by whether _cts is set.
                if (_isSearchInProgress)
                {
                    SearchButton.Content = "Cancel";
                    SearchProgress.Visibility = Visibility.Visible;
                }
                else
                {
                    // Dropping the token source here means the next click starts a new search
                    // instead of cancelling a finished one.
                    _cts = null;
                    SearchButton.Content = "Generate Query";
                    SearchProgress.Visibility = Visibility.Hidden;                
                }
            }
        }

        #endregion Member Data

        #region Constructor

        /// <summary>
        /// Sets up the controls, an empty selection and the optional trial suffix before the first
        /// title update, so the title already carries the suffix.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _cts = null;
            _selectedColumns = new List<Column>();

            // Example: a trial licence whose expiry formats as 1/31/2030 gives " (Evaluation Copy:
            // Valid till 1/31/2030)" appended to every title.
            if (License.Current.IsTrialVersion)
                _trialText = string.Format(" (Evaluation Copy: Valid till {0})",
                    License.Current.ExpiryDate.ToShortDateString());

            UpdateWindowTitle();
        }

        #endregion Constructor

        #region Event Handlers

        /// <summary>
        /// One handler serves both start and cancel: a live _cts means a search is running, so the
        /// click only cancels it.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_cts != null)
            {
                // perform cancellation; the search's own click ends it
                _cts.Cancel();
                return;
            }

            try
            {
                // With nothing selected there is nothing to search, so the UI is never locked; the
                // finally still runs but the setter returns at once because the flag is already
                // false.
                if (_selectedColumns.Count == 0) return;

                IsSearchInProgress = true;
                await GenerateQuery();
            }
            finally
            {
                // Runs on success and on an exception from GenerateQuery, so the controls are
                // always re-enabled and _cts cleared.
                IsSearchInProgress = false;
            }
        }

        /// <summary>
        /// Prepares an output folder, writes the project's outputs into it, awaits the join search
        /// with a fresh cancellation token and then fills each usable result with SQL and a colored
        /// document before binding the list and showing the elapsed time.
        /// </summary>
        private async Task GenerateQuery()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Created before any await so a Cancel click during the search finds a non-null
                // _cts and cancels this token.
                _cts = new CancellationTokenSource();
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // Clearing the old results and timing first means a failed or cancelled search
                // leaves no stale results on screen.
                ResultsListBox.DataContext = null;
                SearchTime.Content = string.Empty;
                SearchTime.Visibility = Visibility.Hidden;

                // When IsOnlyAimEnabled is set the temp folder itself is used; otherwise each run
                // gets its own randomly named subfolder, so separate runs do not share output
                // files.
                var directoryPath = SearchResult.IsOnlyAimEnabled ? Path.GetTempPath() : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(directoryPath);
                // The label shows the folder so a click on it can open it in the shell.
                TempFolderLabel.Content = directoryPath;
                _currentProject.WriteBase0Outputs(directoryPath);
                // The wait cursor is dropped before the long await so the window, including the
                // Cancel button, stays usable during the search.
                Mouse.OverrideCursor = null;
                // The search reads the Meta_RI.txt file written into the same folder by
                // WriteBase0Outputs, so that call must come first.
                var results = await SearchResult.SearchJoinsUsingZigZagsAsync(_selectedColumns, Path.Combine(directoryPath, "Meta_RI.txt"), _currentProject, _cts.Token);
                // A null result set is treated as empty here, and the list is later bound to null,
                // showing nothing.
                foreach (SearchResult r in results ?? new List<SearchResult>())
                {
                    // check if valid joinpath
                    if (r.NumOfJoins == 0 || r.Path == null) 
                        continue;

                    // Only results with at least one join and a path get SQL and colored text;
                    // others stay in the list without a query.
                    r.Query = Helpers.GetSqlFromJoinPath(_currentProject, r);
                    r.ColorCodedQuery = Helpers.GetFlowDocumentFromJoinPath(_currentProject, r);
                }

                ResultsListBox.DataContext = results;
                // Scrolls to the top result so the first entry is visible after a long list
                // replaces a short one.
                if (results != null && results.Count > 0)
                    ResultsListBox.ScrollIntoView(results[0]);

                _cts = null;
                stopWatch.Stop();
                // The "f" format uses the culture's default decimal count, usually two: 3.14159
                // seconds shows as "3.14".
                SearchTime.Content = string.Format("Query generated in {0} seconds", 
                    (stopWatch.Elapsed.TotalSeconds).ToString("f"));
                SearchTime.Visibility = Visibility.Visible;
            }
            finally
            {
                // end wait cursor
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Keeps the Column flag, _selectedColumns and the text box in step when the user ticks or
        /// clears a column's checkbox; the Column is taken from the checkbox's Tag.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_isColumnListPasteInProgress) return;

            var cb = sender as CheckBox;
            var column = cb.Tag as Column;
            // IsChecked is a nullable bool, so only an explicit true counts as selected; false and
            // null both remove the column.
            if (cb.IsChecked == true)
            {
                column.Selected = true;
                _selectedColumns.Add(column);
            }
            else
            {
                column.Selected = false;
                _selectedColumns.Remove(column);
            }
            // The text box is rebuilt from the whole list each time, so it always matches the
            // current selection order.
            ColumnsTextBox.Text = Helpers.GetColumnListString(_currentProject, _selectedColumns);
        }

        /// <summary>
        /// The recent list comes from saved settings, so the menu is filled once the window has
        /// loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateRecentProjectsMenu();
        }

        /// <summary>
        /// A double left-click on a text block copies its text and beeps to confirm; single clicks
        /// and other buttons are ignored.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || e.ClickCount != 2) return;
            var textBlock = sender as TextBlock;
            Clipboard.SetData(DataFormats.Text, textBlock.Text);
            System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Filters the tree to columns whose name contains the typed text, ignoring case; a table
        /// shows if any column matches and a catalog if any table does. Example: "id" keeps
        /// CustomerId and ORDERID visible and hides a table whose columns are Name and Total.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text can change while the window is still being built, before DbSchema exists.
            if (DbSchema == null) return;

            var project = DbSchema.DataContext as Project;
            if (project == null || project.Catalogs == null) return;

            var tb = sender as TextBox;
            // An empty box or the placeholder text means no filter, so every node is made visible
            // again.
            if (String.IsNullOrEmpty(tb.Text) || tb.Text == "Find Columns")
            {
                foreach (var c in project.Catalogs)
                {
                    foreach (var t in c.Tables)
                    {
                        foreach (var col in t.Columns)
                            col.Visible = true;
                        t.Visible = true;
                    }
                    c.Visible = true;
                }
                return;
            }

            bool catVisible;
            foreach (var c in project.Catalogs)
            {
                catVisible = false;
                foreach (var t in c.Tables)
                {
                    bool tableVisible = false;
                    foreach (var col in t.Columns)
                    {
                        col.Visible = col.Name.IndexOf(tb.Text, StringComparison.InvariantCultureIgnoreCase) >= 0;
                        if (!tableVisible && col.Visible)
                        {
                            tableVisible = true;
                            catVisible = true;
                        }
                    }
                    t.Visible = tableVisible;
                }
                c.Visible = catVisible;
            }
            // Expands everything after filtering so the remaining matches are on screen without
            // manual expanding.
            ExpandCollapseAllNodes(true);
        }

        /// <summary>
        /// Clears the placeholder on focus so the user types into an empty box; real filter text is
        /// left as it is.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb.Text == "Find Columns")
                tb.Text = string.Empty;
        }

        /// <summary>
        /// Puts the placeholder back when the box is left empty; TextChanged treats that text as no
        /// filter.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (String.IsNullOrEmpty(tb.Text))
                tb.Text = "Find Columns";
        }

        /// <summary>
        /// Copies the plain SQL of the selected result; nothing happens when no result is selected.
        /// </summary>
        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var s = ResultsListBox.SelectedItem as SearchResult;
            if (s != null)
                Clipboard.SetData(DataFormats.Text, s.Query);
        }

        /// <summary>
        /// Opens the search output folder through the shell; an empty label, before any search,
        /// does nothing.
        /// </summary>
        private void TempFolderLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(TempFolderLabel.Content.ToString())) return;

            System.Diagnostics.Process.Start(new ProcessStartInfo(TempFolderLabel.Content.ToString()) { UseShellExecute = true });
        }

        /// <summary>
        /// The next two handlers set the static SearchResult.IsWaitForAll flag, which affects every
        /// later search in this process.
        /// </summary>
        private void RunAllZigZags_Unchecked(object sender, RoutedEventArgs e)
        {
            SearchResult.IsWaitForAll = false;
        }

        private void RunAllZigZags_Checked(object sender, RoutedEventArgs e)
        {
            SearchResult.IsWaitForAll = true;
        }

        /// <summary>
        /// The checkbox's visible text picks which static SearchResult flag to clear; labels other
        /// than the eight listed change nothing. It mirrors chkAlg_Checked, so a new label has to
        /// be added to both.
        /// </summary>
        private void chkAlg_Unchecked(object sender, RoutedEventArgs e)
        {
            var chkAlg = sender as CheckBox;
            if (chkAlg == null) return;

            switch (chkAlg.Content.ToString())
            {
                case "FC":
                    SearchResult.IsFCEnabled = false;
                    break;
                case "RC":
                    SearchResult.IsRCEnabled = false;
                    break;
                case "FZ":
                    SearchResult.IsFZEnabled = false;
                    break;
                case "RZ":
                    SearchResult.IsRZEnabled = false;
                    break;
                case "FE":
                    SearchResult.IsFEEnabled = false;
                    break;
                case "RE":
                    SearchResult.IsREEnabled = false;
                    break;
                case "AIO":
                    SearchResult.IsAIOEnabled = false;
                    break;
                case "AIM":
                    SearchResult.IsAIMEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Counterpart of chkAlg_Unchecked that sets the flag named by the checkbox text; both
        /// switches must list the same labels.
        /// </summary>
        private void chkAlg_Checked(object sender, RoutedEventArgs e)
        {
            var chkAlg = sender as CheckBox;
            if (chkAlg == null) return;

            switch (chkAlg.Content.ToString())
            {
                case "FC":
                    SearchResult.IsFCEnabled = true;
                    break;
                case "RC":
                    SearchResult.IsRCEnabled = true;
                    break;
                case "FZ":
                    SearchResult.IsFZEnabled = true;
                    break;
                case "RZ":
                    SearchResult.IsRZEnabled = true;
                    break;
                case "FE":
                    SearchResult.IsFEEnabled = true;
                    break;
                case "RE":
                    SearchResult.IsREEnabled = true;
                    break;
                case "AIO":
                    SearchResult.IsAIOEnabled = true;
                    break;
                case "AIM":
                    SearchResult.IsAIMEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Loads a project file, resets the selection, results and filter, rebinds the tree and
        /// records the file in the recent list. Callers are expected to have run SaveProjectIfDirty
        /// first.
        /// </summary>
        internal void OpenProject(string fileName)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _currentFileName = fileName;
                _currentProject = Project.LoadProject(_currentFileName);
                ColumnsTextBox.Text = string.Empty;
                ResultsListBox.DataContext = null;
                SearchTime.Visibility = Visibility.Hidden;
                // Setting null before the project forces the tree to rebind fully, even when the
                // same object is assigned again.
                DbSchema.DataContext = null;
                DbSchema.DataContext = _currentProject;
                _selectedColumns.Clear();

                UpdateUIOnProjectOpenClose(true);
                Helpers.AddRecentProject(_currentFileName);
                UpdateRecentProjectsMenu();
            }
            catch (SerializationException)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Error reading project file");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Cancels any running search before closing; the Closing handler then still asks about
        /// unsaved changes.
        /// </summary>
        private void ProjectMenu_Exit_Click(object sender, RoutedEventArgs e)
        {
            CancelSearch();
            Close();
        }

        private void HelpMenu_About_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Rebuilds the recent-projects submenu from settings, or hides it and both separators when
        /// the list is null or empty.
        /// </summary>
        private void UpdateRecentProjectsMenu()
        {
            if ((Settings.Default.RecentProjects == null) ||
                (Settings.Default.RecentProjects != null && Settings.Default.RecentProjects.Count == 0))
            {
                ruSeparator1.Visibility = Visibility.Collapsed;
                ruSeparator2.Visibility = Visibility.Collapsed;
                ruMenu.Visibility = Visibility.Collapsed;
                return;
            }
            ruMenu.Items.Clear();

            // Each entry is inserted at the top, so the settings order is reversed: a list of A,
            // B, C shows as C, B, A.
            foreach (string p in Settings.Default.RecentProjects)
            {
                var m = new MenuItem {Header = p};
                m.Click += RecentProject_Click;
                ruMenu.Items.Insert(0, m);
            }

            // The clear command sits below a separator, after all project entries.
            var item = new MenuItem {Header = "_Clear Recent Project List"};
            item.Click += miClearList_Click;
            ruMenu.Items.Add(new Separator());
            ruMenu.Items.Add(item);
            ruSeparator1.Visibility = Visibility.Visible;
            ruSeparator2.Visibility = Visibility.Visible;
            ruMenu.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Empties and saves the stored list, then rebuilding hides the submenu because the list is
        /// now empty.
        /// </summary>
        private void miClearList_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.RecentProjects.Clear();
            Settings.Default.Save();
            UpdateRecentProjectsMenu();
        }

        /// <summary>
        /// The menu header is the file path itself; a path that no longer exists triggers an offer
        /// to drop it from the list instead of opening it.
        /// </summary>
        private void RecentProject_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var menuHeader = menuItem.Header as string;
            if (!File.Exists(menuHeader))
            {
                var result = MessageBox.Show(string.Format("{0} could not be found. Do you want to remove the reference from recent list?", menuHeader),
                    "justQuery", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    Settings.Default.RecentProjects.Remove(menuHeader);
                    Settings.Default.Save();
                    UpdateRecentProjectsMenu();
                }
                return;
            }

            // A cancelled save prompt keeps the current project open.
            if (!SaveProjectIfDirty()) return;
            OpenProject(menuItem.Header as string);
        }

        /// <summary>
        /// Holding Shift changes Expand All into expanding only the catalogs and tables that hold
        /// selected columns.
        /// </summary>
        private void ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                ExpandSelectedNodes();
                return;
            }

            ExpandCollapseAllNodes(true);
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            ExpandCollapseAllNodes(false);
        }

        private void ClearSelections_Click(object sender, RoutedEventArgs e)
        {
            ClearSelections();
        }

        /// <summary>
        /// Sets every catalog and table to the same state; a catalog is only touched inside its
        /// table loop, so one with no tables keeps its state.
        /// </summary>
        private void ExpandCollapseAllNodes(bool expand)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            foreach (var c in _currentProject.Catalogs)
            {
                foreach (var t in c.Tables)
                {
                    c.Expanded = expand;
                    t.Expanded = expand;
                }
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Collapses everything, then expands a catalog and a table as soon as the table has one
        /// selected column; the break stops scanning that table after the first hit.
        /// </summary>
        private void ExpandSelectedNodes()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            foreach (var c in _currentProject.Catalogs)
            {
                c.Expanded = false;
                foreach (var t in c.Tables)
                {
                    t.Expanded = false;
                    foreach (var col in t.Columns)
                    {
                        if (!col.Selected) continue;
                        c.Expanded = true;
                        t.Expanded = true;
                        break;
                    }
                }
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Resets results, filter and selection and collapses the tree. Writing the placeholder
        /// into FindColumns fires TextChanged, which makes every node visible again before the loop
        /// runs.
        /// </summary>
        private void ClearSelections()
        {
            ResultsListBox.DataContext = null;
            SearchTime.Visibility = Visibility.Hidden;

            FindColumns.Text = "Find Columns";
            var project = DbSchema.DataContext as Project;
            if (project == null || project.Catalogs == null) return;

            foreach (var c in project.Catalogs)
            {
                foreach (var t in c.Tables)
                {
                    foreach (var col in t.Columns)
                    {
                        if (col.Selected)
                            col.Selected = false;
                    }
                }
            }
            ColumnsTextBox.Text = string.Empty;
            _selectedColumns.Clear();
            // Collapsing last leaves a tidy tree after the filter reset expanded nothing.
            ExpandCollapseAllNodes(false);
        }
        #endregion Event Handlers

        #region Private Methods

        /// <summary>
        /// Ctrl+V in the column box is taken as a column list paste, so the box ends up with the
        /// trimmed clipboard text and the matching columns selected.
        /// </summary>
        private void ColumnsTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (ColumnsTextBox.IsFocused && e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
                PasteColumnList();
        }

        /// <summary>
        /// Turns clipboard text into a column selection: the text is parsed against the project,
        /// and only if it yields columns is the old selection cleared and replaced.
        /// </summary>
        private void PasteColumnList()
        {
            // The beep only signals missing text; the method goes on and the parse of an empty
            // string decides the outcome.
            if (!Clipboard.ContainsText())
                System.Media.SystemSounds.Beep.Play();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var clipboardText = Clipboard.GetText().Trim();
                var columns = Helpers.GetColumnListFromString(_currentProject, clipboardText);
                // Returning before ClearSelections keeps the current selection when the pasted
                // text names no known columns.
                if (columns == null || columns.Count == 0) return;
                // Raised before ClearSelections so checkbox clicks during the rebuild do not add
                // to or remove from _selectedColumns.
                _isColumnListPasteInProgress = true;
                ClearSelections();
                foreach (var column in columns)
                {
                    column.Selected = true;
                    _selectedColumns.Add(column);
                }
                ExpandSelectedNodes();
                _isColumnListPasteInProgress = false;
                // The text box keeps the pasted text as typed, not the list rebuilt from the
                // columns.
                ColumnsTextBox.Text = clipboardText;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #endregion Private Methods

        #region Menu Methods

        /// <summary>
        /// The editor changes the project in place; the title is refreshed on OK so the modified
        /// marker appears.
        /// </summary>
        private void ProjectMenu_FkEditor_Click(object sender, RoutedEventArgs e)
        {
            var re = new RelationshipEditor(_currentProject);
            var dialogResult = re.ShowDialog();
            if (dialogResult != true) return;

            UpdateWindowTitle();
        }

        /// <summary>
        /// Saves the current project to its own path or, for Save As or a path without a folder, to
        /// a path chosen in a dialog; a dismissed dialog saves nothing and leaves IsModified set.
        /// </summary>
        private void SaveProject(bool saveAs)
        {
            if (_currentProject == null) return;

            string projectFileName = _currentProject.FilePath;

            // check if local folder is valid
            if (String.IsNullOrEmpty(Path.GetDirectoryName(projectFileName)))
            {
                // A bare name gets a .jqp file in the user's documents folder as the dialog's
                // suggestion. Example: FilePath "Sales" suggests "<Documents>\Sales.jqp", and the
                // dialog is forced.
                projectFileName = string.Format("{0}\\{1}.jqp", Environment.GetFolderPath(Environment.SpecialFolder.Personal), _currentProject.FilePath);
                saveAs = true;
            }

            if (saveAs)
            {
                var dlg = new System.Windows.Forms.SaveFileDialog();
                dlg.Title = "Save Project As";
                dlg.Filter = "justQuery Project Files (*.jqp)|*.jqp|All Files (*.*)|*.*";
                dlg.FileName = projectFileName;
                dlg.OverwritePrompt = true;

                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                projectFileName = dlg.FileName;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _currentProject.SaveProject(projectFileName);
            }
            catch (SystemException)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Error saving project file, please ensure write permissions and enough space is available");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            UpdateWindowTitle();
            // Only a Save As can change the file path, so only then is the recent list updated.
            if (saveAs)
            {
                Helpers.AddRecentProject(projectFileName);
                UpdateRecentProjectsMenu();
            }
        }

        /// <summary>
        /// Switches between the opened and closed layouts and shows the project-only menu items
        /// only while a project is open.
        /// </summary>
        private void UpdateUIOnProjectOpenClose(bool open)
        {
            Visibility uiVisibleState = open ? Visibility.Visible : Visibility.Collapsed;
            Visibility uiHiddenState = open ? Visibility.Collapsed : Visibility.Visible;

            openedGrid.Visibility = uiVisibleState;
            closedGrid.Visibility = uiHiddenState;
            reSeparator.Visibility = uiVisibleState;
            ProjectPropertiesMenuItem.Visibility = uiVisibleState;
            RelationshipEditorMenuItem.Visibility = uiVisibleState;
            SaveMenuItem.Visibility = uiVisibleState;
            SaveAsMenuItem.Visibility = uiVisibleState;
            CloseMenuItem.Visibility = uiVisibleState;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Shows the project file name without extension, a "*" while modified and the trial
        /// suffix. Example: C:\p\Sales.jqp, modified, gives "justQuery™ - Sales*". With no catalogs
        /// only the product name and suffix appear.
        /// </summary>
        private void UpdateWindowTitle()
        {
            if (_currentProject != null && _currentProject.Catalogs != null && _currentProject.Catalogs.Count > 0)
                Title = string.Format("justQuery™ - {0}{1}{2}",  Path.GetFileNameWithoutExtension(_currentProject.FilePath),
                    (_currentProject.IsModified) ? "*" : string.Empty, _trialText);
            else
                Title = string.Format("justQuery™ {0}", _trialText);
        }

        /// <summary>
        /// A running search is cancelled first; the close is then stopped only if the save prompt
        /// is cancelled or the save did not go through.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            CancelSearch();
            e.Cancel = !SaveProjectIfDirty();
        }

        /// <summary>
        /// Returns false if cancelled or if the changes were not saved, true in all other cases
        /// </summary>
        internal bool SaveProjectIfDirty()
        {
            // Nothing to ask when no project is loaded or nothing changed.
            if (_currentProject == null || !_currentProject.IsModified) return true;

            var saveChanges = string.Format("Do you want to save changes to project '{0}'", _currentProject.FilePath);

            var msgRes = MessageBox.Show(saveChanges, "justQuery", MessageBoxButton.YesNoCancel);
            if (msgRes == MessageBoxResult.Cancel) return false; // User cancelled

            if (msgRes == MessageBoxResult.Yes)
                SaveProject(false);
            // After Yes, success is judged by IsModified: if the save dialog was dismissed or
            // saving failed, the flag stays set and this returns false, so the caller stops.
            return msgRes == MessageBoxResult.No || !_currentProject.IsModified;
        }

        /// <summary>
        /// Cancels and forgets the running search's token; a search still awaiting sees the
        /// cancellation through its own token.
        /// </summary>
        internal void CancelSearch()
        {
            try
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                    _cts = null;
                }
            }
            catch { /* ignore any cancellation related errors */ }
        }

        /// <summary>
        /// Copy is enabled only with selected text, and Paste only when the clipboard holds text.
        /// </summary>
        private void cxmContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ctxItemCopy.IsEnabled = ColumnsTextBox.SelectedText != String.Empty;
            ctxItemPaste.IsEnabled = Clipboard.ContainsText();
        }

        private void ctxItemCopy_Click(object sender, RoutedEventArgs e)
        {
            ColumnsTextBox.Copy();
        }

        /// <summary>
        /// The context menu Paste goes through the column list parser, not the text box's own
        /// paste.
        /// </summary>
        private void ctxItemPaste_Click(object sender, RoutedEventArgs e)
        {
            PasteColumnList();
        }

        private void ctxItemSelectAll_Click(object sender, RoutedEventArgs e)
        {
            ColumnsTextBox.SelectAll();
        }

        #endregion Menu Methods

        #region Commands

        /// <summary>
        /// Offers to save, shows the new-project dialog and, on OK, binds the created project with
        /// the same reset as OpenProject, but it neither records a recent entry nor changes
        /// _currentFileName.
        /// </summary>
        private void NewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Marked handled first so the routed command stops here even when the method returns
            // early.
            e.Handled = true;

            if (!SaveProjectIfDirty()) return;

            var np = new NewProject();
            var dialogResult = np.ShowDialog();

            if (dialogResult != true) return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _currentProject = np.CreatedProject;
                ColumnsTextBox.Text = string.Empty;
                ResultsListBox.DataContext = null;
                SearchTime.Visibility = Visibility.Hidden;
                DbSchema.DataContext = null;
                DbSchema.DataContext = _currentProject;
                _selectedColumns.Clear();
                UpdateUIOnProjectOpenClose(true);
                UpdateRecentProjectsMenu();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// New and Open stay available with no project loaded, but not during a search.
        /// </summary>
        private void NewCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !_isSearchInProgress;
        }

        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            if (!SaveProjectIfDirty()) return;

            var ofd = new OpenFileDialog {Filter = "justQuery Project Files|*.jqp|All Files|*.*"};
            var dialogResult = ofd.ShowDialog();
            if (dialogResult == true)
                OpenProject(ofd.FileName);
        }

        private void OpenCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !_isSearchInProgress;
        }

        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SaveProject(false);
        }

        /// <summary>
        /// Save, Save As, Close and Properties need a project bound to the tree and no search
        /// running.
        /// </summary>
        private void SaveCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DbSchema.DataContext != null && !_isSearchInProgress;
        }

        private void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SaveProject(true);
        }

        private void SaveAsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DbSchema.DataContext != null && !_isSearchInProgress;
        }

        /// <summary>
        /// Unbinding the tree disables the project-only commands through their CanExecute checks.
        /// </summary>
        private void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!SaveProjectIfDirty()) return;
            DbSchema.DataContext = null;
            UpdateUIOnProjectOpenClose(false);
        }

        private void CloseCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DbSchema.DataContext != null && !_isSearchInProgress;
        }

        /// <summary>
        /// The properties dialog edits the project in place; the title is refreshed on OK to show
        /// any new name or modified marker.
        /// </summary>
        private void PropertiesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            var pp = new ProjectProperties(_currentProject);
            var dialogResult = pp.ShowDialog();
            if (dialogResult != true) return;
            UpdateWindowTitle();
        }

        private void PropertiesCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DbSchema.DataContext != null && !_isSearchInProgress;
        }

        /// <summary>
        /// Opens the help page in the default browser through the shell; any error starting it is
        /// ignored.
        /// </summary>
        private void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                Process.Start(new ProcessStartInfo("http://www.velrara.com/help.html") { UseShellExecute = true });
            }
            catch
            {/* eat it */}
        }
        #endregion Commands

        /// <summary>
        /// Clicking into a result's rich text box selects that result in the list, so Copy then
        /// copies its query; boxes without a SearchResult tag are ignored.
        /// </summary>
        private void RichTextBoxJQ_GotFocus(object sender, RoutedEventArgs e)
        {
            var rtb = sender as RichTextBox;
            if (rtb == null) return;

            var result = rtb.Tag as SearchResult;
            if (result == null) return;

            ResultsListBox.SelectedItem = rtb.Tag;
        }
    }
}
