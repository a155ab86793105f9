// Stand-in for Xceed's Extended WPF Toolkit: the arguments of the Wizard's Next event,
// which a handler cancels to stay on the current page.
using System.Windows;

namespace Xceed.Wpf.Toolkit.Core
{
    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public CancelRoutedEventArgs(RoutedEvent routedEvent)
            : base(routedEvent)
        {
        }

        public bool Cancel { get; set; }
    }
}
