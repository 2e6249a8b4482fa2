using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Logi;

namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Wersja demonstracyjna jednej bazy, tak jak przyznał ją serwer licencji (pamiętana do końca procesu).
/// </summary>
public static class Demo
{
    private static readonly object Blokada = new();
    private static DateTime? _koniec;
    private static string _komunikat = "";

    /// <summary>Ostatnie zapytanie nie dotarło do serwera licencji.</summary>
    public static bool BrakPolaczenia { get; private set; }

    /// <summary>Prawda, dopóki serwer nie przyznał wersji demonstracyjnej, która jeszcze trwa.</summary>
    public static bool Zablokowane => !(_koniec > DateTime.Now);

    public static string Opis => _koniec switch
    {
        { } k when k > DateTime.Now => $"Wersja demonstracyjna do {k:yyyy-MM-dd} (pozostało dni: {Math.Ceiling((k - DateTime.Now).TotalDays)}).",
        { } k => $"Wersja demonstracyjna zakończyła się {k:yyyy-MM-dd}. Wprowadź klucz licencji (zakładka „Licencja”).",
        _ when _komunikat.Length > 0 => "Wersja demonstracyjna nie jest dostępna: " + _komunikat,
        _ => "Stan wersji demonstracyjnej nie jest jeszcze znany (uzupełnij połączenie z bazą).",
    };

    /// <param name="tlo">Wywołanie w tle: nieudane zapytanie nie trafia do dziennika.</param>
    public static void Odswiez(PolaczenieMssql polaczenie, bool tlo = true)
    {
        var odpowiedz = KlientLicencji.DemoAsync(polaczenie.Serwer, polaczenie.Baza).GetAwaiter().GetResult();
        lock (Blokada)
        {
            BrakPolaczenia = odpowiedz.BladTechniczny;
            _komunikat = odpowiedz.Komunikat;
            // Przy braku połączenia zostaje ostatnia odpowiedź serwera.
            if (!odpowiedz.BladTechniczny)
            {
                _koniec = odpowiedz.Ok ? odpowiedz.Koniec : null;
            }
        }
        if (odpowiedz.BladTechniczny && !tlo)
        {
            new DziennikDzienny().Ostrzezenie("Wersja demonstracyjna: " + odpowiedz.Komunikat);
        }
    }
}
