using System.Windows;

// Theme styles of types used as a default style key (CadUnitBox uses FsNumberBox) are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
