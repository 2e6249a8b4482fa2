/*
 * Keeps a capped text log of configuration changes. Zmiana takes the differences between two
 * objects from PlikJson.Roznice, masks values under secret-looking keys, and writes one line per
 * difference plus a summary to the daily log. Zdarzenie writes a single free-text line. Both go
 * through Wpisz, which rewrites the whole file and keeps only the newest lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Konfiguracja;

namespace SelloStatusy.Logi;

/// <summary>
/// Kto i kiedy zmienił konfigurację: różnice wyliczone przez PlikJson.Roznice
/// dopisywane do zmiany_konfiguracji.log (najwyżej MaksWpisow ostatnich wpisów).
/// </summary>
public static class DziennikKonfiguracji
{
    /// <summary>
    /// The cap counts lines, not calls: one Zmiana with many differences adds many lines.
    /// </summary>
    private const int MaksWpisow = 1000;

    private static readonly object Blokada = new();

    public static string Plik => Path.Combine(Sciezki.KatalogLogow, "zmiany_konfiguracji.log");

    /// <param name="stara">Konfiguracja przed zapisem.</param>
    /// <param name="nowa">Konfiguracja po zapisie.</param>
    public static void Zmiana<T>(string plik, T stara, T nowa, string? zrodlo = null)
    {
        var roznice = PlikJson.Roznice(stara, nowa);
        if (roznice.Count == 0)
        {
            return;
        }
        Wpisz(roznice.Select(r => $"{plik}: {r.Klucz}: {Maskuj(r.Klucz, r.Stara)} -> {Maskuj(r.Klucz, r.Nowa)}"),
            zrodlo);
        Dziennik.Info($"Zmiana konfiguracji ({plik}): {roznice.Count} {(roznice.Count == 1 ? "wartosc" : "wartosci")}" +
            $" - szczegoly w {Path.GetFileName(Plik)}");
    }

    /// <summary>Zdarzenie spoza zapisu pliku.</summary>
    public static void Zdarzenie(string tekst, string? zrodlo = null) => Wpisz(new[] { tekst }, zrodlo);

    /// <summary>Maskuje hasła i klucze w zapisie dziennika.</summary>
    private static string? Maskuj(string klucz, string? wartosc)
    {
        // The match is a case-insensitive substring test, so a key such as "HasloBazy" is masked.
        // Other values pass through, and null shows as (brak).
        if (!klucz.Contains("Haslo", StringComparison.OrdinalIgnoreCase) &&
            !klucz.Contains("Klucz", StringComparison.OrdinalIgnoreCase))
        {
            return wartosc ?? "(brak)";
        }
        // A JSON empty-string literal also counts as empty, so a blank secret logs (puste), not
        // (ustawione).
        return string.IsNullOrEmpty(wartosc) || wartosc == "\"\"" ? "(puste)" : "(ustawione)";
    }

    private static void Wpisz(IEnumerable<string> teksty, string? zrodlo)
    {
        // The prefix is built once, so every line from one call shares the same timestamp and
        // source.
        string prefiks = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {Environment.UserDomainName}\\{Environment.UserName} | " +
            $"{Environment.MachineName} | {zrodlo ?? "okno programu"} | ";
        lock (Blokada)
        {
            try
            {
                Directory.CreateDirectory(Sciezki.KatalogLogow);
                // Reading and rewriting the whole file under the lock keeps concurrent callers in
                // this process from losing each other's lines.
                var linie = File.Exists(Plik) ? File.ReadAllLines(Plik).ToList() : new List<string>();
                linie.AddRange(teksty.Select(t => prefiks + t));
                if (linie.Count > MaksWpisow)
                {
                    // The oldest lines are dropped from the front. For example, 998 existing lines
                    // plus 5 new ones make 1003, so the first 3 are removed.
                    linie.RemoveRange(0, linie.Count - MaksWpisow);
                }
                File.WriteAllLines(Plik, linie, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // I/O and permission failures become a warning instead of reaching the caller.
                Dziennik.Ostrzezenie("Nie zapisano dziennika zmian konfiguracji: " + e.Message);
            }
        }
    }
}
