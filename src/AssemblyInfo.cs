using System.Resources;
using System.Windows;

[assembly: NeutralResourcesLanguageAttribute("ja-JP")]
[assembly: ThemeInfo(
    ResourceDictionaryLocation.None,
    ResourceDictionaryLocation.SourceAssembly
)]
