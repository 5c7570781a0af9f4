using System.Windows;

// The default style of LtReadOnlyPropertyGrid is in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
