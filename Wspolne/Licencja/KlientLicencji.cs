/*
 * Talks to the license server. Each public method picks a command name and a payload stamped with
 * the machine name, and WyslijAsync posts it as JSON and reads back an Odpowiedz. The server
 * address is reread from the settings file on every request, so an edited address applies without
 * a restart.
 */
using System.Net.Http.Json;

namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Klient serwera licencji: JSON przez HTTP pod adresem z licencja.json. Nie rzuca wyjątków -
/// brak połączenia to odpowiedź z BladTechniczny.
/// </summary>
public static class KlientLicencji
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Odpowiedź serwera; Koniec - koniec przyznanej wersji demonstracyjnej.</summary>
    public sealed record Odpowiedz(bool Ok, string Komunikat, DateTime? Koniec = null, bool BladTechniczny = false);

    public static Task<Odpowiedz> SprawdzAsync(string klucz, string wersja)
        => WyslijAsync("aktywacja", new { Klucz = klucz, Wersja = wersja, Komputer = Environment.MachineName });

    public static Task<Odpowiedz> DemoAsync(string serwer, string baza)
        => WyslijAsync("demo", new { Serwer = serwer, Baza = baza, Komputer = Environment.MachineName });

    /// <summary>Zwalnia stanowisko licencji na tym komputerze.</summary>
    public static async Task<(bool, string)> DezaktywujAsync(string klucz, string wersja)
    {
        var odpowiedz = await WyslijAsync("dezaktywacja", new { Klucz = klucz, Wersja = wersja, Komputer = Environment.MachineName });
        return (odpowiedz.Ok, odpowiedz.Komunikat);
    }

    private static async Task<Odpowiedz> WyslijAsync(string polecenie, object tresc)
    {
        try
        {
            // The command is resolved relative to the base address, so the base needs a trailing
            // slash to keep its last segment. The HTTP status is not checked, so a 403 body with
            // ok false is read as an ordinary refusal.
            using var odpowiedz = await Http.PostAsJsonAsync(new Uri(new Uri(UstawieniaLicencji.Wczytaj().AdresSerwera), polecenie), tresc);
            return await odpowiedz.Content.ReadFromJsonAsync<Odpowiedz>()
                ?? new Odpowiedz(false, "Pusta odpowiedź serwera licencji.", BladTechniczny: true);
        }
        catch (Exception e)
        {
            // Invalid addresses, timeouts and unreadable JSON all end here as BladTechniczny.
            return new Odpowiedz(false, "Brak połączenia z serwerem licencji: " + e.Message, BladTechniczny: true);
        }
    }
}
