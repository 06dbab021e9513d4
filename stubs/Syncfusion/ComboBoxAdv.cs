// Stand-in for Syncfusion's ComboBoxAdv, written for this project (own code, written from the
// program's callers, not Syncfusion's source). The program uses only ComboBox members on it
// (SelectedIndex, SelectionChanged), so it is a plain ComboBox here.
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls
{
    /// <summary>
    /// A combo box.
    /// </summary>
    public class ComboBoxAdv : ComboBox
    {
    }
}
