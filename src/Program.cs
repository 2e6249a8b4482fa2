using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using SelloStatusy.Odczyt;
using SelloStatusy.Sfera;
using SelloStatusy.Ui;
using Velvatix.Wspolne.Diagnostyka;
using Velvatix.Wspolne.Konfiguracja;

namespace SelloStatusy;

/// <summary>
/// Start programu: polecenia wiersza poleceń, automat w tle, a w Windows okno z ikoną w zasobniku.
/// </summary>
public static class Program
{
    private static readonly string[] Polecenia = ["--odczyt", "--generuj", "--zmiany", "--rozrzuc", "--przywroc"];

    /// <summary>Połączenie bieżącego przebiegu albo polecenia.</summary>
    public static PolaczenieMssql? Polaczenie { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        Dziennik.UsunStare();
        WlaczKopieBibliotek();
        if (args.Contains("--diagnostyka")) return Diagnostyka();
        var polecenie = args.FirstOrDefault(Polecenia.Contains);
        return polecenie != null ? Polecenie(polecenie, args) : Automat(args.Contains("--w-tle"));
    }

    /// <summary>Biblioteki nexo z folderu kopii wskazanego w połączeniu (gdy nie ma ich obok programu).</summary>
    private static void WlaczKopieBibliotek()
    {
        var katalog = File.Exists(Sciezki.PlikPolaczenia)
            ? PlikJson.Wczytaj<PolaczenieMssql>(Sciezki.PlikPolaczenia).KatalogKopiiBibliotekNexo
            : "";
        if (string.IsNullOrWhiteSpace(katalog)) return;
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var plik = Path.Combine(katalog, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(plik) ? Assembly.LoadFrom(plik) : null;
        };
    }

    /// <summary>Jedno polecenie w sesji Sfery; kod wyjścia to wynik polecenia, 2 przy wyjątku.</summary>
    private static int Polecenie(string polecenie, string[] args)
    {
        string? Wartosc(string nazwa) => args.SkipWhile(a => a != nazwa).Skip(1).FirstOrDefault();
#if WINDOWS
        // Konsola, z której uruchomiono program; bez niej (Eksplorator, skrót) wywołanie po prostu zawodzi.
        AttachConsole(-1);
#endif
        Dziennik.Wpisano += Console.WriteLine;
        try
        {
            if (!File.Exists(Sciezki.PlikPolaczenia))
            {
                throw new InvalidOperationException($"Brak pliku polaczenia {Sciezki.PlikPolaczenia}.");
            }
            var polaczenie = PlikJson.Wczytaj<PolaczenieMssql>(Sciezki.PlikPolaczenia);
            polaczenie.OperatorNexo = Wartosc("--operator") ?? polaczenie.OperatorNexo;
            var konfig = KonfiguracjaAutomatu.Wczytaj();
            var zamowienia = (Wartosc("--zamowienia") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse).ToHashSet();
            using var sfera = SesjaSfery.Uruchom(polaczenie);
            return polecenie switch
            {
                "--odczyt" => OdczytZamowien.Wykonaj(sfera, konfig),
                "--generuj" => GeneratorZamowien.Wykonaj(sfera, polaczenie, konfig),
                "--zmiany" => ZmianyTestowe.Wykonaj(sfera, polaczenie,
                    Wartosc("--zmiany") ?? throw new ArgumentException("Podaj plik: --zmiany PLIK")),
                "--rozrzuc" => Rozrzucanie.Wykonaj(sfera, konfig, args.Contains("--zapis"), zamowienia),
                _ => Rozrzucanie.Przywroc(sfera, polaczenie, konfig, zamowienia),
            };
        }
        catch (Exception e)
        {
            Dziennik.Blad($"Polecenie {polecenie} przerwane: {e.Message}");
            return 2;
        }
        finally
        {
            Dziennik.Wpisano -= Console.WriteLine;
        }
    }

    /// <summary>Raport diagnostyczny w konsoli.</summary>
    private static int Diagnostyka()
    {
#if WINDOWS
        AllocConsole();
#endif
        Console.WriteLine(NarzedzieDiagnostyczne.Raport());
        if (!Console.IsInputRedirected)
        {
            Console.WriteLine("Naciśnij Enter, aby zamknąć.");
            Console.ReadLine();
        }
        return 0;
    }

    /// <summary>Automat w tle (w Windows z oknem); odmawia, gdy program już działa w innym procesie tego komputera.</summary>
    private static int Automat(bool wTle)
    {
        if (InstancjaProgramu.Wczytaj() is { } inna && inna.Komputer == Environment.MachineName
            && inna.Pid != Environment.ProcessId && Dziala(inna.Pid))
        {
#if WINDOWS
            System.Windows.MessageBox.Show("Program jest już uruchomiony: " + inna.Opis, "Sello Statusy");
#else
            Console.Error.WriteLine("Program jest już uruchomiony: " + inna.Opis);
#endif
            return 1;
        }
        InstancjaProgramu.Zapisz(wTle);
        var praca = new PracaWTle();
        try
        {
#if WINDOWS
            return Okno(praca, wTle);
#else
            Dziennik.Wpisano += Console.WriteLine;
            praca.Start();
            // Do Ctrl+C albo SIGTERM.
            using var koniec = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; koniec.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; koniec.Set(); });
            koniec.Wait();
            praca.Stop();
            return 0;
#endif
        }
        finally
        {
            InstancjaProgramu.Usun();
        }
    }

    private static bool Dziala(int pid)
    {
        try
        {
            using var proces = Process.GetProcessById(pid);
            return !proces.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

#if WINDOWS
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int idProcesu);

    /// <summary>Okno i ikona w zasobniku; aplikacja kończy się dopiero poleceniem „Zakończ”.</summary>
    private static int Okno(PracaWTle praca, bool wTle)
    {
        var aplikacja = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        var okno = new MainWindow(praca);
        using var ikona = new System.Windows.Forms.NotifyIcon
        {
            Icon = IkonaProgramu.Ikona(),
            Text = "Sello Statusy",
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        void Pokaz()
        {
            okno.Show();
            okno.WindowState = System.Windows.WindowState.Normal;
            okno.Activate();
        }
        ikona.DoubleClick += (_, _) => Pokaz();
        ikona.ContextMenuStrip.Items.Add("Otwórz", null, (_, _) => Pokaz());
        ikona.ContextMenuStrip.Items.Add("Licencja", null, (_, _) =>
        {
            okno.PokazStrone("NavLicencja");
            Pokaz();
        });
        ikona.ContextMenuStrip.Items.Add("Zakończ", null, (_, _) =>
        {
            praca.Stop();
            okno.ChowajPrzyZamknieciu = false;
            okno.Close();
            aplikacja.Shutdown();
        });
        if (wTle) praca.Start(); else okno.Show();
        aplikacja.Run();
        return 0;
    }
#endif
}
