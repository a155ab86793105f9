// Stand-in for Xceed's Extended WPF Toolkit: one page of a Wizard, with content of its own.
// The Wizard's Next and Finish buttons follow CanSelectNextPage and CanFinish as they change.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class WizardPage : ContentControl
    {
        public static readonly DependencyProperty CanSelectNextPageProperty =
            DependencyProperty.Register("CanSelectNextPage", typeof(bool), typeof(WizardPage),
                new FrameworkPropertyMetadata(true, OnCanMoveChanged));

        public static readonly DependencyProperty CanFinishProperty =
            DependencyProperty.Register("CanFinish", typeof(bool), typeof(WizardPage),
                new FrameworkPropertyMetadata(false, OnCanMoveChanged));

        public string Title { get; set; }

        public string Description { get; set; }

        public WizardPageType PageType { get; set; }

        public bool CanSelectNextPage
        {
            get { return (bool)GetValue(CanSelectNextPageProperty); }
            set { SetValue(CanSelectNextPageProperty, value); }
        }

        public bool CanFinish
        {
            get { return (bool)GetValue(CanFinishProperty); }
            set { SetValue(CanFinishProperty, value); }
        }

        private static void OnCanMoveChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var wizard = ((WizardPage)obj).Parent as Wizard;
            if (wizard != null)
            {
                wizard.UpdateButtons();
            }
        }
    }
}
