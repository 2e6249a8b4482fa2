/*
 * Covers the diagnostic package and the --diagnostyka command. The first test fills the data
 * folder with a connection file holding an encrypted password, a license key, today's log, a
 * configuration-change entry, an 8-day-old log and an earlier file at the zip path. It then checks
 * that the package holds only the configuration files, today's log, the change log and raport.txt,
 * with every secret masked as "(ustawione)" or "(puste)". The second test runs Program.Main on an
 * empty folder and reads the report from redirected console output.
 */
using System.IO.Compression;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using Velvatix.Wspolne.Diagnostyka;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;

namespace SelloStatusy.Testy;

public class DiagnostykaTesty : TestNaFolderze
{
    [Fact]
    public void PakietMaKonfiguracjeBezHaselIDziennikiZTygodnia()
    {
        var haslo = Szyfrowanie.Zaszyfruj("tajne");
        PlikJson.Zapisz(Sciezki.PlikPolaczenia, new PolaczenieMssql { Serwer = "srv", Login = "sa", HasloZaszyfrowane = haslo });
        KontrolaLicencji.ZapiszKlucz("ABCD-1234");
        Dziennik.Info("dzisiejszy wpis");
        DziennikKonfiguracji.Zdarzenie("zmiana");
        // A log dated 8 days back is left out of the package, because the expected entry list
        // names only today's log.
        File.WriteAllText(Path.Combine(Sciezki.KatalogLogow, $"{DateTime.Today.AddDays(-8):yyyy-MM-dd}.log"), "stary");
        var sciezka = Path.Combine(Katalog, "pakiet.zip");
        // An existing file at the target path must be replaced, since the zip opened below is
        // expected to hold only the package entries.
        File.WriteAllText(sciezka, "poprzedni");
        var kroki = new List<string>();

        PakietDiagnostyczny.Utworz(sciezka, kroki.Add);

        using var zip = ZipFile.OpenRead(sciezka);
        var wpisy = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Equal(new[] { "Konfiguracja/licencja.json", "Konfiguracja/polaczenie_mssql.json", $"Logi/{DateTime.Today:yyyy-MM-dd}.log",
            "Logi/zmiany_konfiguracji.log", "raport.txt" }, wpisy.Keys.Order());
        Assert.Contains("\"HasloZaszyfrowane\": \"(ustawione)\"", wpisy["Konfiguracja/polaczenie_mssql.json"]);
        Assert.Contains("\"HasloOperatoraNexoZaszyfrowane\": \"(puste)\"", wpisy["Konfiguracja/polaczenie_mssql.json"]);
        Assert.Contains("\"KluczZaszyfrowany\": \"(ustawione)\"", wpisy["Konfiguracja/licencja.json"]);
        // Neither the encrypted password nor the stored encrypted key may appear anywhere, so
        // masking covers encrypted values too, not just plain text.
        Assert.DoesNotContain(wpisy.Values, t => t.Contains(haslo) || t.Contains(UstawieniaLicencji.Wczytaj().KluczZaszyfrowany));
        // The progress callback receives each step, and the last step is "Gotowe.".
        Assert.Equal("Gotowe.", kroki.Last());
    }

    [Fact]
    public void DiagnostykaZProgramuGdyNicNieSkonfigurowano()
    {
        var wyjscie = new StringWriter();
        // Console.Out is process-wide, so it is restored in finally even if Main throws or the
        // assertion fails.
        var konsola = Console.Out;
        Console.SetOut(wyjscie);
        // The diagnostic command returns 0 even when nothing is configured.
        try { Assert.Equal(0, Program.Main(["--diagnostyka"])); }
        finally { Console.SetOut(konsola); }

        var raport = wyjscie.ToString();
        Assert.Contains($"Folder {Sciezki.KatalogKonfiguracji}: zapis możliwy", raport);
        Assert.Contains("Pliki konfiguracji: brak (program nie jest skonfigurowany).", raport);
        Assert.Contains("Połączenie SQL: brak pliku polaczenie_mssql.json.", raport);
    }
}
