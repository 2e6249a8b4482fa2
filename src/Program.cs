using Velvatix.Wspolne.Konfiguracja;

namespace SelloStatusy;

/// <summary>
/// Start programu.
/// </summary>
public static class Program
{
    /// <summary>Połączenie bieżącego przebiegu albo polecenia.</summary>
    public static PolaczenieMssql? Polaczenie { get; set; }

    public static int Main(string[] args) => 0;
}
