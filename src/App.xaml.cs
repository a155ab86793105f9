/*
 * Application entry logic. The constructor installs a handler for unhandled UI-thread exceptions
 * and shuts down when License.Current is not valid. Startup creates the main window and opens a
 * project file passed as the only argument. Session ending stops any search and may veto the
 * logoff.
 */
using JustQuery.Model;
using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

namespace JustQuery
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            var lic = License.Current;
            // An invalid license shows a message that tells a trial expiry apart from a full
            // license expiry, then requests shutdown.
            if (!lic.IsLicenseValid)
            {
                if (lic.IsTrialVersion)
                {
                    MessageBox.Show("Your trial license expired, please contact VelraRa.");
                }
                else
                {
                    MessageBox.Show("Your license expired, please contact VelraRa.");
                }
                Application.Current.Shutdown();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Helpers.LogError(e.Exception.Message, "Critical", e.Exception);

            MessageBox.Show("Sorry, unexpected error occured.\nIf problem persists, please contact VelraRa.");
            // Marking the exception handled keeps the process running. The app shuts down only
            // when the main window is not visible.
            e.Handled = true;
            if (!this.MainWindow.IsVisible)
            {
                Application.Current.Shutdown();
            }
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.CancelSearch();
            // Setting Cancel vetoes the logoff or shutdown when SaveProjectIfDirty returns false.
            e.Cancel = !mainWindow.SaveProjectIfDirty();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //Process application startup arguments here
            MainWindow win = new MainWindow();
            // A file is opened only when there is exactly one argument and it names an existing
            // file; anything else is ignored.
            if (e.Args.Length == 1 && File.Exists(e.Args[0]))
            {
                win.OpenProject(e.Args[0]);
            }
            win.Show();
        }
    }
}
