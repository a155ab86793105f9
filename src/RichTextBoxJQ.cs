/*
 * Lets a FlowDocument be data-bound to a RichTextBox by adding a Document dependency property. Its
 * change callback copies each new value into the base control's own Document, which is what is
 * displayed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace JustQuery
{
    public class RichTextBoxJQ : RichTextBox
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register("Document", typeof(FlowDocument),
              typeof(RichTextBoxJQ), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnDocumentChanged)));

        public new FlowDocument Document
        {
            get
            {
                return (FlowDocument)GetValue(DocumentProperty);
            }
            set
            {
                SetValue(DocumentProperty, value);
            }
        }

        public static void OnDocumentChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // The cast to RichTextBox makes the assignment reach the base Document property rather
            // than the hiding one declared here.
            var rtb = (RichTextBox)obj;
            rtb.Document = (FlowDocument)args.NewValue;
        }
    }
}
