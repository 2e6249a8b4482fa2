using System.Reflection;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>
/// Foldery programu: dane wspólne dla wszystkich użytkowników komputera, w nich konfiguracja i logi.
/// </summary>
public static class SciezkiDanych
{
    public static string KatalogAplikacji => AppContext.BaseDirectory;

    /// <summary>&lt;CommonApplicationData&gt;/&lt;nazwa programu&gt;; testy wskazują tu folder tymczasowy.</summary>
    public static string KatalogDanych { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Assembly.GetEntryAssembly()?.GetName().Name ?? "Velvatix");

    public static string KatalogKonfiguracji => Path.Combine(KatalogDanych, "Konfiguracja");

    public static string KatalogLogow => Path.Combine(KatalogDanych, "Logi");

    public static string PlikPolaczenia => Path.Combine(KatalogKonfiguracji, "polaczenie_mssql.json");
}
