/*
 * Applies hand-written test edits from a semicolon-separated file, but only on a database whose
 * name contains "test". Each non-blank line sets an order's marketplace delivery method, or adds
 * or removes a feature on an assortment item. Lines that already match the current state count as
 * unchanged. Caught failures are logged, counted as errors and skipped. Saving goes through
 * Zapisz, which logs entity and field errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.HandelElektroniczny;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Logi;

namespace SelloStatusy.Odczyt;

/// <summary>
/// Wykonuje ręczne zmiany w bazie testowej, wczytane z pliku tekstowego.
///
/// Wiersze (pola rozdzielone średnikami):
///   W;idZamówienia;idMetody;nazwaMetody - sposób wysyłki zamówienia z serwisu (puste pole - brak wartości)
///   C+;idAsortymentu;idCechy            - nadaj cechę asortymentowi
///   C-;idAsortymentu;idCechy            - zdejmij cechę z asortymentu
///
/// Działa tylko na bazie z "test" w nazwie.
/// </summary>
public static class ZmianyTestowe
{
    public static int Wykonaj(Uchwyt sfera, PolaczenieMssql polaczenie, string plik)
    {
        // The name check is case-insensitive and runs before the file is read.
        if (!polaczenie.Baza.Contains("test", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Zmiany testowe dzialaja tylko na bazie z \"test\" w nazwie (jest: " + polaczenie.Baza + ").");
        }

        // Blank and whitespace-only lines are dropped, so the logged count leaves them out.
        List<string> komendy = File.ReadAllLines(plik)
            .Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        Dziennik.Info($"Zmiany testowe z pliku {plik}: {komendy.Count} wierszy");

        var zamowienia = sfera.ZamowieniaWysylkowe();
        var asortymenty = sfera.PodajObiektTypu<IAsortymenty>();
        // Features are loaded once and keyed by Id. A C+ line with an unknown Id throws
        // KeyNotFoundException, which is caught below as a line error.
        var cechySlownik = sfera.PodajObiektTypu<ICechyAsortymentu>().Dane.Wszystkie()
            .ToDictionary(c => c.Id);

        int wykonane = 0;
        int bezZmian = 0;
        int bledy = 0;

        foreach (string komenda in komendy)
        {
            // Fields are not trimmed, so any spaces in the method ID or name fields are stored as
            // part of the value.
            string[] czesci = komenda.Split(';');
            // Only FormatException, IndexOutOfRangeException, KeyNotFoundException and
            // InvalidOperationException are handled per line; any other exception ends the whole
            // run.
            try
            {
                string rodzaj = czesci[0];
                if (rodzaj == "W")
                {
                    int idZam = int.Parse(czesci[1]);
                    using var zamowienie = zamowienia.Znajdz(x => x.Id == idZam);
                    // Missing or empty fields become null. For example, "W;12" clears both values,
                    // and "W;12;;Kurier" sets only the name.
                    string? metoda = czesci.Length > 2 && czesci[2].Length > 0 ? czesci[2] : null;
                    string? nazwa = czesci.Length > 3 && czesci[3].Length > 0 ? czesci[3] : null;
                    // A line that repeats the current values counts as unchanged and is never
                    // saved.
                    if (zamowienie.Dane.IdSposobuDostawyZSerwisu == metoda &&
                        zamowienie.Dane.NazwaSposobuDostawyZSerwisu == nazwa)
                    {
                        bezZmian++;
                        continue;
                    }
                    zamowienie.Dane.IdSposobuDostawyZSerwisu = metoda;
                    zamowienie.Dane.NazwaSposobuDostawyZSerwisu = nazwa;
                    if (Zapisz(zamowienie, $"zamowienie {czesci[1]}: sposob wysylki -> {nazwa ?? "(brak)"}"))
                    {
                        wykonane++;
                    }
                    else
                    {
                        bledy++;
                    }
                }
                else if (rodzaj == "C+" || rodzaj == "C-")
                {
                    int idAso = int.Parse(czesci[1]);
                    using var asortyment = asortymenty.Znajdz(x => x.Id == idAso);
                    int idCechy = int.Parse(czesci[2]);
                    var wAsortymencie = asortyment.Dane.Cechy.FirstOrDefault(c => c.Id == idCechy);
                    // && binds tighter than ||, so this means "C+ and already present, or C- and
                    // absent"; both cases are no-ops.
                    if (rodzaj == "C+" && wAsortymencie != null || rodzaj == "C-" && wAsortymencie == null)
                    {
                        bezZmian++;
                        continue;
                    }
                    if (rodzaj == "C+")
                    {
                        // The object added comes from the dictionary, because wAsortymencie is
                        // null on this path.
                        asortyment.Dane.Cechy.Add(cechySlownik[idCechy]);
                    }
                    else
                    {
                        asortyment.Dane.Cechy.Remove(wAsortymencie);
                    }
                    if (Zapisz(asortyment, $"asortyment {czesci[1]}: cecha {idCechy} {(rodzaj == "C+" ? "dodana" : "zdjeta")}"))
                    {
                        wykonane++;
                    }
                    else
                    {
                        bledy++;
                    }
                }
                else
                {
                    Dziennik.Blad("Nieznany rodzaj wiersza: " + komenda);
                    bledy++;
                }
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or KeyNotFoundException or InvalidOperationException)
            {
                Dziennik.Blad($"Wiersz \"{komenda}\": {ex.Message}");
                bledy++;
            }
        }

        Dziennik.Info($"Zmiany testowe: wykonano {wykonane}, bez zmiany (juz zgodne) {bezZmian}, bledow {bledy}");
        // Unchanged lines do not affect the result; a single error line makes it 1.
        return bledy > 0 ? 1 : 0;
    }

    private static bool Zapisz(IObiektBiznesowy obiekt, string opis)
    {
        // When MoznaZapisac is false, Zapisz is not called, and the same failure lines are logged
        // as for a failed save.
        if (!obiekt.MoznaZapisac || !obiekt.Zapisz())
        {
            Dziennik.Blad("NIE ZAPISANO: " + opis);
            // Each entry's entity-level Errors and per-member MemberErrors are logged as separate
            // error lines.
            foreach (var bledy in obiekt.Bledy)
            {
                foreach (var blad in bledy.Errors)
                {
                    Dziennik.Blad($"  blad encji: {blad.GetType().Name}: {blad}");
                }
                foreach (var blad in bledy.MemberErrors)
                {
                    Dziennik.Blad($"  blad pola [{string.Join(", ", blad)}]: {blad.Key.GetType().Name}: {blad.Key}");
                }
            }
            return false;
        }
        Dziennik.Info("ZAPISANO: " + opis);
        return true;
    }
}
