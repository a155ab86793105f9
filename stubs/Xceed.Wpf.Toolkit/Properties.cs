// Stand-in for Xceed's Extended WPF Toolkit (the package registry does not serve it):
// maps the toolkit's XAML namespace to this assembly and points WPF at Themes/Generic.xaml.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
