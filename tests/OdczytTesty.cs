/*
 * Runs the order-processing commands against the sample database. Rozrzucanie assigns target
 * statuses and the marker feature to orders in source status 1, and skips orders already marked.
 * Przywroc undoes this, the generator adds sample orders only once, ZmianyTestowe applies a
 * line-per-change file, and OdczytZamowien only reads. RegulyOceny checks each mode and order of
 * conditions through the ratings the runs log.
 */
using InsERT.Moria.HandelElektroniczny;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Odczyt;

namespace SelloStatusy.Testy;

public class OdczytTesty : BazaTestowa
{
    [Fact]
    public void RozrzucanieZapisujeStatusyIZnacznikAOznaczonePomija()
    {
        var przed = File.ReadAllText(PlikBazy);
        var sucho = new WynikPrzebiegu();
        // A dry run (false) rates the 5 orders in source status 1, changes none and leaves the
        // file byte-identical.
        Assert.Equal(0, Rozrzucanie.Wykonaj(Sfera, Konfiguracja(), false, [], sucho));
        Assert.Equal(przed, File.ReadAllText(PlikBazy));
        Assert.Equal((5, 0), (sucho.Ocenionych, sucho.Zmienionych));

        // Order 1 gets marker feature 1 (CechaZnacznikId), so the write run below rates 4, changes
        // 4 and skips 1.
        var oznaczone = Sfera.ZamowieniaWysylkowe().Znajdz(z => z.Id == 1);
        oznaczone.Dane.Cechy.Add(Sfera.PodajObiektTypu<ICechyZamowieniaWysylkowego>().Dane.Wszystkie().Single(c => c.Id == 1));
        Assert.True(oznaczone.Zapisz());
        var wynik = new WynikPrzebiegu();

        Assert.Equal(0, Rozrzucanie.Wykonaj(Sfera, Konfiguracja(), true, [], wynik));

        Assert.Equal((4, 4, 1, 0), (wynik.Ocenionych, wynik.Zmienionych, wynik.Pominietych, wynik.Bledow));
        // Statuses follow the Cechy rules: 2 gets Wielosztuki (4), 3 Bez cech (3), 4 Brak
        // powiązania (2), 5 Gabaryt (6). Orders given status 3 or 2 do not get the marker.
        Assert.Equal(new[] { (1, true), (4, true), (3, false), (2, false), (6, true) },
            Enumerable.Range(1, 5).Select(Zamowienie).Select(z => (z.Status.Id, z.Cechy.Any(c => c.Id == 1))));
    }

    [Fact]
    public void PrzywrocCofaStatusyIZdejmujeZnacznik()
    {
        Rozrzucanie.Wykonaj(Sfera, Konfiguracja(), true, []);

        // After a write run, Przywroc leaves all six orders in status 1 without the marker.
        Assert.Equal(0, Rozrzucanie.Przywroc(Sfera, Polaczenie, Konfiguracja(), []));

        Assert.All(Enumerable.Range(1, 6).Select(Zamowienie), z =>
        {
            Assert.Equal(1, z.Status.Id);
            Assert.DoesNotContain(z.Cechy, c => c.Id == 1);
        });
    }

    [Fact]
    public void GeneratorDrugiRazNicNieDodaje()
    {
        // The first run adds 9 orders to the 6 in the sample; the second adds nothing and leaves
        // the file unchanged.
        Assert.Equal(0, GeneratorZamowien.Wykonaj(Sfera, Polaczenie, Konfiguracja()));
        var zamowien = Sfera.ZamowieniaWysylkowe().Dane.Wszystkie().Count();
        var baza = File.ReadAllText(PlikBazy);

        Assert.Equal(0, GeneratorZamowien.Wykonaj(Sfera, Polaczenie, Konfiguracja()));

        Assert.Equal(6 + 9, zamowien);
        Assert.Equal(baza, File.ReadAllText(PlikBazy));
    }

