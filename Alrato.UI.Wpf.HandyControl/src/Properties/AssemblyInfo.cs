using System.Windows;

// The default styles of FsPropertyGrid and FsReadOnlyPropertyGrid are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
