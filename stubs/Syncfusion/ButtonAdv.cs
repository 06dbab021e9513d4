// Stand-in for Syncfusion's ButtonAdv, written for this project (own code, written from the
// program's callers, not Syncfusion's source): a Button whose Label is shown as its content.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls
{
    /// <summary>
    /// A button showing its <see cref="Label"/> text.
    /// </summary>
    public class ButtonAdv : Button
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(ButtonAdv),
            new FrameworkPropertyMetadata(null, OnLabelChanged));

        /// <summary>
        /// The text shown on the button.
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ButtonAdv)d).Content = e.NewValue;
        }
    }
}
