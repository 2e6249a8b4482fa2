/*
 * Starts the Sfera library against the configured SQL Server database and logs a nexo operator in,
 * returning the live handle. Uruchom runs the licence check and operator validation, then builds
 * connection data with the decrypted SQL password and stores the connection in Program.Polaczenie.
 * Only after that does it connect and log in. An exception whose message chain contains one of the
 * licence words becomes BrakLicencjiException, with every message in the chain flattened into one
 * line. When login throws or returns false, the handle is disposed before the error leaves, so the
 * caller owns a handle only on success.
 */
namespace SelloStatusy.Sfera;

using InsERT.Moria.Sfera;
using InsERT.Mox.Product;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;
using SelloStatusy.Logi;

/// <summary>
/// Nie da się uruchomić Sfery, kiedy brak w niej wolnej licencji stanowiskowej.
/// Rozpoznajemy to po wyjątku i wypisujemy czytelny komunikat zamiast zrzutu
/// stosu Entity Frameworka.
/// </summary>
public sealed class BrakLicencjiException : Exception
{
    /// <summary>
    /// The given details are appended to a fixed message prefix, and the caught exception is kept
    /// as InnerException.
    /// </summary>
    public BrakLicencjiException(string szczegoly, Exception? przyczyna = null)
        : base("Brak wolnej licencji stanowiskowej Subiekta/Sello nx: " + szczegoly, przyczyna)
    {
    }
}

public static class SesjaSfery
{
    /// <summary>
    /// These are matched as case-insensitive substrings, so one stem also covers inflected forms of
    /// a word.
    /// </summary>
    static readonly string[] SlowaLicencji = ["licenc", "stanowisk", "license", "licence"];

    /// <summary>
    /// Yields the given exception first, then each InnerException until null; being lazy, Any stops
    /// at the first match.
    /// </summary>
    static IEnumerable<Exception> Lancuch(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            yield return e;
        }
    }

    /// <summary>
    /// A wrapper exception still matches when only an inner message contains a word, e.g. outer
    /// "Connection failed" with inner "License limit".
    /// </summary>
    static bool JestBledemLicencji(Exception ex)
        => Lancuch(ex).Any(e => SlowaLicencji.Any(s => e.Message.Contains(s, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Outer exception first, e.g. "A: x | B: y".
    /// </summary>
    static string OpisBleduLicencji(Exception ex)
        => string.Join(" | ", Lancuch(ex).Select(e => $"{e.GetType().Name}: {e.Message}"));

    /// <summary>
    /// Uruchamia bibliotekę Sfera i, za jej pośrednictwem, nexo.
    /// </summary>
    public static Uchwyt Uruchom(PolaczenieMssql c)
    {
        Demo.Odswiez(c);
        // This check runs after Demo.Odswiez and before anything is logged or connected; a
        // blocking result ends the call with the check's own message.
        WynikLicencji wynik = KontrolaLicencji.Sprawdz();
        if (!KontrolaLicencji.MoznaPracowac(wynik))
        {
            throw new InvalidOperationException(KontrolaLicencji.KomunikatBlokady(wynik));
        }

        Dziennik.Info($"Sfera: biblioteki w wersji {DanePolaczenia.WersjaSfery}, serwer {c.Serwer}, baza {c.Baza}, " +
                      $"produkt {ProductId.Nexo}, logowanie do SQL: {(c.AutentykacjaWindows ? "Windows" : "SQL " + c.Login)}, " +
                      $"operator: {c.OperatorNexo}");

        // Checked after the log line, so the log also records an empty operator.
        if (string.IsNullOrWhiteSpace(c.OperatorNexo))
        {
            throw new InvalidOperationException(
                "Nie wskazano operatora nexo (OperatorNexo w polaczenie_mssql.json albo --operator).");
        }

        // With Windows authentication, login and password are null and no stored password is
        // decrypted.
        DanePolaczenia dane = DanePolaczenia.Jawne(
            c.Serwer,
            c.Baza,
            uwierzytelnianieWindows: c.AutentykacjaWindows,
            login: c.AutentykacjaWindows ? null : c.Login,
            haslo: c.AutentykacjaWindows ? null : Szyfrowanie.Odszyfruj(c.HasloZaszyfrowane));

        // Set before connecting, so it is already assigned even when the connection fails.
        Program.Polaczenie = c;

        var stoper = System.Diagnostics.Stopwatch.StartNew();
        Uchwyt uchwyt;
        try
        {
            uchwyt = new MenedzerPolaczen().Polacz(dane, ProductId.Nexo);
        }
        catch (Exception ex) when (JestBledemLicencji(ex))
        {
            throw new BrakLicencjiException(OpisBleduLicencji(ex), ex);
        }

        Dziennik.Info($"Sfera uruchomiona w {stoper.Elapsed.TotalSeconds:0.0} s");

        // An empty encrypted password is passed to login as null rather than decrypted.
        string? haslo = c.HasloOperatoraNexoZaszyfrowane.Length > 0
            ? Szyfrowanie.Odszyfruj(c.HasloOperatoraNexoZaszyfrowane)
            : null;
        bool zalogowano;
        try
        {
            zalogowano = uchwyt.ZalogujOperatora(c.OperatorNexo, haslo);
        }
        catch (Exception ex) when (JestBledemLicencji(ex))
        {
            // Sesja stoi na wolnej licencji stanowiskowej — zwolnij ją, inaczej licznik wyczerpie się,
            // mimo że program nic nie zostawił.
            uchwyt.Dispose();
            throw new BrakLicencjiException(OpisBleduLicencji(ex), ex);
        }
        catch
        {
            // Any other login failure releases the seat as well.
            uchwyt.Dispose();
            throw;
        }

        // A false result without an exception also releases the handle.
        if (!zalogowano)
        {
            uchwyt.Dispose();
            throw new InvalidOperationException(
                $"Logowanie operatora {c.OperatorNexo} nie powiodlo sie - sprawdz login i haslo operatora.");
        }

        Dziennik.Info($"Zalogowano operatora {c.OperatorNexo}");

        // The caller now owns the handle and must dispose it.
        return uchwyt;
    }
}
