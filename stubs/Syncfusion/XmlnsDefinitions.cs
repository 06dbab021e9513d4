// Stand-in for Syncfusion's WPF assemblies, written for this project: maps the stand-in controls'
// CLR namespaces to Syncfusion's XAML namespace, so the program's XAML (xmlns:syncfusion=
// "http://schemas.syncfusion.com/wpf") finds them. Own code, written from the program's callers.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]
