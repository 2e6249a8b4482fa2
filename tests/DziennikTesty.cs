/*
 * Checks that a warning is written both to the day's log file and to the Wpisano event as the same
 * line. It also checks that UsunStare deletes a day log dated 31 days back, keeps one dated 29
 * days back, and keeps the configuration change log.
 */
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;

namespace SelloStatusy.Testy;

public class DziennikTesty : TestNaFolderze
{
    [Fact]
    public void WierszTrafiaDoPlikuDniaIDoZdarzenia()
    {
        string? wpisany = null;
        Action<string> sluchacz = l => wpisany = l;
        Dziennik.Wpisano += sluchacz;
        try { Dziennik.Ostrzezenie("Przebieg pominiety"); }
        finally { Dziennik.Wpisano -= sluchacz; }

        var plik = Path.Combine(Sciezki.KatalogLogow, $"{DateTime.Now:yyyy-MM-dd}.log");
        // Single also proves the fresh folder's log holds exactly this one line.
        Assert.Equal(wpisany, File.ReadAllLines(plik).Single());
        // Line format: date, time, the level tag [UWAGA], then the text.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[UWAGA\] Przebieg pominiety$", wpisany);
    }

    [Fact]
    public void UsunStareZostawiaNoweIDziennikZmian()
    {
        Directory.CreateDirectory(Sciezki.KatalogLogow);
        string Plik(string nazwa)
        {
            var p = Path.Combine(Sciezki.KatalogLogow, nazwa);
            File.WriteAllText(p, "x");
            return p;
        }
        var stary = Plik($"{DateTime.Today.AddDays(-31):yyyy-MM-dd}.log");
        var nowy = Plik($"{DateTime.Today.AddDays(-29):yyyy-MM-dd}.log");
        var zmiany = Plik("zmiany_konfiguracji.log");
        // A year-old write time means the change log would be deleted if age were judged by
        // modification time, so its survival shows it is exempt.
        File.SetLastWriteTime(zmiany, DateTime.Today.AddYears(-1));

        Dziennik.UsunStare();

        Assert.False(File.Exists(stary));
        Assert.True(File.Exists(nowy));
        Assert.True(File.Exists(zmiany));
    }
}
