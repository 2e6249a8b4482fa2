/*
 * Tests saving the automat configuration and the change journal, which lists differences as "file:
 * path: old -> new" and masks passwords and keys. It also covers validation, which separates
 * blocking errors from plain gaps; nested list diffing through PlikJson.Roznice; and the
 * Szyfrowanie round trip.
 */
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using Velvatix.Wspolne.Konfiguracja;

namespace SelloStatusy.Testy;

public class KonfiguracjaTesty : TestNaFolderze
{
    /// <summary>
    /// A complete configuration: validation returns no remarks at all for it.
    /// </summary>
    private static KonfiguracjaAutomatu Pelna() => new()
    {
        StatusZrodlowyId = 1, StatusZrodlowyNazwa = "Nowe",
        StatusBrakPowiazaniaId = 2, StatusBezCechId = 3, StatusWielosztukiId = 4, CechaZnacznikId = 9,
        Mapowanie = { new MapowanieCechy { CechaId = 7, CechaNazwa = "Grawer", StatusId = 5, StatusNazwa = "Grawer" } },
    };

    [Fact]
    public void ZapisKonfiguracjiTrafiaDoDziennikaZmian()
    {
        // Nothing has been saved yet, so this reads defaults, which gives the "0 -> 1" and "\"\"
        // -> \"Nowe\"" entries below.
        var stara = KonfiguracjaAutomatu.Wczytaj();
        var nowa = Pelna();
        nowa.Zapisz();
        // Without a source argument, the entry is labelled "okno programu".
        DziennikKonfiguracji.Zmiana("automat.json", stara, nowa);

        Assert.Equal(5, KonfiguracjaAutomatu.Wczytaj().Mapowanie[0].StatusId);
        var wpisy = File.ReadAllText(DziennikKonfiguracji.Plik);
        Assert.Contains("| okno programu | automat.json: StatusZrodlowyId: 0 -> 1", wpisy);
        Assert.Contains("automat.json: StatusZrodlowyNazwa: \"\" -> \"Nowe\"", wpisy);
        // A list item that is new has "(brak)" as the old value of each of its fields.
        Assert.Contains("automat.json: Mapowanie[0].CechaNazwa: (brak) -> \"Grawer\"", wpisy);
    }

    [Fact]
    public void HasloIKluczSaMaskowaneABezZmianNicNieJestZapisane()
    {
        var stare = new PolaczenieMssql { Serwer = "srv" };
        // Identical copies produce no entry, and the journal file is not even created.
        DziennikKonfiguracji.Zmiana("polaczenie_mssql.json", stare, PlikJson.Kopia(stare));
        Assert.False(File.Exists(DziennikKonfiguracji.Plik));

        var nowe = PlikJson.Kopia(stare);
        nowe.HasloZaszyfrowane = Szyfrowanie.Zaszyfruj("tajne");
        DziennikKonfiguracji.Zmiana("polaczenie_mssql.json", stare, nowe, "test");
        // Plain anonymous objects are diffed too; the key's values show only as (ustawione) or
        // (puste), never as text.
        DziennikKonfiguracji.Zmiana("licencja.json", new { Klucz = "AAA" }, new { Klucz = "" }, "test");

        var wpisy = File.ReadAllText(DziennikKonfiguracji.Plik);
        Assert.Contains("HasloZaszyfrowane: (puste) -> (ustawione)", wpisy);
        Assert.Contains("Klucz: (ustawione) -> (puste)", wpisy);
        Assert.DoesNotContain(nowe.HasloZaszyfrowane, wpisy);
        Assert.DoesNotContain("AAA", wpisy);
    }

