// Stand-in for Xceed's Extended WPF Toolkit: the handler of the Wizard's Next event.
namespace Xceed.Wpf.Toolkit.Core
{
    public delegate void CancelRoutedEventHandler(object sender, CancelRoutedEventArgs e);
}
