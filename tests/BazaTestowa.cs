/*
 * Runs each database test on a private copy of the sample database. The constructor copies
 * nexo_test.json into the test folder's "bazy" directory, points SFERA_BAZY there, opens a Sfera
 * session and subscribes to Dziennik.Wpisano, so every logged line also lands in Log. Tests detect
 * writes by comparing the PlikBazy text before and after a call. They read results back through
 * Zamowienie, and Oceny turns logged ratings into "result target" pairs per order number. Dispose
 * detaches the listener and closes the session before the base class deletes the folder.
 */
using System.Text.RegularExpressions;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.Product;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using Velvatix.Wspolne.Konfiguracja;

namespace SelloStatusy.Testy;

/// <summary>
/// Kopia przykładowej bazy zastępczej Sfery w folderze testu i otwarta na niej sesja (za kontrolą licencji).
/// </summary>
public abstract class BazaTestowa : TestNaFolderze
{
    /// <summary>
    /// These connection settings match the copied database. They are passed to Przywroc, the
    /// generator and ZmianyTestowe, and ProgramTesty saves them as the connection file.
    /// </summary>
    protected readonly PolaczenieMssql Polaczenie = new() { Serwer = "(local)", Baza = "nexo_test", AutentykacjaWindows = true, OperatorNexo = "Magazyn" };
    protected readonly List<string> Log = [];
    protected readonly Uchwyt Sfera;
    private readonly Action<string> _sluchacz;

    protected BazaTestowa()
    {
        // Katalog is already set here, because the base class's field initializer and constructor
        // run before this body.
        var bazy = Directory.CreateDirectory(Path.Combine(Katalog, "bazy")).FullName;
        // The assignment inside the call also fills PlikBazy. File.Copy throws if the target
        // exists, which relies on every test getting a fresh folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "nexo_test.json"), PlikBazy = Path.Combine(bazy, "nexo_test.json"));
        // The variable is process-wide. Tests are not run in parallel, so each test simply
        // overwrites it with its own folder.
        Environment.SetEnvironmentVariable("SFERA_BAZY", bazy);
        Sfera = new MenedzerPolaczen().Polacz(DanePolaczenia.Jawne("(local)", "nexo_test", true, null, null), ProductId.Nexo);
        // The delegate is kept in a field so that Dispose removes exactly this subscription.
        _sluchacz = Log.Add;
        Dziennik.Wpisano += _sluchacz;
    }

    protected string PlikBazy { get; }

    /// <summary>Konfiguracja zgodna z przykładową bazą.</summary>
    protected static KonfiguracjaAutomatu Konfiguracja(TrybPrzydzialu tryb = TrybPrzydzialu.Cechy,
        KolejnoscWarunkow kolejnosc = KolejnoscWarunkow.WysylkaPotemCechy) => new()
    {
        Tryb = tryb, Kolejnosc = kolejnosc,
        StatusZrodlowyId = 1, StatusBrakPowiazaniaId = 2, StatusBezCechId = 3, StatusWielosztukiId = 4, CechaZnacznikId = 1,
        Mapowanie =
        {
            new MapowanieCechy { CechaId = 1, CechaNazwa = "Grawer", StatusId = 5 },
            new MapowanieCechy { CechaId = 2, CechaNazwa = "Gabaryt", StatusId = 6 },
            new MapowanieCechy { CechaId = 3, CechaNazwa = "paczka", StatusId = 8 },
        },
        MapowanieWysylki =
        {
            new MapowanieWysylki { MetodyId = { "KURIER_DPD", "ODBIOR_OSOBISTY" }, StatusId = 7 },
            new MapowanieWysylki { MetodyId = { "PACZKOMAT" }, StatusId = 8 },
        },
    };

    /// <summary>
    /// Single throws when no order, or more than one order, has the given Id.
    /// </summary>
    protected ZamowienieWysylkowe Zamowienie(int id) => Sfera.ZamowieniaWysylkowe().Dane.Wszystkie().Single(z => z.Id == id);

    /// <summary>Ocena każdego zamówienia z dziennika: numer -> (wynik, status docelowy).</summary>
    protected Dictionary<string, string> Oceny() => Log
        .Select(l => Regex.Match(l, "Zamowienie (ZW \\d+)/\\d+: (\\w+) -> \"(.*?)\""))
        .Where(m => m.Success)
        .ToDictionary(m => m.Groups[1].Value, m => $"{m.Groups[2].Value} {m.Groups[3].Value}");

    /// <summary>
    /// Dispose detaches the listener and closes the session first, because base.Dispose deletes the
    /// whole folder, database copy included.
    /// </summary>
    public override void Dispose()
    {
        Dziennik.Wpisano -= _sluchacz;
        Sfera.Dispose();
        base.Dispose();
    }
}