    [Fact]
    public void BrakiBlokujaTylkoPrzebiegAPetleIPowtorzeniaZapis()
    {
        // Missing settings are gaps, not errors: MaBledy stays false. In Wysylka mode there are
        // four gaps, reported in this order.
        var braki = WalidacjaKonfiguracji.Sprawdz(new KonfiguracjaAutomatu { Tryb = TrybPrzydzialu.Wysylka });
        Assert.False(WalidacjaKonfiguracji.MaBledy(braki));
        Assert.Equal(new[] { "status źródłowy", "status „Bez dopasowania” (bez cech i bez sposobu wysyłki z mapowania)",
            "cecha-znacznik zamówienia", "mapowanie sposobów wysyłki" }, braki.Select(u => u.Tekst));
        Assert.Equal("nie wskazano: status źródłowy", braki[0].Opis);
        // A shipping mapping entry with a status name but no methods still counts as no error.
        var polowa = new KonfiguracjaAutomatu { MapowanieWysylki = { new MapowanieWysylki { StatusNazwa = "Kurier" } } };
        Assert.False(WalidacjaKonfiguracji.MaBledy(WalidacjaKonfiguracji.Sprawdz(polowa)));
        // Przed przebiegiem bez zapisu brak znacznika nie przeszkadza.
        Assert.DoesNotContain(WalidacjaKonfiguracji.Sprawdz(new KonfiguracjaAutomatu(), false),
            u => u.Tekst.StartsWith("cecha-znacznik"));
        Assert.Empty(WalidacjaKonfiguracji.Sprawdz(Pelna()));

        // Builds loops and duplicates: status 1 is both the source and the "Bez cech" target and
        // Grawer's target, method "k" is listed twice, and feature 7 is mapped twice.
        var petla = Pelna();
        petla.StatusBezCechId = 1;
        petla.Mapowanie.Add(new MapowanieCechy { CechaId = 7, CechaNazwa = "Grawer", StatusId = 1 });
        petla.MapowanieWysylki.Add(new MapowanieWysylki { MetodyId = { "k", "k" }, MetodyNazwy = { "Kurier", "Kurier" }, StatusId = 6 });
        var uwagi = WalidacjaKonfiguracji.Sprawdz(petla);
        Assert.True(WalidacjaKonfiguracji.MaBledy(uwagi));
        // Loop errors come first, then duplicate shipping methods, then duplicate features.
        Assert.Equal(new[]
        {
            "status źródłowy „Nowe” jest jednocześnie statusem „Bez cech” — zamówienia krążyłyby w pętli",
            "status źródłowy „Nowe” jest statusem docelowym cechy „Grawer” — zamówienia krążyłyby w pętli",
            "sposób wysyłki „Kurier” występuje w mapowaniu więcej niż raz",
            "cecha „Grawer” (Id 7) występuje w mapowaniu więcej niż raz",
        }, uwagi.Select(u => u.Tekst));
        // Opis prefixes the remarks with "Popraw: ".
        Assert.StartsWith("Popraw: status źródłowy „Nowe” jest jednocześnie", WalidacjaKonfiguracji.Opis(uwagi));
    }

    [Fact]
    public void RozniceListZagniezdzonych()
    {
        var stara = new KonfiguracjaAutomatu { MapowanieWysylki = { new MapowanieWysylki { MetodyId = { "a" }, StatusNazwa = "" } } };
        var nowa = PlikJson.Kopia(stara);
        nowa.MapowanieWysylki[0].MetodyId.Add("b");
        nowa.MapowanieWysylki[0].StatusNazwa = "Kurier";

        // Keys are index paths, values are JSON text (hence the quotes), and an added element has
        // a null old value. The order of the result is not relied on, so it is sorted before
        // comparing.
        var roznice = PlikJson.Roznice(stara, nowa);

        Assert.Equal(new[]
        {
            new Roznica("MapowanieWysylki[0].MetodyId[1]", null, "\"b\""),
            new Roznica("MapowanieWysylki[0].StatusNazwa", "\"\"", "\"Kurier\""),
        }, roznice.OrderBy(r => r.Klucz));
    }

    [Fact]
    public void SzyfrowanieWracaDoTekstu()
    {
        var szyfr = Szyfrowanie.Zaszyfruj("Hasło sa");
        Assert.DoesNotContain("Hasło", szyfr);
        // The same plain text encrypts differently each time, yet decrypts back; an empty string
        // stays empty.
        Assert.NotEqual(szyfr, Szyfrowanie.Zaszyfruj("Hasło sa"));
        Assert.Equal("Hasło sa", Szyfrowanie.Odszyfruj(szyfr));
        Assert.Equal("", Szyfrowanie.Zaszyfruj(""));
    }
}
