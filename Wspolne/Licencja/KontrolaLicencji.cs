using System.Reflection;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Czy program może pracować: z kluczem decyduje serwer licencji, bez klucza wersja demonstracyjna.
/// </summary>
public static class KontrolaLicencji
{
    private static readonly TimeSpan Waznosc = TimeSpan.FromHours(1);
    private static readonly object Blokada = new();
    private static DateTime _kiedy;

    public static string Wersja => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    public static WynikLicencji? Ostatni { get; private set; }

    /// <param name="wymus">Pyta serwer, nawet gdy odpowiedź sprzed godziny jest jeszcze ważna.</param>
    public static WynikLicencji Sprawdz(bool wymus = false)
    {
        lock (Blokada)
        {
            var ustawienia = UstawieniaLicencji.Wczytaj();
            if (ustawienia.KluczZaszyfrowany.Length == 0)
            {
                return Ostatni = WynikDemo("");
            }
            if (!wymus && Ostatni is { Stan: not StanLicencji.BladTechniczny } && DateTime.Now - _kiedy < Waznosc)
            {
                return Ostatni;
            }
            var odpowiedz = KlientLicencji.SprawdzAsync(ustawienia.Klucz, Wersja).GetAwaiter().GetResult();
            _kiedy = DateTime.Now;
            return Ostatni = odpowiedz switch
            {
                { BladTechniczny: true } => new WynikLicencji(StanLicencji.BladTechniczny, false, odpowiedz.Komunikat),
                { Ok: true } => new WynikLicencji(StanLicencji.Aktywna, true, odpowiedz.Komunikat),
                // Odrzucony klucz zostawia wersję demonstracyjną, dopóki trwa.
                _ when !Demo.Zablokowane => WynikDemo("Klucz odrzucony: " + odpowiedz.Komunikat + " "),
                _ => new WynikLicencji(StanLicencji.Odrzucona, false, odpowiedz.Komunikat),
            };
        }
    }

    private static WynikLicencji WynikDemo(string przedrostek)
        => Demo.Zablokowane && Demo.BrakPolaczenia
            ? new WynikLicencji(StanLicencji.BladTechniczny, false, Demo.Opis)
            : new WynikLicencji(StanLicencji.Demo, !Demo.Zablokowane, przedrostek + Demo.Opis);

    public static bool MoznaPracowac(WynikLicencji wynik) => wynik.Ok;

    /// <summary>Dlaczego praca jest wstrzymana.</summary>
    public static string KomunikatBlokady(WynikLicencji wynik) => wynik.Stan switch
    {
        StanLicencji.BladTechniczny => "Nie można sprawdzić licencji - " + wynik.Komunikat,
        StanLicencji.Odrzucona => "Licencja odrzucona: " + wynik.Komunikat + " Wprowadź poprawny klucz w zakładce „Licencja”.",
        _ => "Brak licencji - " + wynik.Komunikat + " Wprowadź klucz licencji w zakładce „Licencja”.",
    };

    /// <summary>Tekst stanu licencji na ekranie.</summary>
    public static string Opis(WynikLicencji wynik) => wynik.Stan switch
    {
        StanLicencji.Aktywna => "Licencja aktywna. " + wynik.Komunikat,
        StanLicencji.Demo when wynik.Ok => wynik.Komunikat,
        _ => KomunikatBlokady(wynik),
    };

    /// <summary>Zapisuje klucz (zaszyfrowany); następne sprawdzenie pyta serwer.</summary>
    public static void ZapiszKlucz(string klucz)
    {
        var ustawienia = UstawieniaLicencji.Wczytaj();
        ustawienia.KluczZaszyfrowany = Szyfrowanie.Zaszyfruj(klucz);
        ustawienia.Zapisz();
        lock (Blokada)
        {
            Ostatni = null;
        }
    }
}
