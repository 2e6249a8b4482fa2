using System.Threading;
using System.Threading.Tasks;
using InsERT.Moria.API;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;

namespace SelloStatusy.Odczyt;

/// <summary>
/// Automat w tle aplikacji: pierwszy przebieg od razu po Start, potem co N minut
/// (N = interwal z Ustawienia; odczytywany co cykl - zmiana wchodzi bez restartu).
/// </summary>
public sealed class PracaWTle
{
    private CancellationTokenSource? _cts;
    private Task? _petla;

    /// <summary>Zmiana stanu automatu (wywolywane z dowolnego watku).</summary>
    public event System.Action? Zmiana;

    /// <summary>Jeden przebieg naraz miedzy sposobami startu (cykliczny, "Uruchom teraz"):
    /// bez tego dwa przebiegi w tym procesie moglyby rownolegle pisac zamowienia.</summary>
    private readonly SemaphoreSlim _przebieg = new(1, 1);

    /// <summary>
    /// This is true only while the current token source is not cancelled. Stop and a loop failure
    /// both turn it false.
    /// </summary>
    public bool Dziala => _cts is { IsCancellationRequested: false };
    public bool WToku { get; private set; }
    public WynikPrzebiegu? Ostatni { get; private set; }

    public void Start()
    {
        if (Dziala) return;

        var cts = new CancellationTokenSource();
        var token = cts.Token;
        // When Start follows Stop while a run is in progress, the new loop first awaits the old
        // one. Any exception from the old loop is ignored.
        var poprzednia = _petla; // STOP w trakcie przebiegu: nie uruchamiaj dwu petli naraz
        _cts = cts;
        Dziennik.Info("Automat w tle: START");

        _petla = Task.Run(async () =>
        {
            if (poprzednia != null)
            {
                try { await poprzednia; } catch { /* poprzednia petla tylko posprzatala */ }
            }
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The first run starts immediately. UruchomTeraz catches its own errors, so a
                    // failed run does not end the loop.
                    await UruchomTeraz();
                    // This check after the run keeps a Stop issued during the run from scheduling
                    // another cycle.
                    if (token.IsCancellationRequested) break;

                    NastepnyPrzebieg = System.DateTime.Now.AddMinutes(Interwal());
                    Zmiana?.Invoke();
                    try { await Task.Delay(System.TimeSpan.FromMinutes(Interwal()), token); }
                    catch (TaskCanceledException) { break; }
                }
            }
            catch (System.Exception e)
            {
                // Ostatnia bariera: bez niej nieoczekiwany blad w petli zatrzymalby automat po cichu,
                // a ekran pokazywalby go jako dzialajacy.
                Dziennik.Blad($"Petla automatu w tle przerwana nieoczekiwanym bledem: {e}");
                Ostatni = new WynikPrzebiegu { Stan = "Blad", Komunikat = "Automat zatrzymany przez nieoczekiwany błąd: " + e.Message };
                cts.Cancel(); // ekran ma pokazac "Start", nie udawac ze cos dziala
            }
            // Only the loop that still owns the current token source clears NastepnyPrzebieg. A
            // loop started later keeps its own schedule.
            if (ReferenceEquals(_cts, cts)) // nie posprzataj nowszej petli
            {
                NastepnyPrzebieg = null;
                Zmiana?.Invoke();
            }
        });
        Zmiana?.Invoke();
    }

    public void Stop()
    {
        if (!Dziala) return;
        _cts!.Cancel();
        Dziennik.Info("Automat w tle: STOP");
        NastepnyPrzebieg = null;
        Zmiana?.Invoke();
    }

    /// <summary>
    /// The value is clamped to 1..1440 minutes, so 0 becomes 1 and 3000 becomes 1440. An unreadable
    /// configuration gives 5.
    /// </summary>
    private static int Interwal()
    {
        try { return System.Math.Clamp(KonfiguracjaAutomatu.Wczytaj().InterwalMinut, 1, 1440); }
        catch (System.Exception e)
        {
            Dziennik.Ostrzezenie("Nie mozna odczytac interwalu z konfiguracji (" + e.Message + ") - przyjmuje 5 minut.");
            return 5;
        }
    }

    public System.DateTime? NastepnyPrzebieg { get; private set; }

    /// <summary>Przebieg natychmiast (przycisk "Uruchom teraz"); tez dla automatu wylaczonego.
    /// Sfera API jest synchroniczne - sam przebieg idzie na watku z puli.</summary>
    public async Task UruchomTeraz(bool tylkoOcena = false)
    {
        // Callers queue instead of being skipped. "Uruchom teraz" during a cyclic run starts as
        // soon as that run ends.
        await _przebieg.WaitAsync(); // inny sposob startu juz pracuje - poczekaj za nim
        try
        {
            WToku = true;
            Zmiana?.Invoke();
            Ostatni = await Task.Run(() => PrzebiegAutomatu.Wykonaj(tylkoOcena));
        }
        catch (System.Exception e)
        {
            // Try w petli nie chroni przycisku "Uruchom teraz" - nieoczekiwany blad przebiegu
            // trafia tutaj, a nie do watku UI.
            Dziennik.Blad($"Przebieg przerwany nieoczekiwanym bledem (automat pracuje dalej): {e}");
            Ostatni = new WynikPrzebiegu { Stan = "Blad", Komunikat = "Nieoczekiwany błąd przebiegu: " + e.Message + " (szczegóły w dzienniku)" };
        }
        finally
        {
            // The finally block always releases the semaphore, even after an error, so the next
            // start is never blocked. Zmiana fires after WToku is already false.
            WToku = false;
            _przebieg.Release();
            Zmiana?.Invoke();
        }
    }
}
