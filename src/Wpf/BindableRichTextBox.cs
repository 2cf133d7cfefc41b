/*
 * Lets a RichTextBox document be set through data binding. The hiding Document property is backed
 * by a dependency property, and its change callback copies each new value into the base control's
 * own Document, which takes an empty document in place of null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CommonUtils.Wpf
{
    public class BindableRichTextBox : RichTextBox
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register(nameof(Document), typeof(FlowDocument), typeof(BindableRichTextBox), new FrameworkPropertyMetadata(null, OnDocumentChanged));

        public new FlowDocument Document
        {
            get { return GetValue(DocumentProperty) as FlowDocument; }
            set { SetValue(DocumentProperty, value); }
        }

        /// <summary>
        /// The cast to RichTextBox makes the assignment reach the base Document rather than the
        /// hiding property, which would only set the dependency property again.
        /// </summary>
        private static void OnDocumentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            (dependencyObject as RichTextBox).Document = e.NewValue as FlowDocument ?? new FlowDocument();
        }
    }
}