    [Fact]
    public void ZmianyZPlikuLiczaZlyWierszAResztaWchodzi()
    {
        var plik = Path.Combine(Katalog, "zmiany.txt");
        // The seven non-blank lines end up as 3 applied, 1 already matching and 3 errors; the
        // blank line counts in none of these. Errors make the result 1, but valid lines are still
        // applied.
        File.WriteAllLines(plik, ["W;1;PACZKOMAT;Paczkomat 24/7", "", "C+;5;1", "C-;3;2", "C+;1;1", "C+;1;99", "X;1", "W;abc"]);

        Assert.Equal(1, ZmianyTestowe.Wykonaj(Sfera, Polaczenie, plik));

        Assert.Equal("PACZKOMAT", Zamowienie(1).IdSposobuDostawyZSerwisu);
        var towary = Sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>().Dane.Wszystkie().ToList();
        Assert.Contains(towary.Single(t => t.Id == 5).Cechy, c => c.Id == 1);
        Assert.DoesNotContain(towary.Single(t => t.Id == 3).Cechy, c => c.Id == 2);
        Assert.Contains(Log, l => l.EndsWith("Zmiany testowe: wykonano 3, bez zmiany (juz zgodne) 1, bledow 3"));
    }

    [Fact]
    public void OdczytNaSuchoTylkoCzyta()
    {
        var przed = File.ReadAllText(PlikBazy);

        // Only reads: it logs the count left after the source-status filter (5) and marks
        // positions without a product link.
        Assert.Equal(0, OdczytZamowien.Wykonaj(Sfera, Konfiguracja()));

        Assert.Equal(przed, File.ReadAllText(PlikBazy));
        Assert.Contains(Log, l => l.EndsWith("Po filtrze statusu zrodlowego Id=1: 5"));
        Assert.Contains(Log, l => l.Contains("poz 2: \"Pudełko upominkowe\"") && l.Contains("asortyment=BRAK POWIAZANIA"));
    }

    [Fact]
    public void RegulyOceny()
    {
        // Keys are mode and condition order; each array lists ratings for ZW 1 to ZW 5 in order.
        var oczekiwane = new Dictionary<(TrybPrzydzialu, KolejnoscWarunkow), string[]>
        {
            // Usługa pominięta; cecha Gabaryt przed „paczka” po polsku; pozycja bez powiązania przed cechami.
            [(TrybPrzydzialu.Cechy, default)] = ["Mapowanie Grawer", "Wielosztuki Wielosztuki", "BezCech Bez cech", "BrakPowiazania Brak powiązania", "Mapowanie Gabaryt"],
            [(TrybPrzydzialu.Wysylka, default)] = ["Wysylka Kurier", "Wysylka Paczkomat", "Wysylka Kurier", "Wysylka Kurier", "BezCech Bez cech"],
            [(TrybPrzydzialu.Oba, KolejnoscWarunkow.WysylkaPotemCechy)] = ["Wysylka Kurier", "Wysylka Paczkomat", "Wysylka Kurier", "Wysylka Kurier", "Mapowanie Gabaryt"],
            // Wysyłka zastępuje „Wielosztuki” i „Bez cech”, ale nie „Brak powiązania”.
            [(TrybPrzydzialu.Oba, KolejnoscWarunkow.CechyPotemWysylka)] = ["Mapowanie Grawer", "Wysylka Paczkomat", "Wysylka Kurier", "BrakPowiazania Brak powiązania", "Mapowanie Gabaryt"],
        };
        foreach (var ((tryb, kolejnosc), oceny) in oczekiwane)
        {
            // The log is cleared each round, so Oceny sees only this run; otherwise ToDictionary
            // would meet repeated order numbers.
            Log.Clear();
            Rozrzucanie.Wykonaj(Sfera, Konfiguracja(tryb, kolejnosc), false, []);
            Assert.Equal(oceny, Oceny().OrderBy(o => o.Key).Select(o => o.Value));
        }
    }
}
