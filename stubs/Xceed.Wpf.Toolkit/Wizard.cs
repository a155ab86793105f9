// Stand-in for Xceed's Extended WPF Toolkit: a Wizard that shows its WizardPages one at a time,
// with the page's Title and Description above it and Back, Next, Finish and Cancel below it
// (the look is in Themes/Generic.xaml; Cancel is a cancel button, which closes a dialog with
// DialogResult false).
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Core;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Shows the page in CurrentPage, which starts at the first item, and enables Back, Next and
    /// Finish from that page's position and its CanSelectNextPage and CanFinish. A Next handler can
    /// cancel the move, and Finish can close the window.
    /// </summary>
    public class Wizard : ItemsControl
    {
        public static readonly DependencyProperty CurrentPageProperty =
            DependencyProperty.Register("CurrentPage", typeof(WizardPage), typeof(Wizard),
                new FrameworkPropertyMetadata(null, OnCurrentPageChanged));

        public static readonly DependencyProperty FinishButtonClosesWindowProperty =
            DependencyProperty.Register("FinishButtonClosesWindow", typeof(bool), typeof(Wizard),
                new FrameworkPropertyMetadata(true));

        public static readonly RoutedEvent NextEvent =
            EventManager.RegisterRoutedEvent("Next", RoutingStrategy.Bubble, typeof(CancelRoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent FinishEvent =
            EventManager.RegisterRoutedEvent("Finish", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        private Button _backButton;
        private Button _nextButton;
        private Button _finishButton;

        static Wizard()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Wizard), new FrameworkPropertyMetadata(typeof(Wizard)));
        }

        public WizardPage CurrentPage
        {
            get { return (WizardPage)GetValue(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }

        public bool FinishButtonClosesWindow
        {
            get { return (bool)GetValue(FinishButtonClosesWindowProperty); }
            set { SetValue(FinishButtonClosesWindowProperty, value); }
        }

        public event CancelRoutedEventHandler Next
        {
            add { AddHandler(NextEvent, value); }
            remove { RemoveHandler(NextEvent, value); }
        }

        public event RoutedEventHandler Finish
        {
            add { AddHandler(FinishEvent, value); }
            remove { RemoveHandler(FinishEvent, value); }
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            if (this.CurrentPage == null && this.Items.Count > 0)
            {
                this.CurrentPage = this.Items[0] as WizardPage;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _backButton = GetTemplateChild("PART_BackButton") as Button;
            _nextButton = GetTemplateChild("PART_NextButton") as Button;
            _finishButton = GetTemplateChild("PART_FinishButton") as Button;
            _backButton.Click += BackButton_Click;
            _nextButton.Click += NextButton_Click;
            _finishButton.Click += FinishButton_Click;
            UpdateButtons();
        }

        internal void UpdateButtons()
        {
            if (_nextButton == null)
            {
                return;
            }
            int index = this.Items.IndexOf(this.CurrentPage);
            _backButton.IsEnabled = index > 0;
            _nextButton.IsEnabled = this.CurrentPage != null && this.CurrentPage.CanSelectNextPage && index + 1 < this.Items.Count;
            _finishButton.IsEnabled = this.CurrentPage != null && this.CurrentPage.CanFinish;
        }

        private static void OnCurrentPageChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((Wizard)obj).UpdateButtons();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            this.CurrentPage = this.Items[this.Items.IndexOf(this.CurrentPage) - 1] as WizardPage;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            var args = new CancelRoutedEventArgs(NextEvent);
            RaiseEvent(args);
            if (!args.Cancel)
            {
                // This stub always moves to the next item in Items. The toolkit's Wizard first
                // follows the current page's NextPage when one is set, and Back likewise follows
                // PreviousPage.
                this.CurrentPage = this.Items[this.Items.IndexOf(this.CurrentPage) + 1] as WizardPage;
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(FinishEvent));
            if (this.FinishButtonClosesWindow)
            {
                Window.GetWindow(this).Close();
            }
        }
    }
}
