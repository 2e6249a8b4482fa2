using System.Net;
using System.Net.Sockets;
using SerwerLicencji;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;

namespace SelloStatusy.Testy;

/// <summary>Testy na zastępczym serwerze licencji uruchomionym na wolnym porcie pętli zwrotnej.</summary>
public class LicencjaTesty : TestNaFolderze
{
    private readonly SerwerOdmawiajacy _serwer;

    public LicencjaTesty() => _serwer = new SerwerOdmawiajacy(UstawAdres());

    /// <summary>Wolny port pętli zwrotnej wpisany w licencja.json.</summary>
    internal static string UstawAdres()
    {
        // Port 0 lets the system pick a free port. The listener is stopped right away, so the port
        // is free again for the server, or is left unbound.
        var gniazdo = new TcpListener(IPAddress.Loopback, 0);
        gniazdo.Start();
        var adres = $"http://127.0.0.1:{((IPEndPoint)gniazdo.LocalEndpoint).Port}/api/";
        gniazdo.Stop();
        // The address is saved in the test folder's licencja.json, so later license calls go to
        // this port.
        new UstawieniaLicencji { AdresSerwera = adres }.Zapisz();
        return adres;
    }

    public override void Dispose()
    {
        _serwer.Dispose();
        base.Dispose();
    }

    [Fact]
    public void ZapisanyKluczJestOdrzucanyIPracaStoi()
    {
        Demo.Odswiez(new PolaczenieMssql { Serwer = "(local)", Baza = "nexo_test" });
        KontrolaLicencji.ZapiszKlucz("ABCD-1234");

        // The result of Sprawdz(true) is also kept as KontrolaLicencji.Ostatni.
        var wynik = KontrolaLicencji.Sprawdz(true);

        Assert.Equal(StanLicencji.Odrzucona, wynik.Stan);
        Assert.False(KontrolaLicencji.MoznaPracowac(wynik));
        Assert.Same(wynik, KontrolaLicencji.Ostatni);
        Assert.StartsWith("Licencja odrzucona: Serwer licencji odmówił", KontrolaLicencji.KomunikatBlokady(wynik));
    }

    [Fact]
    public void DemoOdmowioneBlokujeZTekstamiOknaIPrzebiegu()
    {
        // With tlo: false the demo refresh is asked of the server here; the refusal marks the demo
        // as blocked and gives its description.
        Demo.Odswiez(new PolaczenieMssql { Serwer = "(local)", Baza = "nexo_test" }, tlo: false);

        var wynik = KontrolaLicencji.Sprawdz();

        Assert.True(Demo.Zablokowane);
        Assert.Equal("Wersja demonstracyjna nie jest dostępna: Serwer licencji odmówił: brak ważnej licencji dla tego zapytania.", Demo.Opis);
        Assert.Equal(StanLicencji.Demo, wynik.Stan);
        Assert.False(KontrolaLicencji.MoznaPracowac(wynik));
        // Opis joins "Brak licencji - ", the demo description and a hint to enter a key.
        Assert.Equal("Brak licencji - " + Demo.Opis + " Wprowadź klucz licencji w zakładce „Licencja”.", KontrolaLicencji.Opis(wynik));
    }

    [Fact]
    public void KluczJestZapisanyTylkoZaszyfrowany()
    {
        KontrolaLicencji.ZapiszKlucz("ABCD-1234");

        // The file holds no plain key, yet reading it back gives the key decrypted; saving a key
        // also clears Ostatni.
        Assert.DoesNotContain("ABCD", File.ReadAllText(Path.Combine(SciezkiDanych.KatalogKonfiguracji, "licencja.json")));
        Assert.Equal("ABCD-1234", UstawieniaLicencji.Wczytaj().Klucz);
        Assert.Null(KontrolaLicencji.Ostatni);
    }
}

/// <summary>Ten sam folder, ale pod adresem serwera nikt nie słucha.</summary>
public class LicencjaBezSerweraTesty : TestNaFolderze
{
    /// <summary>
    /// Only the address is written and no server is started, so every request fails to connect.
    /// </summary>
    public LicencjaBezSerweraTesty() => LicencjaTesty.UstawAdres();

    [Fact]
    public async Task NieosiagalnySerwerDajeBladTechniczny()
    {
        KontrolaLicencji.ZapiszKlucz("ABCD-1234");

        // An unreachable server gives BladTechniczny, not Odrzucona.
        Assert.Equal(StanLicencji.BladTechniczny, KontrolaLicencji.Sprawdz().Stan);
        var (ok, tekst) = await KlientLicencji.DezaktywujAsync("ABCD-1234", KontrolaLicencji.Wersja);
        Assert.False(ok);
        Assert.StartsWith("Brak połączenia z serwerem licencji", tekst);
    }
}
