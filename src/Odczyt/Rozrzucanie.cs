/*
 * Reads shipping orders that sit in a configured source status, optionally narrowed to listed
 * integration accounts and order ids, and picks a target status for each from the features of its
 * goods and/or its delivery method. Wykonaj loads the statuses and order features into
 * dictionaries and validates the configuration with Waliduj. It then builds lookup maps and, per
 * order, calls Ocen (which combines OcenCechy and OcenWysylke according to the mode and order),
 * logs the decision and, only when applying, sets the status, adds the marker feature and saves
 * via Zapisz. Przywroc undoes this on a database whose name contains "test". Both return exit
 * codes 0, 1 or 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using InsERT.Moria.HandelElektroniczny;
using InsERT.Moria.Sfera;
using InsERT.Moria.ModelDanych;

namespace SelloStatusy.Odczyt;

public static class Rozrzucanie
{
    /// <summary>Porównywanie nazw cech po polsku, bez względu na wielkość liter.</summary>
    private static readonly StringComparer PorownanieNazwCech = StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("pl-PL"), ignoreCase: true);

    /// <summary>
    /// Outcome of evaluation; Mapowanie, Wielosztuki and Wysylka also get the marker feature in
    /// Wykonaj, while BrakPowiazania and BezCech only change status.
    /// </summary>
    private enum Wynik { BrakPowiazania, BezCech, Mapowanie, Wielosztuki, Wysylka }

    /// <summary>
    /// Falls back to the database Id when the full signature is null or whitespace, so log lines
    /// always identify the order.
    /// </summary>
    private static string Numer(ZamowienieWysylkowe z)
        => !string.IsNullOrWhiteSpace(z.Sygnatura?.PelnaSygnatura) ? z.Sygnatura!.PelnaSygnatura! : $"(bez numeru, Id {z.Id})";

    /// <returns>Kod wyjścia (0 bez błędów, 1 z błędami, 2 przerwane przed startem).</returns>
    public static int Wykonaj(Uchwyt sfera, KonfiguracjaAutomatu k, bool zastosuj, HashSet<int> tylkoZamowienia, WynikPrzebiegu? wynikPrzebiegu = null)
    {
        // A caller may pass its own object to receive the counters; otherwise they are written to
        // a local instance and dropped.
        wynikPrzebiegu ??= new WynikPrzebiegu();

        // Loaded once and keyed by Id so each order's target status is a dictionary lookup instead
        // of a query.
        var statusy = sfera.PodajObiektTypu<IStatusyZamowieniaWysylkowego>().Dane.Wszystkie().ToList()
            .ToDictionary(s => s.Id);
        var cechyZam = sfera.PodajObiektTypu<ICechyZamowieniaWysylkowego>().Dane.Wszystkie().ToList()
            .ToDictionary(c => c.Id);

        // Returns 2 before any order is read, so a bad configuration changes nothing.
        if (!Waliduj(k, statusy, cechyZam, zastosuj))
        {
            return 2;
        }

        var mapa = k.Mapowanie.ToDictionary(m => m.CechaId);
        // Each delivery method id points to its group; an id listed in several groups keeps the
        // last one. Ordinal comparison means ids must match exactly after the trimming done in
        // OcenWysylke.
        var mapaWysylki = new Dictionary<string, MapowanieWysylki>(StringComparer.Ordinal);
        foreach (var wp in k.MapowanieWysylki)
        {
            foreach (var metoda in wp.MetodyId)
            {
                mapaWysylki[metoda] = wp;
            }
        }

        var zamowienia = sfera.ZamowieniaWysylkowe();
        // Filtering stays in the query until ToList below, so only matching ids are fetched.
        IQueryable<ZamowienieWysylkowe> doOceny = zamowienia.Dane.Wszystkie().Where(z => z.Status.Id == k.StatusZrodlowyId);
        if (k.KontaIntegracjiId.Count > 0)
        {
            doOceny = doOceny.Where(z => k.KontaIntegracjiId.Contains(z.KontoIntegracji.Id));
        }

        // Only ids are materialized; each order is then opened as its own business object inside
        // the loop.
        var id = doOceny.Select(z => z.Id).ToList();
        if (tylkoZamowienia.Count > 0)
        {
            // An empty set means no narrowing; otherwise only ids in both the query and the set
            // remain.
            id = id.Where(tylkoZamowienia.Contains).ToList();
        }

        // The header is also logged when an explicit id list matched nothing, so that case shows
        // "0".
        if (id.Count > 0 || tylkoZamowienia.Count > 0)
        {
            Dziennik.Info($"Tryb: {(zastosuj ? "ZAPIS" : "na sucho")}; przydzial wg: {OpisTrybu(k)}; zamowien do oceny: {id.Count}");
        }

        var statystyki = new Dictionary<string, int>();
        int bledy = 0, pominiete = 0, zapisane = 0;
        var sw = Stopwatch.StartNew();
        foreach (var idZam in id)
        {
            // Disposed at the end of each iteration, so only one order object is held at a time.
            using var z = zamowienia.Znajdz(x => x.Id == idZam);
            string numer = Numer(z.Dane);
            // A marker id of 0 disables this skip; orders already carrying the marker are counted
            // as skipped and not evaluated again.
            if (k.CechaZnacznikId != 0 && z.Dane.Cechy.Any(c => c.Id == k.CechaZnacznikId))
            {
                pominiete++;
                Dziennik.Info($"Zamowienie {numer}: pomijam - ma znacznik obrobki");
                continue;
            }

            (Wynik wynik, int docelowyId, string rozpoznane) = Ocen(z.Dane, k, mapa, mapaWysylki);
            var statusDocelowy = statusy[docelowyId];
            string nazwaDocelowa = statusDocelowy.Nazwa ?? "";
            // Counts per target status name, with a null name counted under an empty key.
            statystyki[nazwaDocelowa] = statystyki.GetValueOrDefault(nazwaDocelowa) + 1;
            bool oznaczyc = wynik is Wynik.Mapowanie or Wynik.Wielosztuki or Wynik.Wysylka;
            Dziennik.Info($"Zamowienie {numer}: {wynik} -> \"{statusDocelowy.Nazwa}\"{(oznaczyc ? " +znacznik" : "")}; {rozpoznane}");

            // A dry run stops after logging, so statuses and features stay unchanged.
            if (!zastosuj)
            {
                continue;
            }

            var stoperZapisu = Stopwatch.StartNew();
            z.Dane.Status = statusDocelowy;
            if (oznaczyc)
            {
                // In an applying run, Waliduj blocks a marker id of 0 and one that is missing from
                // the database.
                z.Dane.Cechy.Add(cechyZam[k.CechaZnacznikId]);
            }

            // A failed save is counted as an error and the loop continues with the next order.
            if (Zapisz(z, "zamowienie " + numer))
            {
                zapisane++;
            }
            else
            {
                bledy++;
            }

            Dziennik.Info($"  czas zapisu przez Sfere: {stoperZapisu.Elapsed.TotalMilliseconds:0} ms");
        }

        // Skipped orders are not counted as evaluated: 10 ids with 3 marked gives 7.
        wynikPrzebiegu.Ocenionych = id.Count - pominiete;
        wynikPrzebiegu.Zmienionych = zapisane;
        wynikPrzebiegu.Pominietych = pominiete;
        wynikPrzebiegu.Bledow = bledy;

        if (id.Count > 0)
        {
            // Status counts are sorted by name for a stable summary line.
            string podsumowanie =
                "Podsumowanie: " + string.Join("; ", statystyki.OrderBy(p => p.Key).Select(p => $"{p.Key}: {p.Value}"))
                + $"; pominietych (znacznik): {pominiete}; zapisanych: {zapisane}; bledow: {bledy}; czas: {sw.Elapsed.TotalSeconds:0.0} s";
            Dziennik.Info(podsumowanie);
        }

        // Any failed save makes the exit code 1, even if other orders were saved.
        return bledy > 0 ? 1 : 0;
    }

    /// <summary>Przywraca zamówienia do statusu źródłowego i zdejmuje znacznik; działa tylko na bazie testowej.</summary>
    public static int Przywroc(Uchwyt sfera, PolaczenieMssql polaczenie, KonfiguracjaAutomatu k, HashSet<int> tylkoZamowienia)
    {
        // Case-insensitive substring check on the database name; otherwise an exception is thrown
        // before anything is read.
        if (!polaczenie.Baza.Contains("test", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Przywracanie dziala tylko na bazie z \"test\" w nazwie (jest: " + polaczenie.Baza + ").");
        }

        var statusy = sfera.PodajObiektTypu<IStatusyZamowieniaWysylkowego>().Dane.Wszystkie().ToList()
            .ToDictionary(s => s.Id);
        var cechyZam = sfera.PodajObiektTypu<ICechyZamowieniaWysylkowego>().Dane.Wszystkie().ToList()
            .ToDictionary(c => c.Id);
        // Restoring needs both the source status and the marker feature to exist; a marker id of 0
        // only passes if a feature with Id 0 exists.
        if (!statusy.TryGetValue(k.StatusZrodlowyId, out var statusPrzywracany) || !cechyZam.ContainsKey(k.CechaZnacznikId))
        {
            Dziennik.Blad("Konfiguracja: brak statusu zrodlowego albo cechy-znacznika w bazie.");
            return 2;
        }

        // zamówienia w statusach nadawanych bez znacznika (brak powiązania, bez cech) też wracają do statusu źródłowego.
        var wrocic = new HashSet<int> { k.StatusBrakPowiazaniaId, k.StatusBezCechId };

        var zamowienia = sfera.ZamowieniaWysylkowe();
        // Candidates are orders outside the source status or carrying the marker; the loop below
        // narrows them further.
        List<int> id = zamowienia.Dane.Wszystkie()
            .Where(z => z.Status.Id != k.StatusZrodlowyId || z.Cechy.Any(c => c.Id == k.CechaZnacznikId))
            .Select(z => z.Id).ToList();
        if (tylkoZamowienia.Count > 0)
        {
            id = id.Where(tylkoZamowienia.Contains).ToList();
        }

        Dziennik.Info($"PRZYWRACANIE do \"{statusPrzywracany.Nazwa}\": zamowien do sprawdzenia (poza statusem zrodlowym albo ze znacznikiem): {id.Count}");
        int bledy = 0, przywrocone = 0;
        var sw = Stopwatch.StartNew();
        foreach (var idZam in id)
        {
            using var z = zamowienia.Znajdz(x => x.Id == idZam);
            var znacznik = z.Dane.Cechy.FirstOrDefault(c => c.Id == k.CechaZnacznikId);
            // Orders in other statuses without the marker are left as they are; only marked ones
            // and those in the two unmarked statuses are restored.
            if (znacznik != null || wrocic.Contains(z.Dane.Status.Id))
            {
                z.Dane.Status = statusPrzywracany;
                if (znacznik != null)
                {
                    // Removing the marker lets a later Wykonaj run evaluate the order again.
                    z.Dane.Cechy.Remove(znacznik);
                }

                if (Zapisz(z, "przywrocenie zamowienia " + Numer(z.Dane)))
                {
                    przywrocone++;
                }
                else
                {
                    bledy++;
                }
            }
        }

        Dziennik.Info($"Przywrocono: {przywrocone}, bledow: {bledy}, czas: {sw.Elapsed.TotalSeconds:0.0} s");
        return bledy > 0 ? 1 : 0;
    }

    /// <summary>
    /// Text for the log header only; any mode other than Cechy and Wysylka means both checks,
    /// described in configured order.
    /// </summary>
    private static string OpisTrybu(KonfiguracjaAutomatu k)
        => k.Tryb switch
        {
            TrybPrzydzialu.Cechy => "cech towarow",
            TrybPrzydzialu.Wysylka => "sposobu wysylki",
            _ => k.Kolejnosc == KolejnoscWarunkow.WysylkaPotemCechy ? "sposobu wysylki, potem cech towarow" : "cech towarow, potem sposobu wysylki",
        };

    /// <summary>Przydział według trybu; przy obu sprawdzeniach decyduje kolejność z konfiguracji.</summary>
    private static (Wynik wynik, int docelowyId, string rozpoznane) Ocen(ZamowienieWysylkowe z, KonfiguracjaAutomatu k, Dictionary<int, MapowanieCechy> mapa, Dictionary<string, MapowanieWysylki> mapaWysylki)
    {
        switch (k.Tryb)
        {
            case TrybPrzydzialu.Cechy:
                return OcenCechy(z, k, mapa);
            case TrybPrzydzialu.Wysylka:
                var (samaWysylka, opisSamejWysylki) = OcenWysylke(z, mapaWysylki);
                // In delivery-only mode an unmapped or missing delivery method falls back to the
                // "Bez cech" status.
                return samaWysylka ?? (Wynik.BezCech, k.StatusBezCechId, opisSamejWysylki);
            default:
                var (wysylka, opisWysylki) = OcenWysylke(z, mapaWysylki);
                // Delivery first: a mapped method wins outright; otherwise the feature result is
                // returned with the delivery description in front.
                if (k.Kolejnosc == KolejnoscWarunkow.WysylkaPotemCechy)
                {
                    if (wysylka != null)
                    {
                        return wysylka.Value;
                    }

                    var (wCechy, docelCechy, rozCechy) = OcenCechy(z, k, mapa);
                    return (wCechy, docelCechy, opisWysylki + "; " + rozCechy);
                }

                var (wynikCechy, docelowyCechy, rozpCechy) = OcenCechy(z, k, mapa);
                // Features first: a single agreed mapped feature wins even if the delivery method
                // is also mapped.
                if (wynikCechy == Wynik.Mapowanie)
                {
                    return (wynikCechy, docelowyCechy, rozpCechy);
                }

                // A mapped delivery method overrides BezCech and Wielosztuki but not
                // BrakPowiazania. Example: two goods with different mapped features give
                // Wielosztuki, and a mapped method then turns the result into Wysylka with its
                // status.
                if (wysylka != null && wynikCechy != Wynik.BrakPowiazania)
                {
                    return (wysylka.Value.wynik, wysylka.Value.docelowyId, $"cechy: {wynikCechy} ({rozpCechy}); {wysylka.Value.rozpoznane}");
                }

                return (wynikCechy, docelowyCechy, rozpCechy + "; " + opisWysylki);
        }
    }

    /// <returns>Wynik (null, gdy sposobu wysyłki nie ma w mapowaniu albo brak informacji z serwisu) oraz rozpoznany opis.</returns>
    private static ((Wynik wynik, int docelowyId, string rozpoznane)? wynik, string rozpoznane) OcenWysylke(ZamowienieWysylkowe z, Dictionary<string, MapowanieWysylki> mapaWysylki)
    {
        // A null or blank id means the service sent no delivery method, and null is returned.
        string? id = z.IdSposobuDostawyZSerwisu?.Trim();
        string? nazwa = z.NazwaSposobuDostawyZSerwisu?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return (null, "sposob wysylki: brak informacji z serwisu");
        }

        // The log shows the name while the lookup uses the id.
        string opis = "sposob wysylki: \"" + nazwa + "\"";
        if (!mapaWysylki.TryGetValue(id, out var wp))
        {
            return (null, opis + " (nie ma w mapowaniu)");
        }

        return ((Wynik.Wysylka, wp.StatusId, opis), opis);
    }

    private static (Wynik wynik, int docelowyId, string rozpoznane) OcenCechy(ZamowienieWysylkowe z, KonfiguracjaAutomatu k, Dictionary<int, MapowanieCechy> mapa)
    {
        var pozycje = z.Pozycje.ToList();
        // A single item not linked to an assortment card sends the whole order to "Brak
        // powiazania".
        if (pozycje.Any(p => p.Asortyment == null))
        {
            return (Wynik.BrakPowiazania, k.StatusBrakPowiazaniaId, "pozycja bez powiazania z kartoteka");
        }

        // Items whose kind symbol is "US" are left out; an order made only of them also counts as
        // "Brak powiazania".
        var towary = pozycje.Where(p => p.Asortyment.Rodzaj.Symbol != "US").ToList();
        if (towary.Count == 0)
        {
            return (Wynik.BrakPowiazania, k.StatusBrakPowiazaniaId, "zamowienie bez towarow (same uslugi)");
        }

        var efektywne = new List<int?>();
        foreach (var pozycja in towary)
        {
            // Per item, only features present in the mapping count, and the first by Polish name
            // is taken; an item with none contributes null.
            var cecha = pozycja.Asortyment.Cechy
                .Where(c => mapa.ContainsKey(c.Id))
                .OrderBy(c => c.Nazwa, PorownanieNazwCech)
                .FirstOrDefault();
            efektywne.Add(cecha?.Id);
        }

        string rozpoznane = "cechy efektywne: [" + string.Join(", ", efektywne.Select(e => e is null ? "-" : mapa[e.Value].CechaNazwa)) + "]";
        // All nulls means no item has a mapped feature, giving "Bez cech".
        if (efektywne.All(e => e is null))
        {
            return (Wynik.BezCech, k.StatusBezCechId, rozpoznane);
        }

        // Null takes part in Distinct: items with feature A and with none give [A, null], two
        // values, so Wielosztuki; only [A, A] gives A's mapped status.
        var rozne = efektywne.Distinct().ToList();
        if (rozne.Count == 1)
        {
            return (Wynik.Mapowanie, mapa[rozne[0]!.Value].StatusId, rozpoznane);
        }

        return (Wynik.Wielosztuki, k.StatusWielosztukiId, rozpoznane);
    }

    private static bool Waliduj(KonfiguracjaAutomatu k, Dictionary<int, StatusZamowieniaWysylkowego> statusy, Dictionary<int, CechaZamowieniaWysylkowego> cechyZam, bool zastosuj)
    {
        bool ok = true;
        // Each problem is logged and clears ok, so every error is reported rather than only the
        // first.
        void Blad(string t) { Dziennik.Blad("Konfiguracja: " + t); ok = false; }

        foreach (var uwaga in WalidacjaKonfiguracji.Sprawdz(k, zastosuj))
        {
            Blad(uwaga.Opis);
        }

        void SprawdzStatus(string nazwa, int id)
        {
            // An id of 0 is treated as unset and not looked up.
            if (id != 0 && !statusy.ContainsKey(id))
            {
                Blad($"{nazwa}: w bazie nie ma statusu o Id {id}");
            }
        }

        SprawdzStatus("status zrodlowy", k.StatusZrodlowyId);
        SprawdzStatus("status \"Brak powiazania\"", k.StatusBrakPowiazaniaId);
        SprawdzStatus("status \"Bez cech\"", k.StatusBezCechId);
        SprawdzStatus("status \"Wielosztuki\"", k.StatusWielosztukiId);

        if (k.CechaZnacznikId != 0 && !cechyZam.ContainsKey(k.CechaZnacznikId))
        {
            string opis = $"w bazie nie ma cechy zamowienia o Id {k.CechaZnacznikId}";
            // A missing marker blocks only an applying run; a dry run just warns.
            if (zastosuj)
            {
                Blad(opis);
            }
            else
            {
                Dziennik.Ostrzezenie("Konfiguracja: " + opis + " - zapis bylby zablokowany");
            }
        }

        foreach (var m in k.Mapowanie)
        {
            if (!statusy.ContainsKey(m.StatusId))
            {
                Blad($"mapowanie cechy {m.CechaNazwa}: w bazie nie ma statusu o Id {m.StatusId}");
            }
        }

        foreach (var wp in k.MapowanieWysylki)
        {
            if (!statusy.ContainsKey(wp.StatusId))
            {
                Blad($"mapowanie wysylki ({wp.MetodyOpis}): w bazie nie ma statusu o Id {wp.StatusId}");
            }
        }

        return ok;
    }

    /// <summary>Zapisuje obiekt biznesowy Sfery; przy błędzie listuje wszystkie komunikaty encji i pól (nie tylko pierwszy).</summary>
    private static bool Zapisz(InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy obiekt, string opis)
    {
        // When MoznaZapisac is false, Zapisz is not called, and the errors from Bledy are logged
        // in the same way.
        if (!obiekt.MoznaZapisac || !obiekt.Zapisz())
        {
            Dziennik.Blad("NIE ZAPISANO: " + opis);
            foreach (var info in obiekt.Bledy)
            {
                foreach (var blad in info.Errors)
                {
                    Dziennik.Blad($"  blad encji: {blad.GetType().Name}: {blad}");
                }

                foreach (var poPolu in info.MemberErrors)
                {
                    // Each member-error entry logs its elements followed by the type and text of
                    // its key.
                    Dziennik.Blad($"  blad pola [{string.Join(", ", poPolu)}]: {poPolu.Key.GetType().Name}: {poPolu.Key}");
                }
            }

            return false;
        }

        Dziennik.Info("ZAPISANO: " + opis);
        return true;
    }
}
