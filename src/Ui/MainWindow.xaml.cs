/*
 * Code-behind for the program's main WPF window, which edits the JSON-backed connection and
 * automation settings and shows the state of a background worker passed to the constructor. The
 * constructor loads both settings files into fields and controls. After that, a two-second
 * DispatcherTimer and the worker's Zmiana event keep calling OdswiezStan, which repaints the run,
 * licence and configuration-warning cards. Database dictionaries (statuses, features, integration
 * accounts, delivery methods, operators) come either from the file-based loader at startup or from
 * SQL Server through PobierzZBazyAsync, and OdswiezListy rebinds the lists to them. Mapping and
 * settings edits are made on working collections or a PlikJson.Kopia of _konfig, checked with
 * WalidacjaKonfiguracji, and only then saved through ZapiszKonfiguracje, which also logs the
 * change. The _wczytywanie flag is raised while controls are filled from code, so handlers that
 * check it ignore the events those changes fire.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using SelloStatusy.Odczyt;
using SelloStatusy.Sfera;

namespace SelloStatusy.Ui;


/// <summary>
/// Główne okno programu: stan automatu, połączenie z bazą, wybór kont, mapowanie cech
/// i sposobów wysyłki na statusy, ustawienia, licencja, diagnostyka i logi.
/// Zamknięcie okna domyślnie tylko je ukrywa.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Background worker received from outside; the window reads its Dziala, WToku,
    /// NastepnyPrzebieg and Ostatni values and calls Start, Stop and UruchomTeraz, but never
    /// creates it.
    /// </summary>
    private readonly PracaWTle _praca;
    /// <summary>
    /// Connection settings as last loaded or saved. ZapiszPolaczenie replaces this field, and
    /// ZbudujPolaczenieZFormularza starts from it, so empty password boxes keep the stored
    /// passwords.
    /// </summary>
    private PolaczenieMssql _polaczenie = new();
    /// <summary>
    /// Automation settings in effect. Save handlers build a separate object, validate it, and
    /// assign it here only when validation finds no errors.
    /// </summary>
    private KonfiguracjaAutomatu _konfig = new();
    /// <summary>
    /// Dictionaries from the database or the file loader. The combo boxes and lists on the
    /// accounts, mapping and settings pages take their items from this object, so OdswiezListy must
    /// run after it is replaced.
    /// </summary>
    private SlownikiBazy _slowniki = new();
    /// <summary>
    /// Checkbox rows for integration accounts, rebuilt by OdswiezListy; ticks reach _konfig only
    /// when BtnZapiszKonta_Click runs.
    /// </summary>
    private readonly ObservableCollection<KontoWidok> _konta = new();
    /// <summary>
    /// Working list of feature-to-status mappings shown on the mapping page; add and remove change
    /// only this collection until BtnZapiszMapowanie_Click puts it into the configuration.
    /// </summary>
    private readonly ObservableCollection<MapowanieCechy> _mapowanie = new();
    /// <summary>
    /// Working list of delivery-method-to-status rows; changes reach _konfig only through
    /// BtnZapiszWysylke_Click, and FiltrujMetody uses it to hide methods that are already assigned.
    /// </summary>
    private readonly ObservableCollection<MapowanieWysylki> _mapowanieWysylki = new();
    /// <summary>
    /// UI-thread timer that repaints the state page every two seconds and, while the logs page is
    /// visible, rereads the log file.
    /// </summary>
    private readonly DispatcherTimer _odswiezanie = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Raised while controls are filled from code, so ChkZapis_Click and CmbBaza_SelectionChanged
    /// ignore the events that those programmatic changes fire.
    /// </summary>
    private bool _wczytywanie;
    /// <summary>
    /// Path of the last diagnostic package written in this session, used by the show-package
    /// button; null until a package is written successfully.
    /// </summary>
    private string? _ostatniPakiet;
    /// <summary>
    /// Consulted by OdswiezStan only while KontrolaLicencji.Ostatni is null; once a check result
    /// exists, that result decides.
    /// </summary>
    private bool _maKlucz;   // czy licencja jest skonfigurowana (klucz zapisany)

    /// <summary>Wersja programu (z wersji zestawu).</summary>
    public static string Wersja => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Czy zamknięcie okna tylko je ukrywa (false = faktyczne zamknięcie).</summary>
    public bool ChowajPrzyZamknieciu { get; set; } = true;

    /// <summary>
    /// Order matters here: the controls must exist before lists are bound and configuration is
    /// pushed into them, and the configuration must be loaded before the demo refresh captures
    /// _polaczenie.
    /// </summary>
    public MainWindow(PracaWTle praca)
    {
        _praca = praca;
        InitializeComponent();
        Icon = IkonaProgramu.ZrodloObrazu();
        TxtWersja.Text = $"Wersja {Wersja}";
        TxtWersjaBoczna.Text = $"Wersja {Wersja}";
        TxtKatalogDanych.Text = $"Konfiguracja i dzienniki: {Sciezki.KatalogDanych}";
        TxtSciezkaKonfiguracji.Text = Sciezki.KatalogKonfiguracji;
        // The three list controls are bound once to the observable collections; later refreshes
        // clear and refill those collections instead of replacing ItemsSource.
        LstKonta.ItemsSource = _konta;
        LstMapowanie.ItemsSource = _mapowanie;
        LstMapowanieWysylki.ItemsSource = _mapowanieWysylki;

        // Loads connection, automation settings and dictionaries into the fields and fills the
        // form, with _wczytywanie raised for the duration.
        WczytajKonfiguracje();

        // A missing or unreadable licence settings file counts as no key instead of stopping the
        // window from opening.
        try { _maKlucz = UstawieniaLicencji.Wczytaj().KluczZaszyfrowany.Length > 0; }
        catch (Exception) { _maKlucz = false; }
        // stan wersji demonstracyjnej odświeżany w tle
        var polaczenieDemo = _polaczenie;
        // Uses the local captured above, so a later replacement of _polaczenie does not change
        // what the background task uses. The refresh only runs for a complete connection, and the
        // task is not awaited.
        _ = Task.Run(() => { if (polaczenieDemo.JestUzupelnione) Demo.Odswiez(polaczenieDemo); });

        // Goes through BeginInvoke so OdswiezStan always runs on the window's dispatcher thread,
        // whichever thread raises Zmiana.
        _praca.Zmiana += () => Dispatcher.BeginInvoke(OdswiezStan);
        _odswiezanie.Tick += (_, _) =>
        {
            OdswiezStan();
            // The log file is read only while its page is shown, instead of on every tick.
            if (PageLogi.Visibility == Visibility.Visible) OdswiezLogi();
        };
        _odswiezanie.Start();
        // First repaint, so the state page is filled before the first tick two seconds later.
        OdswiezStan();
    }

    /// <summary>
    /// While ChowajPrzyZamknieciu is true, closing is cancelled and the window is only hidden, so
    /// this instance and its timer keep running. Setting the flag to false lets the next close go
    /// through to the base class.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (ChowajPrzyZamknieciu)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    // === Wczytywanie i zapisywanie konfiguracji ===

    private void WczytajKonfiguracje()
    {
        // Raised for the whole load because the selections made below can fire handlers. The
        // finally block lowers it again even if a file fails to load, and the exception still
        // leaves the method.
        _wczytywanie = true;
        try
        {
            // With no connection file, the form starts from a default PolaczenieMssql.
            _polaczenie = File.Exists(Sciezki.PlikPolaczenia)
                ? PlikJson.Wczytaj<PolaczenieMssql>(Sciezki.PlikPolaczenia)
                : new PolaczenieMssql();
            _konfig = KonfiguracjaAutomatu.Wczytaj();
            // Uses the file-based loader rather than SlownikiBazy.PobierzZBazy, so no database
            // connection is opened at this point.
            _slowniki = SlownikiBazy.WczytajZPliku();

            TxtSerwer.Text = _polaczenie.Serwer;
            // Until the list is fetched from the server, the database combo holds only the saved
            // name; with no saved name it is empty and nothing is selected.
            PokazBazy(string.IsNullOrEmpty(_polaczenie.Baza)
                ? Array.Empty<string>() : new[] { _polaczenie.Baza }, _polaczenie.Baza);
            TxtLoginSql.Text = _polaczenie.Login;
            TxtKatalogBinariow.Text = _polaczenie.KatalogKopiiBibliotekNexo;
            PokazStanHaslaOperatora();

            ChkZapis.IsChecked = _konfig.ZapisWlaczony;
            TxtInterwal.Text = _konfig.InterwalMinut.ToString();
            OdswiezListy();

            // Cleared and refilled rather than replaced, because the list controls stay bound to
            // these collection instances.
            _mapowanie.Clear();
            foreach (var m in _konfig.Mapowanie)
            {
                _mapowanie.Add(m);
            }

            _mapowanieWysylki.Clear();
            foreach (var m in _konfig.MapowanieWysylki)
            {
                _mapowanieWysylki.Add(m);
            }
            // Called again because the call inside OdswiezListy ran before _mapowanieWysylki was
            // refilled, so methods assigned in the loaded configuration were not yet hidden.
            FiltrujMetody();

            // A tag that matches no item falls back to the first item of the combo box (see
            // WybierzWTagu).
            WybierzWTagu(CmbTryb, _konfig.Tryb.ToString());
            WybierzWTagu(CmbKolejnosc, _konfig.Kolejnosc.ToString());
            PokazPolaTrybu();

            // The autostart box reflects Autostart.Wlaczony, not a value stored in _konfig.
            ChkAutostart.IsChecked = Autostart.Wlaczony();
        }
        finally
        {
            _wczytywanie = false;
        }
    }

    /// <summary>
    /// Rebinds every dictionary-driven control to _slowniki and reselects the configured ids.
    /// Callers that rebuild the lists from code raise _wczytywanie around it.
    /// </summary>
    private void OdswiezListy()
    {
        var statusy = _slowniki.Statusy;
        OdswiezOperatorow();
        // Kombo leaves a box unselected when the configured id is not in the list, so a status
        // missing from the dictionaries shows as empty.
        Kombo(CmbZrodlowy, statusy, _konfig.StatusZrodlowyId);
        Kombo(CmbBrakPow, statusy, _konfig.StatusBrakPowiazaniaId);
        Kombo(CmbBezCech, statusy, _konfig.StatusBezCechId);
        Kombo(CmbWielosztuki, statusy, _konfig.StatusWielosztukiId);
        Kombo(CmbZnacznik, _slowniki.CechyZamowien, _konfig.CechaZnacznikId);
        // The two mapping pickers get the status list but no preselected item.
        CmbStatusMapowania.ItemsSource = statusy;
        CmbStatusWysylki.ItemsSource = statusy;

        // A row starts ticked when its id is in the configured list; ticking here does not touch
        // _konfig until the accounts save button is clicked.
        _konta.Clear();
        foreach (var konto in _slowniki.KontaIntegracji)
        {
            _konta.Add(new KontoWidok
            {
                Id = konto.Id,
                Nazwa = konto.Nazwa,
                Zaznaczone = _konfig.KontaIntegracjiId.Contains(konto.Id),
            });
        }
        // wybrane konto nie znalezione wśród kont z bazy – pokaż je, żeby dało się odznaczyć
        foreach (var id in _konfig.KontaIntegracjiId.Where(id => _slowniki.KontaIntegracji.All(k => k.Id != id)))
        {
            // Example: configured ids [3, 7] and database accounts [3, 5] give row 3 ticked, row 5
            // unticked, and an extra row 7 ticked with a placeholder name.
            _konta.Add(new KontoWidok
            {
                Id = id,
                Nazwa = $"Id {id} — konto nieaktywne lub usunięte (odznacz, jeśli zbędne)",
                Zaznaczone = true,
            });
        }
        // Both filters are run again because the lists they read from in _slowniki may have
        // changed.
        FiltrujCechy();
        FiltrujMetody();
    }

    /// <summary>
    /// Selects the ComboBoxItem whose Tag equals the text, otherwise the first ComboBoxItem; First
    /// requires the box to hold at least one such item.
    /// </summary>
    private static void WybierzWTagu(ComboBox c, string tag) =>
        c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag)
                         ?? c.Items.OfType<ComboBoxItem>().First();

    /// <summary>
    /// Returns the Tag of the selected ComboBoxItem, or the default when nothing is selected or the
    /// Tag is not a string.
    /// </summary>
    private static string TagWybranego(ComboBox c, string domyslny) =>
        (c.SelectedItem as ComboBoxItem)?.Tag as string ?? domyslny;

    /// <summary>Pokazuje tylko te pola ustawień, które dotyczą wybranego trybu.</summary>
    private void PokazPolaTrybu()
    {
        if (CmbTryb == null || PanelBrakPow == null)
        {
            return;   // metoda wywołana w trakcie InitializeComponent, gdy kontrolki nie istnieją
        }
        // When settings are saved, these same tags are parsed into TrybPrzydzialu; with no
        // selection the mode counts as Cechy.
        var tryb = TagWybranego(CmbTryb, "Cechy");
        // Example: tag Oba shows the order panel and both feature-related panels; Cechy hides only
        // the order panel; any other tag hides all three.
        var czyCechy = tryb is "Cechy" or "Oba";
        PanelKolejnosci.Visibility = tryb == "Oba" ? Visibility.Visible : Visibility.Collapsed;
        PanelBrakPow.Visibility = czyCechy ? Visibility.Visible : Visibility.Collapsed;
        PanelWielosztuki.Visibility = czyCechy ? Visibility.Visible : Visibility.Collapsed;
        // Only the Cechy mode keeps the short label; every other mode uses the longer wording
        // about having neither a feature nor a mapped delivery method.
        EtBezCech.Text = tryb == "Cechy"
            ? "Status „Bez cech”"
            : "Status „Bez dopasowania” (zamówienie bez cechy i bez sposobu wysyłki z mapowania)";
    }

    private void CmbTryb_SelectionChanged(object sender, SelectionChangedEventArgs e) => PokazPolaTrybu();

    /// <summary>
    /// Reports only whether encrypted text is stored; the password itself is never decrypted or
    /// shown.
    /// </summary>
    private void PokazStanHaslaOperatora()
    {
        TxtHasloOperatora.Text = _polaczenie.HasloOperatoraNexoZaszyfrowane.Length > 0
            ? "Hasło operatora jest zapisane (zaszyfrowane). Wpisz nowe, aby je zmienić."
            : "Hasło operatora nie zostało jeszcze wprowadzone (puste hasło oznacza logowanie bez hasła).";
    }

    /// <summary>
    /// Wypełnia listę operatorów ze słowników bazy. Gdy lista jest pusta, a w połączeniu
    /// zapisano operatora, pokazuje tylko jego.
    /// </summary>
    private void OdswiezOperatorow()
    {
        // ToList makes a new list, so inserting the saved operator below does not change
        // _slowniki.Operatorzy.
        var lista = _slowniki.Operatorzy.ToList();
        var zapisany = _polaczenie.OperatorNexo;

        // wybór wg zapisanego identyfikatora, a gdy go brak – wg loginu
        var wybrany = lista.FirstOrDefault(o => Guid.TryParse(_polaczenie.OperatorNexoId, out var id) && o.Id == id)
                      ?? lista.FirstOrDefault(o => string.Equals(o.Login, zapisany, StringComparison.CurrentCultureIgnoreCase));
        // A row is built from the saved login, id and display name only when the dictionaries hold
        // no operators at all. A non-empty list without a match leaves nothing selected.
        if (wybrany == null && lista.Count == 0 && zapisany.Length > 0)
        {
            // An id that does not parse leaves Guid.Empty, which ZbudujPolaczenieZFormularza later
            // stores as an empty id.
            Guid.TryParse(_polaczenie.OperatorNexoId, out var id);
            wybrany = new OperatorNexo(id, zapisany,
                string.IsNullOrEmpty(_polaczenie.OperatorNexoNazwa) ? zapisany : _polaczenie.OperatorNexoNazwa);
            lista.Insert(0, wybrany);
        }

        CmbOperator.ItemsSource = lista;
        // A null selection here means no operator is chosen, which WybranoBazeAsync then treats by
        // clearing the saved operator.
        CmbOperator.SelectedItem = wybrany;
    }

    /// <summary>
    /// Ujednolica nazwy statusów, cech i sposobów wysyłki zapisane w konfiguracji z nazwami
    /// pobranymi z bazy (pozycje nieznalezione zachowują starą nazwę) i zapisuje konfigurację.
    /// </summary>
    private void SynchronizujNazwy()
    {
        // Each name is replaced by the dictionary name for the same id; ids not found keep their
        // old name, so a missing entry does not blank the configuration.
        _konfig.StatusZrodlowyNazwa = NazwaPozycji(_slowniki.Statusy, _konfig.StatusZrodlowyId, _konfig.StatusZrodlowyNazwa);
        _konfig.StatusBrakPowiazaniaNazwa = NazwaPozycji(_slowniki.Statusy, _konfig.StatusBrakPowiazaniaId, _konfig.StatusBrakPowiazaniaNazwa);
        _konfig.StatusBezCechNazwa = NazwaPozycji(_slowniki.Statusy, _konfig.StatusBezCechId, _konfig.StatusBezCechNazwa);
        _konfig.StatusWielosztukiNazwa = NazwaPozycji(_slowniki.Statusy, _konfig.StatusWielosztukiId, _konfig.StatusWielosztukiNazwa);
        _konfig.CechaZnacznikNazwa = NazwaPozycji(_slowniki.CechyZamowien, _konfig.CechaZnacznikId, _konfig.CechaZnacznikNazwa);
        foreach (var m in _konfig.Mapowanie)
        {
            m.CechaNazwa = NazwaPozycji(_slowniki.CechyTowarow, m.CechaId, m.CechaNazwa);
            m.StatusNazwa = NazwaPozycji(_slowniki.Statusy, m.StatusId, m.StatusNazwa);
        }
        foreach (var m in _konfig.MapowanieWysylki)
        {
            m.StatusNazwa = NazwaPozycji(_slowniki.Statusy, m.StatusId, m.StatusNazwa);
            // Delivery names are matched by position. For the id at index i, the dictionary name
            // is used, otherwise the old name at the same index, otherwise the id itself. Example:
            // ids [x, y], old names ["X old"], and a dictionary that knows only x as "X" give
            // ["X", "y"].
            m.MetodyNazwy = m.MetodyId.Select((id, i) => _slowniki.MetodyWysylki.FirstOrDefault(od => od.Id == id)?.Nazwa
                                                         ?? (i < m.MetodyNazwy.Count ? m.MetodyNazwy[i] : id)).ToList();
        }
        // Saves even when no name changed; ZapiszKonfiguracje records any difference under this
        // source label.
        ZapiszKonfiguracje("synchronizacja nazw z bazy");
    }

    /// <summary>Zapisuje konfigurację automatu; zmiana trafia też do dziennika konfiguracji.</summary>
    private void ZapiszKonfiguracje(string? zrodlo = null)
    {
        KonfiguracjaAutomatu stara;
        // The file on disk, not the in-memory _konfig, is the before side of the change log,
        // because _konfig may already hold the new values; an unreadable file is compared as
        // default settings.
        try { stara = KonfiguracjaAutomatu.Wczytaj(); } catch (Exception) { stara = new KonfiguracjaAutomatu(); }
        // Written before the log entry, so if Zapisz throws, no change is logged.
        _konfig.Zapisz();
        SelloStatusy.Logi.DziennikKonfiguracji.Zmiana("automat.json", stara, _konfig, zrodlo);
    }

    /// <summary>
    /// Writes the new settings and logs them against the still-current _polaczenie before replacing
    /// the field; the log needs the old value, so this order must stay.
    /// </summary>
    private void ZapiszPolaczenie(PolaczenieMssql nowe)
    {
        PlikJson.Zapisz(Sciezki.PlikPolaczenia, nowe);
        SelloStatusy.Logi.DziennikKonfiguracji.Zmiana("polaczenie_mssql.json", _polaczenie, nowe);
        _polaczenie = nowe;
        // po zapisie pola haseł są czyszczone; zapisane hasła zostają w połączeniu
        PwdSql.Clear();
        PwdOperator.Clear();
        PokazStanHaslaOperatora();
    }

    private void FiltrujCechy()
    {
        // Case-insensitive substring match on the feature name; an empty or whitespace-only search
        // shows every feature, and the list is rebound on every keystroke.
        var fraza = TxtSzukajCech.Text.Trim();
        LstCechy.ItemsSource = _slowniki.CechyTowarow
            .Where(c => fraza.Length == 0 || c.Nazwa.Contains(fraza, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    // === Strony ===

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded && PageStan == null) return;   // przy wczytywaniu układu strony jeszcze nie istnieją
        // Each navigation RadioButton carries the element name of its page in Tag. The loop shows
        // only that page, so a tag not in this list hides every page.
        var tag = (string)((RadioButton)sender).Tag;
        foreach (var strona in new[] { "PageStan", "PagePolaczenie", "PageKonta", "PageMapowanie", "PageWysylka",
                                       "PageUstawienia", "PageLicencja", "PageDiagnostyka", "PageLogi", "PageInfo" })
        {
            ((UIElement)FindName(strona)).Visibility = strona == tag ? Visibility.Visible : Visibility.Collapsed;
        }
        // These pages show data that can change outside the form, so they are refreshed each time
        // they are opened.
        if (tag == "PageLogi") OdswiezLogi();
        if (tag == "PageUstawienia") ChkAutostart.IsChecked = Autostart.Wlaczony();
        if (tag == "PageLicencja") OdswiezStronaLicencji();
    }

    // === Diagnostyka (pakiet do wysłania serwisowi) ===

    private async void BtnDiagnostyka_Click(object sender, RoutedEventArgs e)
    {
        // Suggests the user's Downloads folder, falling back to the desktop when that folder does
        // not exist.
        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var pobrania = Path.Combine(profil, "Downloads");
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Zapisz pakiet diagnostyczny",
            FileName = Velvatix.Wspolne.Diagnostyka.PakietDiagnostyczny.ProponowanaNazwa(),
            DefaultExt = ".zip",
            Filter = "Pakiet diagnostyczny (*.zip)|*.zip",
            InitialDirectory = Directory.Exists(pobrania) ? pobrania
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        // A cancelled dialog leaves everything as it was.
        if (dialog.ShowDialog(this) != true) return;
        var sciezka = dialog.FileName;

        // The button stays disabled for the whole run, so a second package cannot be started while
        // the first is being built.
        BtnDiagnostyka.IsEnabled = false;
        BtnPokazPakiet.Visibility = Visibility.Collapsed;
        TxtDiagnostyka.Foreground = System.Windows.Media.Brushes.Gray;
        TxtDiagnostyka.Text = "Zbieranie informacji…";
        try
        {
            // The package is built on the thread pool; progress texts arrive from that thread and
            // are posted back to the UI thread through the dispatcher.
            await Task.Run(() => Velvatix.Wspolne.Diagnostyka.PakietDiagnostyczny.Utworz(sciezka,
                tekst => Dispatcher.BeginInvoke(() => TxtDiagnostyka.Text = tekst)));
            // Stored only after Utworz returns without throwing.
            _ostatniPakiet = sciezka;
            TxtDiagnostyka.Foreground = System.Windows.Media.Brushes.SeaGreen;
            // Size in whole kilobytes by integer division; for example, 1,500 bytes shows as 1 KB.
            TxtDiagnostyka.Text =
                $"Pakiet zapisany: {sciezka} ({new FileInfo(sciezka).Length / 1024} KB). Wyślij ten plik do serwisu.";
            BtnPokazPakiet.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the window shows only its message.
            SelloStatusy.Logi.Dziennik.Blad($"Pakiet diagnostyczny: {ex}");
            TxtDiagnostyka.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtDiagnostyka.Text = "Nie udało się przygotować pakietu: " + ex.Message;
        }
        finally
        {
            BtnDiagnostyka.IsEnabled = true;
        }
    }

    private void BtnNarzedzieDiag_Click(object sender, RoutedEventArgs e)
    {
        // A failure to launch is shown in the diagnostics text instead of being thrown.
        try { Velvatix.Wspolne.Diagnostyka.NarzedzieDiagnostyczne.UruchomOkno(); }
        catch (Exception ex)
        {
            TxtDiagnostyka.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtDiagnostyka.Text = "Nie można uruchomić narzędzia diagnostycznego: " + ex.Message;
        }
    }

    private void BtnPokazPakiet_Click(object sender, RoutedEventArgs e)
    {
        // Opens Explorer with the package selected; nothing happens if no package was made or the
        // file has since been moved or deleted.
        if (_ostatniPakiet != null && File.Exists(_ostatniPakiet))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_ostatniPakiet}\"") { UseShellExecute = true });
        }
    }

    // === Licencja ===
    // Użytkownik widzi tu stan licencji, wpisuje klucz, może wymusić sprawdzenie
    // albo zwolnić stanowisko licencji.

    private void OdswiezStronaLicencji()
    {
        // Rereads the licence settings from disk each time the page is shown, so a key saved
        // elsewhere is reflected.
        _maKlucz = UstawieniaLicencji.Wczytaj().KluczZaszyfrowany.Length > 0;
        TxtKluczZapisany.Text = _maKlucz
            ? "Klucz jest zapisany (zaszyfrowany). Wpisz nowy, aby go zmienić."
            : "Klucz nie został jeszcze wprowadzony.";
        // Checking and releasing both need a stored key, so both buttons are disabled without one.
        BtnSprawdzLicencje.IsEnabled = _maKlucz;
        BtnDezaktywuj.IsEnabled = _maKlucz;

        // Ostatni holds the latest check result, if any; without one, the status text is cleared.
        if (KontrolaLicencji.Ostatni is { } wynik) PokazWynikLicencji(wynik);
        else TxtStanLicencji.Text = "";
    }

    private void PokazWynikLicencji(WynikLicencji wynik)
    {
        TxtStanLicencji.Foreground = wynik.Ok ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.Firebrick;
        // In the demo state the demo description is shown instead of the result's message.
        TxtStanLicencji.Text = wynik.Stan == StanLicencji.Demo ? Demo.Opis : wynik.Komunikat;
    }

    private async Task SprawdzLicencjeAsync()
    {
        TxtStanLicencji.Foreground = System.Windows.Media.Brushes.Gray;
        TxtStanLicencji.Text = "Sprawdzanie licencji…";
        // All three licence buttons are disabled during the check. The finally block re-enables
        // the two key-dependent ones through OdswiezStronaLicencji and the save button directly.
        BtnSprawdzLicencje.IsEnabled = BtnDezaktywuj.IsEnabled = BtnZapiszKlucz.IsEnabled = false;
        try
        {
            // Sprawdz(true) runs on the thread pool, so the check does not block the UI thread.
            var wynik = await Task.Run(() => KontrolaLicencji.Sprawdz(true));
            PokazWynikLicencji(wynik);
        }
        finally
        {
            // Also runs when Sprawdz throws, so the buttons and state cards are restored in either
            // case.
            OdswiezStronaLicencji();
            OdswiezStan();
            BtnZapiszKlucz.IsEnabled = true;
        }
    }

    private async void BtnZapiszKlucz_Click(object sender, RoutedEventArgs e)
    {
        var klucz = PwdKlucz.Password.Trim();
        // An empty box is accepted only when a key is already stored. Example: stored key and
        // empty box means no save, but the check runs; no stored key and empty box shows an error
        // and skips the check.
        if (klucz.Length == 0 && !_maKlucz)
        {
            TxtStanLicencji.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtStanLicencji.Text = "Wpisz klucz licencji.";
            return;
        }
        if (klucz.Length > 0)
        {
            // The new key is saved before the check, and the box is cleared so the key does not
            // stay in the control.
            KontrolaLicencji.ZapiszKlucz(klucz);
            PwdKlucz.Clear();
        }
        await SprawdzLicencjeAsync();
    }

    private async void BtnSprawdzLicencje_Click(object sender, RoutedEventArgs e) => await SprawdzLicencjeAsync();

    private async void BtnDezaktywuj_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not release the seat.
        if (MessageBox.Show(this,
            "Stanowisko tej licencji zostanie zwolnione, a program na tym komputerze przestanie działać do ponownej aktywacji (lub do końca wersji demonstracyjnej, jeśli jeszcze trwa).\n\nKontynuować?",
            "Zwolnienie stanowiska", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        var klucz = UstawieniaLicencji.Wczytaj().Klucz;
        // The stored key is read from licence settings; the release call runs on the thread pool
        // and is waited on there with GetResult, so the UI thread is not blocked.
        var (ok, tekst) = await Task.Run(() =>
            KlientLicencji.DezaktywujAsync(klucz, KontrolaLicencji.Wersja).GetAwaiter().GetResult());
        // Shows the returned text; the log records only success or failure, not the key or the
        // text.
        TxtStanLicencji.Foreground = ok ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.Firebrick;
        TxtStanLicencji.Text = tekst;
        Dziennik.Info("Zwolnienie stanowiska licencji: " + (ok ? "OK" : "nie powiodlo sie"));
    }

    /// <summary>
    /// Switches pages by checking the named navigation button, which raises Nav_Checked; names that
    /// are unknown or not RadioButtons are ignored.
    /// </summary>
    public void PokazStrone(string nazwaNav)
    {
        if (FindName(nazwaNav) is RadioButton r) r.IsChecked = true;
    }

    // === Stan automatu ===

    private void OdswiezStan()
    {
        var dziala = _praca.Dziala;
        var wynik = KontrolaLicencji.Ostatni;
        // With a check result, blocking follows KontrolaLicencji.MoznaPracowac. Before any check,
        // it is blocked only when no key is stored and the demo is blocked. Example: no result and
        // a stored key means not blocked, whatever the demo state.
        var zablokowane = wynik != null ? !KontrolaLicencji.MoznaPracowac(wynik)
                                        : !_maKlucz && Demo.Zablokowane;
        // Before the first check, a stored key gets a waiting message and no key gets the demo
        // description.
        TxtDemo.Text = wynik != null ? KontrolaLicencji.Opis(wynik)
                     : (_maKlucz ? "Licencja zostanie sprawdzona przy najbliższym przebiegu."
                                 : Demo.Opis);
        // New brushes are made on every tick; the blocked state uses one card and text colour
        // pair, any other state uses another.
        KartaDemo.Background = zablokowane
            ? new SolidColorBrush(Color.FromRgb(253, 236, 236))
            : new SolidColorBrush(Color.FromRgb(232, 241, 255));
        TxtDemo.Foreground = zablokowane
            ? System.Windows.Media.Brushes.Firebrick
            : new SolidColorBrush(Color.FromRgb(11, 63, 174));
        // Priority: a run in progress wins over running, which wins over stopped; the status text
        // below follows the same order.
        KropkaStanu.Fill = new SolidColorBrush(
            _praca.WToku ? Color.FromRgb(224, 155, 26) : dziala ? Color.FromRgb(29, 160, 75) : Color.FromRgb(154, 165, 181));
        TxtStanAutomatu.Text = _praca.WToku ? "Trwa przebieg…" : (dziala ? "Działa" : "Zatrzymany");
        BtnStartStop.Content = dziala ? "Zatrzymaj automat" : "Uruchom automat";
        BtnTeraz.IsEnabled = !_praca.WToku;
        // The next run time is shown only when running and a time is known. Running without a time
        // gives an empty line, and the stopped state gives a hint.
        TxtNastepny.Text = dziala && _praca.NastepnyPrzebieg is { } n
            ? $"Następne sprawdzenie o {n:HH:mm:ss} (co {_konfig.InterwalMinut} min)"
            : (dziala ? "" : "Automat nie sprawdza zamówień. Kliknij „Uruchom automat”.");

        var ostatni = _praca.Ostatni;
        // Without a finished run, the last-run text and licence card keep whatever they showed
        // before.
        if (ostatni != null)
        {
            TxtOstatni.Text =
                $"{ostatni.Kiedy:yyyy-MM-dd HH:mm:ss} — {ostatni.Stan}\n" +
                $"Ocenione: {ostatni.Ocenionych}, zapisane: {ostatni.Zmienionych}, " +
                $"pominięte (znacznik): {ostatni.Pominietych}, błędy: {ostatni.Bledow}" +
                (string.IsNullOrEmpty(ostatni.Komunikat) ? "" : "\n" + ostatni.Komunikat);
            // The seat-problem card depends only on the last run's Stan being exactly this string.
            var licencja = ostatni.Stan == "Brak licencji";
            KartaLicencji.Visibility = licencja ? Visibility.Visible : Visibility.Collapsed;
            TxtLicencja.Text = licencja
                ? "Problem z licencją: nie udało się połączyć z Sello nx / Subiektem, bo prawdopodobnie " +
                  "wszystkie stanowiska licencji są zajęte. Zwolnij stanowisko (zamknij program nexo na jednym " +
                  "z komputerów). Automat ponowi próbę w następnym cyklu."
                : "";
        }

        // Warnings are rebuilt on every call; an incomplete connection or a missing operator adds
        // its own note to the list.
        var uwagi = WalidacjaKonfiguracji.Sprawdz(_konfig, true);
        if (!_polaczenie.JestUzupelnione || string.IsNullOrWhiteSpace(_polaczenie.OperatorNexo))
        {
            uwagi.Add(new UwagaKonfiguracji("połączenie z bazą (zakładka „Połączenie z bazą”)", false));
        }
        KartaKonfiguracji.Visibility = uwagi.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtBrakKonfiguracji.Text = WalidacjaKonfiguracji.Opis(uwagi);
    }

    private void BtnStartStop_Click(object sender, RoutedEventArgs e)
    {
        // Repaints at once instead of waiting up to two seconds for the timer.
        if (_praca.Dziala) _praca.Stop(); else _praca.Start();
        OdswiezStan();
    }

    /// <summary>
    /// No repaint here; the timer and the Zmiana handler show the run.
    /// </summary>
    private void BtnTeraz_Click(object sender, RoutedEventArgs e) => _praca.UruchomTeraz();

    private void ChkZapis_Click(object sender, RoutedEventArgs e)
    {
        if (_wczytywanie) return;
        // Saved immediately on click, without the validation the other save buttons use, and the
        // new state is also written to the general log.
        _konfig.ZapisWlaczony = ChkZapis.IsChecked == true;
        ZapiszKonfiguracje();
        Dziennik.Info("Zapis zmian w bazie: " + (_konfig.ZapisWlaczony ? "WLACZONY" : "wylaczony (tylko ocena)"));
    }

    // === Połączenie ===

    /// <summary>
    /// Buduje połączenie z pól formularza. Puste pole hasła zostawia poprzednio zapisane hasło;
    /// zmiana operatora bez podania hasła czyści hasło poprzedniego operatora.
    /// </summary>
    private PolaczenieMssql ZbudujPolaczenieZFormularza()
    {
        // Starts from PlikJson.Kopia of the current connection, so values the form does not set,
        // such as stored encrypted passwords, carry over.
        var p = PlikJson.Kopia(_polaczenie);
        p.Serwer = TxtSerwer.Text.Trim();
        // No selected database gives an empty name.
        p.Baza = CmbBaza.SelectedItem as string ?? "";
        p.AutentykacjaWindows = false;   // logowanie SQL
        p.Login = TxtLoginSql.Text.Trim();
        // Only a non-empty box is encrypted and stored, so this form cannot replace a stored SQL
        // password with an empty one.
        if (PwdSql.Password.Length > 0)
        {
            p.HasloZaszyfrowane = Szyfrowanie.Zaszyfruj(PwdSql.Password);
        }
        if (CmbOperator.SelectedItem is OperatorNexo op)
        {
            // An operator change is detected by login, ignoring case under the current culture.
            // Example: stored "ADMIN" and selected "admin" count as the same operator, so the
            // stored password stays.
            var zmienionyOperator = !string.Equals(op.Login, p.OperatorNexo, StringComparison.CurrentCultureIgnoreCase);
            p.OperatorNexo = op.Login;
            // Guid.Empty, as used for operators built from saved settings, is stored as an empty
            // id.
            p.OperatorNexoId = op.Id == Guid.Empty ? "" : op.Id.ToString();
            p.OperatorNexoNazwa = op.Nazwa;
            // The old password is dropped only when the operator changed and no new password was
            // typed; a typed password is applied by the next block in any case.
            if (zmienionyOperator && PwdOperator.Password.Length == 0)
            {
                p.HasloOperatoraNexoZaszyfrowane = "";   // hasło starego operatora nie pasuje do nowego
            }
        }
        // Comes after the operator block, so a typed operator password always takes effect,
        // including after the clearing above.
        if (PwdOperator.Password.Length > 0)
        {
            p.HasloOperatoraNexoZaszyfrowane = Szyfrowanie.Zaszyfruj(PwdOperator.Password);
        }
        p.KatalogKopiiBibliotekNexo = TxtKatalogBinariow.Text.Trim();
        return p;
    }

    private void BtnZapiszPolaczenie_Click(object sender, RoutedEventArgs e)
    {
        // Saves the form as it is, without testing the connection or validating fields.
        ZapiszPolaczenie(ZbudujPolaczenieZFormularza());
        TxtWynikZapisu.Foreground = System.Windows.Media.Brushes.SeaGreen;
        // An empty operator login gets a reminder to test first, since the operator list is filled
        // only from the database.
        TxtWynikZapisu.Text = _polaczenie.OperatorNexo.Length == 0
            ? "Zapisano. Pamiętaj o wyborze operatora (najpierw przetestuj połączenie, aby pobrać listę)."
            : "Zapisano.";
        OdswiezStan();
    }

    /// <summary>
    /// Łączy się z serwerem i bazą wskazanymi w formularzu, pobiera słowniki i odświeża
    /// listy. Zwraca true, gdy dane pobrano.
    /// </summary>
    private async Task<bool> PobierzZBazyAsync(PolaczenieMssql polaczenie, TextBlock wynik)
    {
        // Validation errors stop the method before any connection is attempted.
        var bledy = polaczenie.Waliduj();
        if (bledy.Count > 0)
        {
            wynik.Foreground = System.Windows.Media.Brushes.Firebrick;
            wynik.Text = string.Join(" ", bledy);
            return false;
        }
        wynik.Foreground = System.Windows.Media.Brushes.Gray;
        wynik.Text = "Łączenie z serwerem SQL i pobieranie danych z bazy…";
        try
        {
            // Fetched on the thread pool; _slowniki is replaced only if the fetch returns without
            // throwing.
            _slowniki = await Task.Run(() => SlownikiBazy.PobierzZBazy(polaczenie));
            // Raised around the rebuild so selection events fired by rebinding are ignored, and
            // lowered in finally even if rebuilding throws.
            _wczytywanie = true;
            try { OdswiezListy(); } finally { _wczytywanie = false; }
            // Runs after the lists are rebuilt and saves the configuration with the updated names.
            SynchronizujNazwy();
            wynik.Foreground = System.Windows.Media.Brushes.SeaGreen;
            wynik.Text = $"Połączono. Pobrano: operatorów {_slowniki.Operatorzy.Count}, statusów {_slowniki.Statusy.Count}, " +
                         $"cech towarów {_slowniki.CechyTowarow.Count}, cech zamówień {_slowniki.CechyZamowien.Count}, " +
                         $"kont integracji {_slowniki.KontaIntegracji.Count}, sposobów wysyłki {_slowniki.MetodyWysylki.Count}.";
            return true;
        }
        catch (Exception ex)
        {
            // Any failure here, including from rebuilding lists or saving, is logged in full,
            // shown in the given text block, and reported as false.
            Dziennik.Blad($"Pobieranie danych z bazy: {ex}");
            wynik.Foreground = System.Windows.Media.Brushes.Firebrick;
            wynik.Text = "Błąd połączenia z bazą: " + ex.Message;
            return false;
        }
    }

    private void PokazBazy(IEnumerable<string> bazy, string wybrana)
    {
        // The previous flag value is saved and restored, not reset to false, because callers such
        // as WczytajKonfiguracje already hold it raised.
        var byloWczytywanie = _wczytywanie;
        _wczytywanie = true;   // inaczej ustawienie SelectedItem wywołałoby ponowne pobieranie danych
        try
        {
            var lista = bazy.ToList();
            CmbBaza.ItemsSource = lista;
            // Case-insensitive match on the wanted name; a name not in the list leaves nothing
            // selected.
            CmbBaza.SelectedItem = lista.FirstOrDefault(b => string.Equals(b, wybrana, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _wczytywanie = byloWczytywanie;
        }
    }

    /// <summary>
    /// Checks only the fields needed to reach the server, not the database. Returns null when both
    /// are present, otherwise the messages joined with spaces; for example, an empty server and
    /// login give both messages on one line.
    /// </summary>
    private static string? BledyParametrowSerwera(PolaczenieMssql p)
    {
        var bledy = new List<string>();
        if (string.IsNullOrWhiteSpace(p.Serwer))
            bledy.Add("Podaj serwer SQL.");
        if (string.IsNullOrWhiteSpace(p.Login))
            bledy.Add("Podaj login SQL (zalecane: sa).");
        return bledy.Count == 0 ? null : string.Join(" ", bledy);
    }

    private async void BtnTestuj_Click(object sender, RoutedEventArgs e)
    {
        // Built from the form but not saved; testing changes no settings.
        var p = ZbudujPolaczenieZFormularza();
        var bledy = BledyParametrowSerwera(p);
        if (bledy != null)
        {
            TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikPolaczenia.Text = bledy;
            return;
        }
        BtnTestuj.IsEnabled = false;
        TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.Gray;
        TxtWynikPolaczenia.Text = "Łączenie z serwerem SQL…";
        try
        {
            await Task.Run(() =>
            {
                var b = p.ZbudujParametry();
                // Connects to master, so the test depends only on server and login, not on the
                // chosen database; the connection is opened and disposed at once.
                b.InitialCatalog = "master";
                using var con = new SqlConnection(b.ConnectionString);
                con.Open();
            });
            TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.SeaGreen;
            TxtWynikPolaczenia.Text = "Połączono z serwerem SQL. Kliknij „Pobierz listę baz”.";
        }
        catch (Exception ex)
        {
            Dziennik.Blad($"Test polaczenia z serwerem: {ex}");
            TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikPolaczenia.Text = "Błąd połączenia z serwerem: " + ex.Message;
        }
        finally
        {
            BtnTestuj.IsEnabled = true;
        }
    }

    private async void BtnPobierzBazy_Click(object sender, RoutedEventArgs e)
    {
        var p = ZbudujPolaczenieZFormularza();
        var bledy = BledyParametrowSerwera(p);
        if (bledy != null)
        {
            TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikPolaczenia.Text = bledy;
            return;
        }
        BtnPobierzBazy.IsEnabled = false;
        TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.Gray;
        TxtWynikPolaczenia.Text = "Pobieranie listy baz z serwera…";
        try
        {
            var bazy = await Task.Run(() => SlownikiBazy.PobierzListeBaz(p));
            // Selects the database named in the form if it is in the fetched list, without firing
            // CmbBaza_SelectionChanged's loading, since PokazBazy raises _wczytywanie.
            PokazBazy(bazy, p.Baza);
            TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.SeaGreen;
            TxtWynikPolaczenia.Text = bazy.Count == 0
                ? "Na serwerze nie znaleziono żadnej dostępnej bazy."
                : $"Znaleziono baz: {bazy.Count}. Wybierz bazę z listy poniżej.";
            // When that database is still there, its dictionaries are loaded at once; the form is
            // read again so the connection carries the selected name.
            if (CmbBaza.SelectedItem != null)
            {
                await WybranoBazeAsync(ZbudujPolaczenieZFormularza());
            }
        }
        catch (Exception ex)
        {
            Dziennik.Blad($"Pobieranie listy baz: {ex}");
            TxtWynikPolaczenia.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikPolaczenia.Text = "Błąd pobierania listy baz: " + ex.Message;
        }
        finally
        {
            BtnPobierzBazy.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ignores changes made from code and the empty selection that rebinding can produce.
    /// </summary>
    private async void CmbBaza_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_wczytywanie || CmbBaza.SelectedItem is null)
        {
            return;
        }
        await WybranoBazeAsync(ZbudujPolaczenieZFormularza());
    }

    /// <summary>
    /// Po wyborze bazy pobiera z niej słowniki i zapisuje połączenie. Gdy w nowej bazie
    /// nie wybrano operatora, dane poprzedniego operatora są czyszczone.
    /// </summary>
    private async Task WybranoBazeAsync(PolaczenieMssql polaczenie)
    {
        // Loads dictionaries with the connection built before loading; only on success is anything
        // saved.
        if (await PobierzZBazyAsync(polaczenie, TxtWynikPolaczenia))
        {
            // The form is read again after loading, because OdswiezOperatorow has rebound
            // CmbOperator to the operators of the new database.
            var zapis = ZbudujPolaczenieZFormularza();
            if (CmbOperator.SelectedItem is null)
            {
                zapis.OperatorNexo = zapis.OperatorNexoId = zapis.OperatorNexoNazwa = "";
                zapis.HasloOperatoraNexoZaszyfrowane = "";
            }
            ZapiszPolaczenie(zapis);
            if (CmbOperator.SelectedItem is null)
            {
                TxtWynikPolaczenia.Text += " Wybierz operatora z listy i wpisz jego hasło.";
            }
        }
        // Repaints whether or not loading succeeded, so the configuration warnings follow the new
        // state.
        OdswiezStan();
    }

    private async void BtnOdswiezSlowniki_Click(object sender, RoutedEventArgs e)
    {
        var przycisk = (Button)sender;
        // The result goes to the text block of whichever page is visible, defaulting to the
        // settings page.
        var wynik = PageKonta.Visibility == Visibility.Visible ? TxtWynikKont
                  : PageMapowanie.Visibility == Visibility.Visible ? TxtWynikMapowania
                  : PageWysylka.Visibility == Visibility.Visible ? TxtWynikWysylki
                  : TxtWynikUstawien;
        przycisk.IsEnabled = false;
        try
        {
            // Ticks are remembered by id before reloading, because OdswiezListy rebuilds _konta
            // from _konfig and would drop unsaved ticks. Example: account 5 ticked but not saved
            // stays ticked if the reload still returns id 5.
            var przed = _konta.ToDictionary(k => k.Id, k => k.Zaznaczone);
            if (await PobierzZBazyAsync(ZbudujPolaczenieZFormularza(), wynik))
            {
                // Restored only on success; rows with new ids keep the state taken from the
                // configuration.
                foreach (var k in _konta) if (przed.TryGetValue(k.Id, out var z)) k.Zaznaczone = z;
            }
            // The list is refreshed so the restored ticks are drawn.
            LstKonta.Items.Refresh();
        }
        finally
        {
            przycisk.IsEnabled = true;
            OdswiezStan();
        }
    }

    // === Konta integracji ===

    private void BtnZapiszKonta_Click(object sender, RoutedEventArgs e)
    {
        // Stores the ticked ids. An empty list is reported to the user as all accounts, so
        // unticking everything does not mean no accounts.
        _konfig.KontaIntegracjiId = _konta.Where(k => k.Zaznaczone).Select(k => k.Id).ToList();
        ZapiszKonfiguracje();
        TxtWynikKont.Text = _konfig.KontaIntegracjiId.Count == 0
            ? "  Zapisano: wszystkie konta."
            : $"  Zapisano: {_konfig.KontaIntegracjiId.Count} kont.";
    }

    // === Mapowanie cech ===

    private void TxtSzukajCech_TextChanged(object sender, TextChangedEventArgs e) => FiltrujCechy();

    private void BtnDodajMapowanie_Click(object sender, RoutedEventArgs e)
    {
        if (LstCechy.SelectedItem is not Pozycja cecha || CmbStatusMapowania.SelectedItem is not Pozycja status)
        {
            TxtWynikMapowania.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikMapowania.Text = "  Wybierz cechę z listy i status docelowy.";
            return;
        }
        // A target equal to the configured source status is refused; when the status id is 0 the
        // check is skipped.
        if (status.Id == _konfig.StatusZrodlowyId && status.Id != 0)
        {
            TxtWynikMapowania.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikMapowania.Text = "  Status „" + status.Nazwa + "” jest statusem źródłowym — zamówienia krążyłyby w pętli. Wybierz inny status.";
            return;
        }
        // One row per feature: an existing row for the same feature is removed and a new row is
        // added at the end, so adding again replaces its target status.
        var istniejace = _mapowanie.FirstOrDefault(m => m.CechaId == cecha.Id);
        if (istniejace != null)
        {
            _mapowanie.Remove(istniejace);
        }
        _mapowanie.Add(new MapowanieCechy
        {
            CechaId = cecha.Id,
            CechaNazwa = cecha.Nazwa,
            StatusId = status.Id,
            StatusNazwa = status.Nazwa,
        });
        TxtWynikMapowania.Foreground = System.Windows.Media.Brushes.Gray;
        TxtWynikMapowania.Text = "  Zmieniono (kliknij „Zapisz mapowanie”).";
    }

    private void BtnUsunMapowanie_Click(object sender, RoutedEventArgs e)
    {
        if (LstMapowanie.SelectedItem is MapowanieCechy m)
        {
            _mapowanie.Remove(m);
        }
    }

    private void BtnZapiszMapowanie_Click(object sender, RoutedEventArgs e)
    {
        var nowa = PlikJson.Kopia(_konfig);
        // Sorted by feature name with Polish culture rules, ignoring case, before validation and
        // saving.
        nowa.Mapowanie = _mapowanie
            .OrderBy(m => m.CechaNazwa, StringComparer.Create(CultureInfo.GetCultureInfo("pl-PL"), true))
            .ToList();
        // Uses the same rules as the state page; only entries marked as errors block saving here.
        var uwagi = WalidacjaKonfiguracji.Sprawdz(nowa, true);
        if (WalidacjaKonfiguracji.MaBledy(uwagi))
        {
            TxtWynikMapowania.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikMapowania.Text = "  Nie zapisano. " + string.Join(" ", uwagi.Where(u => u.Blad).Select(u => u.Tekst + "."));
            return;
        }
        // _konfig is replaced only after validation passes, so a refused save leaves the settings
        // in effect unchanged.
        _konfig = nowa;
        ZapiszKonfiguracje();
        TxtWynikMapowania.Foreground = System.Windows.Media.Brushes.SeaGreen;
        TxtWynikMapowania.Text = $"  Zapisano {_konfig.Mapowanie.Count} mapowań.";
        OdswiezStan();
    }

    // === Mapowanie sposobów wysyłki ===

    /// <summary>Pokazuje metody dostawy, które nie są jeszcze przypisane do żadnego statusu.</summary>
    private void FiltrujMetody()
    {
        if (LstMetody == null)
        {
            return;
        }
        // Ids used by any delivery row, compared ordinally; they are left out of the picker below.
        var uzyte = _mapowanieWysylki.SelectMany(w => w.MetodyId).ToHashSet(StringComparer.Ordinal);
        var fraza = TxtSzukajMetod.Text.Trim();
        var dostepne = _slowniki.MetodyWysylki.Where(m => !uzyte.Contains(m.Id)).ToList();
        LstMetody.ItemsSource = dostepne
            .Where(m => fraza.Length == 0 || m.Nazwa.Contains(fraza, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        // The count covers unassigned methods before the search filter. Example: 10 methods, 3
        // assigned, search matching 2 shows 2 in the list but a count of 7.
        TxtLiczbaMetod.Text = $"Dostępne metody dostawy: {dostepne.Count}" +
                              (_slowniki.MetodyWysylki.Count == 0 ? " (pobierz listę przyciskiem „Odśwież z bazy”)" : "");
    }

    private void TxtSzukajMetod_TextChanged(object sender, TextChangedEventArgs e) => FiltrujMetody();

    private void BtnDodajWysylke_Click(object sender, RoutedEventArgs e)
    {
        var metody = LstMetody.SelectedItems.OfType<MetodaWysylki>().ToList();
        if (metody.Count == 0 || CmbStatusWysylki.SelectedItem is not Pozycja status)
        {
            TxtWynikWysylki.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikWysylki.Text = "  Zaznacz co najmniej jedną metodę dostawy i wybierz status docelowy.";
            return;
        }
        if (status.Id == _konfig.StatusZrodlowyId && status.Id != 0)
        {
            TxtWynikWysylki.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikWysylki.Text = "  Status „" + status.Nazwa + "” jest statusem źródłowym — zamówienia krążyłyby w pętli. Wybierz inny status.";
            return;
        }
        // One row per target status: adding to a status that already has a row merges the old
        // methods with the new ones into a fresh row at the end. Example: status 4 with [x],
        // adding [y, z], gives a row for 4 with [x, y, z].
        var istniejace = _mapowanieWysylki.FirstOrDefault(w => w.StatusId == status.Id);
        var nowe = new MapowanieWysylki { StatusId = status.Id, StatusNazwa = status.Nazwa };
        if (istniejace != null)
        {
            // Ids and names are appended in the same order, keeping them aligned by index as
            // SynchronizujNazwy expects.
            nowe.MetodyId.AddRange(istniejace.MetodyId);
            nowe.MetodyNazwy.AddRange(istniejace.MetodyNazwy);
            _mapowanieWysylki.Remove(istniejace);
        }
        nowe.MetodyId.AddRange(metody.Select(m => m.Id));
        nowe.MetodyNazwy.AddRange(metody.Select(m => m.Nazwa));
        _mapowanieWysylki.Add(nowe);
        // The picker is refreshed so the newly assigned methods disappear from it.
        FiltrujMetody();
        TxtWynikWysylki.Foreground = System.Windows.Media.Brushes.Gray;
        TxtWynikWysylki.Text = "  Zmieniono (kliknij „Zapisz mapowanie”).";
    }

    private void BtnUsunWysylke_Click(object sender, RoutedEventArgs e)
    {
        if (LstMapowanieWysylki.SelectedItem is MapowanieWysylki w)
        {
            _mapowanieWysylki.Remove(w);
            FiltrujMetody();
        }
    }

    private void BtnZapiszWysylke_Click(object sender, RoutedEventArgs e)
    {
        var nowa = PlikJson.Kopia(_konfig);
        nowa.MapowanieWysylki = _mapowanieWysylki
            .OrderBy(w => w.StatusNazwa, StringComparer.Create(CultureInfo.GetCultureInfo("pl-PL"), true))
            .ToList();
        var uwagi = WalidacjaKonfiguracji.Sprawdz(nowa, true);
        if (WalidacjaKonfiguracji.MaBledy(uwagi))
        {
            TxtWynikWysylki.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikWysylki.Text = "  Nie zapisano. " + string.Join(" ", uwagi.Where(u => u.Blad).Select(u => u.Tekst + "."));
            return;
        }
        _konfig = nowa;
        ZapiszKonfiguracje();
        TxtWynikWysylki.Foreground = System.Windows.Media.Brushes.SeaGreen;
        TxtWynikWysylki.Text =
            $"  Zapisano {_konfig.MapowanieWysylki.Count} wierszy ({_konfig.MapowanieWysylki.Sum(w => w.MetodyId.Count)} metod).";
        OdswiezStan();
    }

    // === Ustawienia ===

    private void BtnZapiszUstawienia_Click(object sender, RoutedEventArgs e)
    {
        // Accepts whole minutes from 1 to 1440 (one day); text such as "5.5" or "0" is rejected
        // before anything changes.
        if (!int.TryParse(TxtInterwal.Text.Trim(), out var interwal) || interwal < 1 || interwal > 1440)
        {
            TxtWynikUstawien.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikUstawien.Text = "Interwał musi być liczbą minut od 1 do 1440.";
            return;
        }
        var nowa = PlikJson.Kopia(_konfig);
        nowa.InterwalMinut = interwal;
        // A tag that does not parse falls back to the enum's default value.
        nowa.Tryb = Enum.TryParse<TrybPrzydzialu>(TagWybranego(CmbTryb, "Cechy"), out var tryb) ? tryb : default;
        nowa.Kolejnosc = Enum.TryParse<KolejnoscWarunkow>(TagWybranego(CmbKolejnosc, "WysylkaPotemCechy"), out var kolejnosc)
            ? kolejnosc : default;
        // Each picker without a selection stores id 0 and an empty name.
        nowa.StatusZrodlowyId = (CmbZrodlowy.SelectedItem as Pozycja)?.Id ?? 0;
        nowa.StatusZrodlowyNazwa = (CmbZrodlowy.SelectedItem as Pozycja)?.Nazwa ?? "";
        nowa.StatusBrakPowiazaniaId = (CmbBrakPow.SelectedItem as Pozycja)?.Id ?? 0;
        nowa.StatusBrakPowiazaniaNazwa = (CmbBrakPow.SelectedItem as Pozycja)?.Nazwa ?? "";
        nowa.StatusBezCechId = (CmbBezCech.SelectedItem as Pozycja)?.Id ?? 0;
        nowa.StatusBezCechNazwa = (CmbBezCech.SelectedItem as Pozycja)?.Nazwa ?? "";
        nowa.StatusWielosztukiId = (CmbWielosztuki.SelectedItem as Pozycja)?.Id ?? 0;
        nowa.StatusWielosztukiNazwa = (CmbWielosztuki.SelectedItem as Pozycja)?.Nazwa ?? "";
        nowa.CechaZnacznikId = (CmbZnacznik.SelectedItem as Pozycja)?.Id ?? 0;
        nowa.CechaZnacznikNazwa = (CmbZnacznik.SelectedItem as Pozycja)?.Nazwa ?? "";

        var uwagi = WalidacjaKonfiguracji.Sprawdz(nowa, true);
        if (WalidacjaKonfiguracji.MaBledy(uwagi))
        {
            TxtWynikUstawien.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikUstawien.Text = "Nie zapisano. " + string.Join(" ", uwagi.Where(u => u.Blad).Select(u => u.Tekst + "."));
            return;
        }
        _konfig = nowa;
        ZapiszKonfiguracje();
        // Entries that are not errors do not block saving; they are listed to the user as still
        // missing.
        var braki = uwagi.Where(u => !u.Blad).Select(u => u.Tekst).ToList();
        TxtWynikUstawien.Foreground = braki.Count == 0
            ? System.Windows.Media.Brushes.SeaGreen
            : System.Windows.Media.Brushes.DarkGoldenrod;
        TxtWynikUstawien.Text = braki.Count == 0
            ? "Zapisano."
            : "Zapisano. Do uruchomienia brakuje jeszcze: " + string.Join(", ", braki) + ".";
        OdswiezStan();
    }

    private void ChkAutostart_Click(object sender, RoutedEventArgs e)
    {
        var wlacz = ChkAutostart.IsChecked == true;
        // Without administrator rights the user is warned first; Cancel puts the checkbox back to
        // its state before the click.
        if (!Autostart.JestAdministratorem() && MessageBox.Show(this,
                "Zmiana autostartu wymaga uprawnień administratora.\n\nPo kliknięciu OK system wyświetli okno z prośbą o zgodę. Możesz też zamknąć program i uruchomić go „jako administrator”.",
                "Autostart", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            ChkAutostart.IsChecked = !wlacz;
            return;
        }
        var (ok, komunikat) = Autostart.Ustaw(wlacz);
        // Set from the actual state after the change, not from the request, so a failed change
        // shows what is really configured.
        ChkAutostart.IsChecked = Autostart.Wlaczony();
        TxtAutostart.Foreground = ok ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.Firebrick;
        TxtAutostart.Text = ok ? (wlacz ? "Autostart włączony." : "Autostart wyłączony.") : komunikat;
    }

    private void BtnOtworzKonfiguracje_Click(object sender, RoutedEventArgs e)
    {
        // Created first so Explorer opens an existing folder even if nothing has been saved yet.
        Directory.CreateDirectory(Sciezki.KatalogKonfiguracji);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Sciezki.KatalogKonfiguracji}\"") { UseShellExecute = true });
    }

    private void BtnResetujKonfiguracje_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "Konfiguracja (połączenie z bazą, mapowanie, wybór kont, ustawienia) zostanie usunięta, a program wróci do stanu początkowego.\n\nPrzed usunięciem powstanie kopia zapasowa w osobnym folderze obok konfiguracji. Automat zostanie zatrzymany.\n\nKontynuować?",
            "Reset konfiguracji", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The worker is stopped before files are deleted, so no run starts while the
            // configuration is being removed.
            _praca.Stop();
            var katalog = Sciezki.KatalogKonfiguracji;
            // The backup folder name carries a timestamp to the second and sits in the data
            // folder, beside the configuration folder.
            var kopia = Path.Combine(Sciezki.KatalogDanych, $"konfiguracja_kopia_{DateTime.Now:yyyy-MM-dd_HHmmss}");
            if (Directory.Exists(katalog))
            {
                // All files are copied before any is deleted, so a copy failure ends the reset
                // with the files still in place; subfolders are neither copied nor deleted.
                Directory.CreateDirectory(kopia);
                foreach (var plik in Directory.GetFiles(katalog))
                {
                    File.Copy(plik, Path.Combine(kopia, Path.GetFileName(plik)));
                }
                foreach (var plik in Directory.GetFiles(katalog))
                {
                    File.Delete(plik);
                }
            }
            Dziennik.Info("Konfiguracja zresetowana; kopia zapasowa: " + kopia);
            SelloStatusy.Logi.DziennikKonfiguracji.Zdarzenie("RESET konfiguracji (usunieto pliki z " + katalog + "); kopia zapasowa: " + kopia);
            // Reloads the form from the emptied folder and repaints the state page.
            WczytajKonfiguracje();
            OdswiezStan();
            TxtWynikResetu.Foreground = System.Windows.Media.Brushes.SeaGreen;
            TxtWynikResetu.Text = "Konfiguracja zresetowana. Kopia zapasowa: " + kopia;
        }
        catch (Exception ex)
        {
            Dziennik.Blad($"Reset konfiguracji: {ex}");
            TxtWynikResetu.Foreground = System.Windows.Media.Brushes.Firebrick;
            TxtWynikResetu.Text = "Nie udało się zresetować konfiguracji: " + ex.Message;
        }
    }

    // === Logi ===

    /// <summary>Pokazuje ostatnie 400 wierszy dzisiejszego dziennika.</summary>
    private void OdswiezLogi()
    {
        try
        {
            // Only today's file is read, named by the local date.
            var plik = Path.Combine(Sciezki.KatalogLogow, $"{DateTime.Now:yyyy-MM-dd}.log");
            if (!File.Exists(plik))
            {
                TxtLogi.Text = "(brak wpisów z dzisiaj)";
                return;
            }
            // Opened with FileShare.ReadWrite so the file can be read while another writer still
            // has it open.
            using var strumien = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var czytnik = new StreamReader(strumien);
            var linie = czytnik.ReadToEnd().Split('\n');
            // Keeps the last 400 pieces split on '\n'. Example: 1,000 pieces skip 600. A trailing
            // newline gives an empty last piece, which counts toward the 400.
            var tekst = string.Join('\n', linie.Skip(Math.Max(0, linie.Length - 400)));
            // The text is replaced and scrolled only when it changed, so the two-second refresh
            // does not move the view on an unchanged log.
            if (tekst != TxtLogi.Text)
            {
                TxtLogi.Text = tekst;
                TxtLogi.ScrollToEnd();
            }
        }
        catch (IOException)
        {
            // plik dziennika chwilowo niedostępny – spróbujemy przy następnym odświeżeniu
        }
    }

    private void BtnOtworzLogi_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(Sciezki.KatalogLogow);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Sciezki.KatalogLogow}\"") { UseShellExecute = true });
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link's address with the shell's default handler; Handled stops further
        // processing of the navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>Wybiera w polu pozycję o danym Id; gdy brak – pole zostaje bez wyboru.</summary>
    internal static void Kombo(System.Windows.Controls.ComboBox c, IList<Pozycja> zrodlo, int id)
    {
        // ItemsSource is set before SelectedItem, so the selected object comes from the bound
        // list; a missing id leaves the selection null.
        c.ItemsSource = zrodlo;
        c.SelectedItem = zrodlo.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Nazwa pozycji o danym Id z listy, a gdy jej nie ma – zachowana stara.</summary>
    internal static string NazwaPozycji(IEnumerable<Pozycja> l, int id, string stara)
        => l.FirstOrDefault(p => p.Id == id)?.Nazwa ?? stara;
}
