using System.Windows;

// The generic theme (Themes/Generic.xaml) holds the default template of SpatialFieldView.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
