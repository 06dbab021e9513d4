// Stand-in for Syncfusion's ChromelessWindow, written for this project (own code, written from the
// program's callers, not Syncfusion's source). The program only uses it as the base class of its
// XAML windows and sets plain Window members (Title, Width, Height), so it is a plain Window here.
using System.Windows;

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// A window; the base class of the program's windows declared as
    /// &lt;syncfusion:ChromelessWindow x:Class="..."&gt;.
    /// </summary>
    public class ChromelessWindow : Window
    {
    }
}
