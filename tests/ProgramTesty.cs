/*
 * Tests program start and the automat run while the license server refuses. The constructor saves
 * the connection file and a configuration with writing enabled. An unchanged database file
 * therefore shows that the license check stopped the work, not dry mode. The last test plants an
 * instance marker naming a live process and expects the second start to be refused.
 */
using System.Diagnostics;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Odczyt;
using SelloStatusy.Ui;
using SerwerLicencji;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;

namespace SelloStatusy.Testy;

/// <summary>Start programu i przebieg automatu: serwer licencji (zastępczy) odmawia.</summary>
public class ProgramTesty : BazaTestowa
{
    private readonly SerwerOdmawiajacy _serwer;

    public ProgramTesty()
    {
        _serwer = new SerwerOdmawiajacy(LicencjaTesty.UstawAdres());
        PlikJson.Zapisz(Sciezki.PlikPolaczenia, Polaczenie);
        var konfiguracja = Konfiguracja();
        konfiguracja.ZapisWlaczony = true;
        konfiguracja.Zapisz();
    }

    public override void Dispose()
    {
        _serwer.Dispose();
        base.Dispose();
    }

    [Fact]
    public void PrzebiegAutomatuStajeNaKontroliLicencji()
    {
        var przed = File.ReadAllText(PlikBazy);

        // Stan "Licencja" names the step where the run stopped, and its message is the blocking
        // text of the last check.
        var wynik = PrzebiegAutomatu.Wykonaj();

        Assert.Equal("Licencja", wynik.Stan);
        Assert.Equal(KontrolaLicencji.KomunikatBlokady(KontrolaLicencji.Ostatni!), wynik.Komunikat);
        Assert.Contains("Serwer licencji odmówił", wynik.Komunikat);
        Assert.Equal(przed, File.ReadAllText(PlikBazy));
    }

    [Fact]
    public void PolecenieStajeNaKontroliLicencji()
    {
        var przed = File.ReadAllText(PlikBazy);

        // A command stopped by the license check returns 2 and logs a [BLAD] line.
        Assert.Equal(2, Program.Main(["--rozrzuc", "--zapis"]));

        Assert.Contains(Log, l => l.Contains("[BLAD] Polecenie --rozrzuc przerwane: Brak licencji - Wersja demonstracyjna nie jest dostępna"));
        Assert.Equal(przed, File.ReadAllText(PlikBazy));
    }

    [Fact]
    public async Task DrugiStartOdmowionyPrzezZywyZnacznik()
    {
        // "sleep" gives a living process whose PID the marker names; it must be on the PATH.
        using var inny = Process.Start(new ProcessStartInfo("sleep", "30"))!;
        PlikJson.Zapisz(InstancjaProgramu.Plik, new InstancjaProgramu { Komputer = Environment.MachineName, Pid = inny.Id });
        try
        {
            // A live marker makes --w-tle return 1 and leave the marker untouched. WaitAsync fails
            // the test after 20 seconds if Main hangs.
            Assert.Equal(1, await Task.Run(() => Program.Main(["--w-tle"])).WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.Equal(inny.Id, InstancjaProgramu.Wczytaj().Pid);
        }
        finally
        {
            // The helper process is killed in finally so it never outlives the test.
            inny.Kill();
        }
    }
}
