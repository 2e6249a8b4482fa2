/*
 * Writes the shipping-order dictionaries and a sample of real orders to the log, so that filter
 * rules can be built from actual database values. Wykonaj runs two steps in order: first the
 * status and feature dictionaries, then the orders selected by the automaton configuration. The
 * code shown only reads through the Sfera handle and calls Dziennik.Info.
 */
using System;
using System.Linq;
using InsERT.Moria.API;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.HandelElektroniczny;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;

namespace SelloStatusy.Odczyt;

/// <summary>
/// Repo odczyt na sucho - tylko odczyty, bez zadnego zapisu.
///
/// Cel: podejrzec slowniki (statusy zamowien, cechy zamowien, cechy towarow)
/// oraz realne struktury zamowien (statusy, cechy, pozycje, cechy towarow) - zeby budowac
/// regulki nie na zgadywance, tylko na faktach z bazy.
/// </summary>
public static class OdczytZamowien
{
    public static int Wykonaj(Uchwyt sfera, KonfiguracjaAutomatu k)
    {
        OpiszSlowniki(sfera);
        OpiszZamowienia(sfera, k);
        // Always returns 0. Exceptions from either step are not caught here and reach the caller.
        return 0;
    }

    // ------------------------------------------------------------
    // SLOWNIKI - to pozwala wybrac filtr cecha = X bez zgadywania
    // ------------------------------------------------------------
    private static void OpiszSlowniki(Uchwyt sfera)
    {
        // Statuses are sorted by Lp, while order and assortment features are sorted by Nazwa.
        var statusy = sfera.PodajObiektTypu<IStatusyZamowieniaWysylkowego>()
            .Dane.Wszystkie().OrderBy(s => s.Lp).ToList();

        Dziennik.Info($"Statusy zamowien wysylkowych: {statusy.Count}");
        foreach (var s in statusy)
            Dziennik.Info($"  status Id={s.Id} Lp={s.Lp} Nazwa=\"{s.Nazwa}\"");

        var cechyZam = sfera.PodajObiektTypu<ICechyZamowieniaWysylkowego>()
            .Dane.Wszystkie().OrderBy(c => c.Nazwa).ToList();

        Dziennik.Info($"Cechy zamowien wysylkowych: {cechyZam.Count}");
        foreach (var c in cechyZam)
            Dziennik.Info($"  cecha zamowienia Id={c.Id} Nazwa=\"{c.Nazwa}\"");

        // Cechy TOWAROW (kartoteka asortymentu) - tu widac nazwy i Id.
        var cechyTow = sfera.PodajObiektTypu<ICechyAsortymentu>()
            .Dane.Wszystkie().OrderBy(c => c.Nazwa).ToList();

        // The logged count covers every assortment feature, but only the first 15 names in
        // alphabetical order are printed.
        Dziennik.Info($"Cechy asortymentu (kartoteka towarow): {cechyTow.Count}; pierwsze 15:");
        foreach (var c in cechyTow.Take(15))
            Dziennik.Info($"  cecha towaru Id={c.Id} Nazwa=\"{c.Nazwa}\"");
    }

    // ------------------------------------------------------------
    // ZAMOWIENIA - realny odczyt statusow, cech, pozycji, cech towarow
    // ------------------------------------------------------------
    private static void OpiszZamowienia(Uchwyt sfera, KonfiguracjaAutomatu k)
    {
        var wszystkie = sfera.ZamowieniaWysylkowe().Dane.Wszystkie();

        var ogolem = wszystkie.Count();
        Dziennik.Info($"Zamowien wysylkowych w bazie: {ogolem}");

        var zrodlowe = wszystkie;
        // A status Id of 0 turns the status filter off. For example, StatusZrodlowyId = 7 keeps
        // only orders whose Status.Id is 7.
        if (k.StatusZrodlowyId != 0)
        {
            zrodlowe = zrodlowe.Where(z => z.Status.Id == k.StatusZrodlowyId);
            // A count is logged only after the status filter. The account filter below narrows the
            // set again without logging a new count.
            Dziennik.Info($"Po filtrze statusu zrodlowego Id={k.StatusZrodlowyId}: {zrodlowe.Count()}");
        }
        // An empty KontaIntegracjiId list means orders from all integration accounts are kept.
        if (k.KontaIntegracjiId.Count > 0)
        {
            zrodlowe = zrodlowe.Where(z => k.KontaIntegracjiId.Contains(z.KontoIntegracji.Id));
        }

        // Takes the highest Ids first. With MaksZamowienWLogu = 10 and 250 matching orders, only
        // the 10 orders with the largest Ids are logged.
        var probka = zrodlowe.OrderByDescending(z => z.Id).Take(k.MaksZamowienWLogu).ToList();

        foreach (var z in probka)
        {
            var cechyZam = string.Join(", ", z.Cechy.Select(c => $"{c.Nazwa}#{c.Id}"));
            Dziennik.Info(
                $"ZAMOWIENIE Id={z.Id} sygnatura={z.Sygnatura} " +
                $"status={z.Status?.Nazwa}#{z.Status?.Id} " +
                $"konto={z.KontoIntegracji?.Id} pozycji={z.Pozycje.Count} " +
                $"cechy_zamowienia=[{cechyZam}]");

            foreach (var p in z.Pozycje.OrderBy(p => p.Lp))
            {
                var ast = p.Asortyment;
                // A position with no linked assortment logs empty features, komplet "-" and "BRAK
                // POWIAZANIA" instead of a symbol.
                var cechyTow = ast == null
                    ? ""
                    : string.Join(", ", ast.Cechy.Select(c => $"{c.Nazwa}#{c.Id}"));

                // "TAK" means the assortment has at least one set component.
                var komplet = ast == null
                    ? "-"
                    : ast.SkladnikiKompletu.Any() ? "TAK" : "nie";

                Dziennik.Info(
                    $"  poz {p.Lp}: \"{p.Nazwa}\" rodzaj_pozycji={p.RodzajAsortymentu} " +
                    $"asortyment={(ast == null ? "BRAK POWIAZANIA" : ast.Symbol)} " +
                    $"rodzaj_asortymentu={ast?.Rodzaj} komplet={komplet} " +
                    $"cechy_towaru=[{cechyTow}]");
            }
        }
    }
}
