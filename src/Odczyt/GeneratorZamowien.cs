/*
 * Creates test data in a database whose name contains "test". It adds three TEST_* assortment
 * features, assigns them to the five ordinary goods with the lowest Ids, then builds up to nine
 * mail orders whose external Ids start with TEST-PBS-. Each stage first checks whether its item
 * already exists, so a rerun only adds what is missing. Wykonaj drives the whole run, Zapisz gates
 * every save, and LogujBledy writes rejected saves to Dziennik. The result is 0 when all saves
 * succeed, 1 when some order failed, and 2 when a feature save or assignment failed, which stops
 * the run before any orders are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Logi;

namespace SelloStatusy.Odczyt;

/// <summary>
/// Jednorazowy generator zamowien testowych w bazie z "test" w nazwie:
/// zamowienia na istniejacych (wybranych z kartoteki) towarach z przypisanymi cechami TEST_*
/// (scenariusze 1-6, usluga, komplet) + zamowienie z pozycja bez powiazania z kartoteka (7). Istniejace sa pomijane.
/// </summary>
public static class GeneratorZamowien
{
    /// <summary>
    /// Features are looked up by these exact names, both in the database and as keys when building
    /// przypisania, so a renamed entry must be renamed there too.
    /// </summary>
    private static readonly string[] NazwyCech = { "TEST_Grawer", "TEST_Zloto", "TEST_Srebro" };
    /// <summary>
    /// Joined with a scenario number to form the external Id, e.g. "TEST-PBS-" + "03" gives
    /// "TEST-PBS-03". The same prefix is used to find orders from earlier runs.
    /// </summary>
    private const string Prefiks = "TEST-PBS-";

    public static int Wykonaj(Uchwyt sfera, PolaczenieMssql polaczenie, SelloStatusy.Konfiguracja.KonfiguracjaAutomatu k)
    {
        // The check ignores case, so a database named "Firma_TEST" passes. Anything else throws
        // before a single write is made.
        if (!polaczenie.Baza.Contains("test", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Generator zapisuje dane testowe i dziala tylko na bazie z \"test\" w nazwie (jest: {polaczenie.Baza}).");
        }

        var cechy = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.ICechyAsortymentu>();
        var cechyUtworzone = new Dictionary<string, CechaAsortymentu>();

        foreach (var nazwa in NazwyCech)
        {
            // Matching is by exact name, so a feature that differs only in case counts as missing
            // and is created.
            var istniejaca = cechy.Dane.Wszystkie().FirstOrDefault(c => c.Nazwa == nazwa);

            if (istniejaca == null)
            {
                using var nowa = cechy.Utworz();
                nowa.Dane.Nazwa = nazwa;
                if (!Zapisz(nowa, $"cecha asortymentu {nazwa}")) return 2;
                // After the save, the feature is read back from the data set so the dictionary
                // holds the stored entity, which is later attached to goods and compared by Id.
                istniejaca = cechy.Dane.Wszystkie().First(c => c.Nazwa == nazwa);
            }
            else
            {
                Dziennik.Info($"Cecha {nazwa} juz istnieje (Id={istniejaca.Id})");
            }

            cechyUtworzone[nazwa] = istniejaca;
        }

        // --- towary: istniejace towary zwykle (nie komplety, nie usluga, bez prefiksu testowego) ---
        var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
        var wszystkieAsortymenty = asortymenty.Dane.Wszystkie();

        // Takes the five "TW" goods with the lowest Ids whose symbol is present and does not start
        // with TEST. Running again on unchanged data picks the same goods.
        var towary = wszystkieAsortymenty
            .Where(a => a.Rodzaj.Symbol == "TW" && a.Symbol != null && !a.Symbol.StartsWith("TEST"))
            .OrderBy(a => a.Id)
            .Take(5)
            .ToList();

        var usluga = wszystkieAsortymenty
            .Where(a => a.Rodzaj.Symbol == "US")
            .OrderBy(a => a.Id)
            .FirstOrDefault();

        // A kit counts only if it has at least one component. Both the service and the kit may be
        // missing, and the scenarios handle that.
        var komplet = wszystkieAsortymenty
            .Where(a => a.Rodzaj.Symbol == "KT" && a.SkladnikiKompletu.Any())
            .OrderBy(a => a.Id)
            .FirstOrDefault();

        Dziennik.Info($"Towary do testow: {string.Join(", ", towary.Select(t => $"{t.Symbol}#{t.Id}"))}; " +
                      $"usluga: {usluga?.Symbol ?? "BRAK"}; komplet: {komplet?.Symbol ?? "BRAK"}");

        // This check runs after the log line, so the log still shows which goods were found when
        // there are too few.
        if (towary.Count < 5)
        {
            throw new InvalidOperationException($"W kartotece za malo towarow do testow (znaleziono {towary.Count}, trzeba 5).");
        }

        // One-based access: TowarNr(1) is towary[0].
        Asortyment TowarNr(int n) => towary[n - 1];   // TW1..TW5

        // --- przypisanie cech do towarow (idempotentne) ---
        var przypisania = new[]
        {
            (Cecha: cechyUtworzone["TEST_Grawer"], Towar: TowarNr(1)),
            (Cecha: cechyUtworzone["TEST_Zloto"],  Towar: TowarNr(2)),
            (Cecha: cechyUtworzone["TEST_Srebro"], Towar: TowarNr(3)),
            (Cecha: cechyUtworzone["TEST_Grawer"], Towar: TowarNr(4)),
            (Cecha: cechyUtworzone["TEST_Zloto"],  Towar: TowarNr(4)),
        };

        // Goods 4 gets two features and goods 5 gets none, which is what scenarios 04 and 05
        // expect. A feature already linked by Id is skipped, so no duplicate link is added.
        foreach (var (cecha, towar) in przypisania)
        {
            // The goods are loaded again as an editable business object, because the entity from
            // the query is only read.
            using var obiekt = asortymenty.Znajdz(a => a.Id == towar.Id);

            if (obiekt.Dane.Cechy.Any(c => c.Id == cecha.Id))
            {
                Dziennik.Info($"Towar {towar.Symbol} ma juz ceche {cecha.Nazwa}");
                continue;
            }

            obiekt.Dane.Cechy.Add(cecha);

            if (!Zapisz(obiekt, $"przypisanie cechy {cecha.Nazwa} do towaru {towar.Symbol}")) return 2;
        }

        // --- zamowienia wysylkowe ---
        var zamowienia = sfera.ZamowieniaWysylkowe();

        // A source status Id of 0 in the configuration falls back to status Id 1. First throws if
        // the chosen Id does not exist.
        var status = sfera.PodajObiektTypu<InsERT.Moria.HandelElektroniczny.IStatusyZamowieniaWysylkowego>()
            .Dane.Wszystkie()
            .First(s => s.Id == (k.StatusZrodlowyId != 0 ? k.StatusZrodlowyId : 1));

        // Takes the first integration account that has at least one price list. Its first price
        // list sets the currency of every order.
        var konto = sfera.PodajObiektTypu<InsERT.Moria.HandelElektroniczny.IKontaIntegracji>()
            .Dane.Wszystkie()
            .ToList()
            .FirstOrDefault(x => x.Cenniki.Any()) ?? throw new InvalidOperationException("Brak konta integracji z cennikiem - nie da sie utworzyc zamowienia.");

        var cennik = konto.Cenniki.First();

        // The buyer needs a main address and a history, because each order takes the first history
        // entry of both.
        var podmiot = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>()
            .Dane.Wszystkie()
            .ToList()
            .FirstOrDefault(p => p.AdresPodstawowy != null && p.Historia.Any())
            ?? throw new InvalidOperationException("Brak podmiotu z adresem podstawowym i historia - nie da sie wskazac nabywcy.");

        Dziennik.Info($"Zamowienia: status \"{status.Nazwa}\"#{status.Id}, konto {konto.Nazwa}#{konto.Id}, cennik #{cennik.Id}, nabywca podmiot #{podmiot.Id}");

        // A null in Pozycje stands for a line with no link to any goods. Scenario 09 is empty when
        // there is no kit, and scenario 08 has only one line when there is no service.
        var scenariusze = new (string Nr, string Opis, Asortyment?[] Pozycje, bool BezPowiazania)[]
        {
            ("01", "jedna cecha (Grawer)",             new[] { TowarNr(1) }, false),
            ("02", "dwie pozycje, ta sama cecha (Grawer)", new[] { TowarNr(1), TowarNr(1) }, false),
            ("03", "rozne cechy (Grawer + Zloto) -> Wielosztuki", new[] { TowarNr(1), TowarNr(2) }, false),
            ("04", "towar z dwiema cechami (Grawer+Zloto) -> efektywna Grawer", new[] { TowarNr(4) }, false),
            ("05", "towar bez cech testowych -> Bez cech", new[] { TowarNr(5) }, false),
            ("06", "czesc towarow bez cechy -> Wielosztuki", new[] { TowarNr(1), TowarNr(5) }, false),
            ("07", "pozycja bez powiazania z kartoteka -> Brak powiazania", new Asortyment?[] { TowarNr(1), null }, true),
            ("08", "towar z cecha + usluga (usluga pomijana) -> Grawer",
                   usluga == null ? new[] { TowarNr(1) } : new[] { TowarNr(1), usluga }, false),
            ("09", "komplet",                          komplet == null ? Array.Empty<Asortyment>() : new[] { komplet }, false),
        };

        // zestaw juz istniejacych zamowien testowych - idempotentnosc
        var istniejace = zamowienia.Dane.Wszystkie()
            .Where(z => z.IdZewnetrzny != null && z.IdZewnetrzny.StartsWith(Prefiks))
            .Select(z => z.IdZewnetrzny)
            .ToList();

        var bledy = 0;

        foreach (var (nr, opis, pozycje, _) in scenariusze)
        {
            var idZewnetrzny = Prefiks + nr;

            // The empty case is tested before the existence check, so a missing kit is reported as
            // a warning on every run.
            if (pozycje.Length == 0)
            {
                Dziennik.Ostrzezenie($"{idZewnetrzny}: pominiety - brak kompletu w kartotece ({opis})");
                continue;
            }

            if (istniejace.Contains(idZewnetrzny))
            {
                Dziennik.Info($"{idZewnetrzny}: juz istnieje - pomijam ({opis})");
                continue;
            }

            // The new order is disposed at the end of each loop pass, whether or not the save
            // succeeded.
            using var zam = zamowienia.Utworz();

            var dane = zam.Dane;
            dane.IdZewnetrzny = idZewnetrzny;
            dane.Status = status;
            dane.KontoIntegracji = konto;
            dane.Cennik = cennik;
            dane.Waluta = cennik.Waluta;
            dane.Nabywca = podmiot.Historia.First();
            // The main address is cast to Adres so its history can be read, and the order stores
            // the first history entry.
            dane.AdresNabywcy = ((Adres)podmiot.AdresPodstawowy).Historia.First();
            dane.DataZakupu = DateTime.Now;
            dane.Rodzaj = 0;
            dane.Synchronizuj = false;

            var lp = 1;

            foreach (var a in pozycje)
            {
                var poz = new PozycjaZamowieniaWysylkowego
                {
                    Lp = lp++,
                    Ilosc = 1m,
                };

                if (a != null)
                {
                    poz.Asortyment = a;
                    poz.Nazwa = a.Nazwa;
                    // A service ("US") is marked as 1 and all other kinds as 0.
                    poz.RodzajAsortymentu = (byte)(a.Rodzaj.Symbol == "US" ? 1 : 0);
                }
                else
                {
                    // An unlinked line gets only a fixed name and no Asortyment.
                    poz.Nazwa = "TEST pozycja bez powiazania z kartoteka";
                    poz.RodzajAsortymentu = 0;
                }

                // Every line gets the same fixed prices: Cena 12.30 against CenaNetto 10.00, a
                // ratio of 1.23.
                poz.Cena = 12.30m;
                poz.CenaNetto = 10.00m;

                dane.Pozycje.Add(poz);
            }

            // A failed order only raises the error count, and the remaining scenarios are still
            // attempted.
            if (!Zapisz(zam, $"zamowienie {idZewnetrzny} ({opis})")) bledy++;
        }

        return bledy > 0 ? 1 : 0;
    }

    /// <summary>
    /// Nothing is saved when MoznaZapisac is false. Either refusal, before or during the save, is
    /// logged in the same way and returns false.
    /// </summary>
    private static bool Zapisz(InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy obiekt, string opis)
    {
        if (!obiekt.MoznaZapisac)
        {
            LogujBledy(obiekt, opis);
            return false;
        }

        if (!obiekt.Zapisz())
        {
            LogujBledy(obiekt, opis);
            return false;
        }

        Dziennik.Info($"ZAPISANO: {opis}");
        return true;
    }

    /// <summary>
    /// For each error set it logs the entity-level errors first, then each member-error group. A
    /// group shows its elements joined in brackets, then the type name and value of its key.
    /// </summary>
    private static void LogujBledy(InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy obiekt, string opis)
    {
        Dziennik.Blad($"NIE ZAPISANO: {opis}");

        foreach (var blad in obiekt.Bledy)
        {
            foreach (var et in blad.Errors)
            {
                Dziennik.Blad($"  blad encji: {et.GetType().Name}: {et}");
            }

            foreach (var me in blad.MemberErrors)
            {
                Dziennik.Blad($"  blad pola [{string.Join(", ", me)}]: {me.Key.GetType().Name}: {me.Key}");
            }
        }
    }
}
