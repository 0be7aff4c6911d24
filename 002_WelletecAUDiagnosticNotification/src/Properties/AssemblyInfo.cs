using System.Windows;

// Стиль окна отправки отчета (ключ - тип окна) лежит в Themes/Generic.xaml этой сборки
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
