/*
 * Shows the About box: the running assembly's version as major.minor.build, opens links with the
 * default handler, and closes when OK is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Reflection;

namespace JustQuery
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            var v = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = string.Format("Version {0}.{1}.{2}", v.Major, v.Minor, v.Build);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URI to the shell so the default browser opens it, and
            // Handled keeps the Hyperlink from navigating on its own.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
