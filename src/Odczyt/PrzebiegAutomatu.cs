using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;
using SelloStatusy.Sfera;

namespace SelloStatusy.Odczyt;

/// <summary>
/// JEDYNE miejsce zapisu do bazy w calej aplikacji:
/// odczyt zamowien zrodlowych + rozrzucanie wedlug reguly.
///
/// <para><b>Bramka zapisu:</b> przycisk GLOWNY "Włącz / wyłącz zapis zamówień" -
/// <see cref="KonfiguracjaAutomatu.ZapisWlaczony"/>.</para>
/// </summary>
public static class PrzebiegAutomatu
{
    /// <summary>
    /// The Global\ prefix makes the named mutex visible across Windows sessions, not only in this
    /// one.
    /// </summary>
    private const string NazwaBlokady = @"Global\PBS_SelloStatusy_Przebieg";

    /// <summary>Wynik rozrzucania oznaczajacy konfiguracje niezgodna z baza.</summary>
    private const int WynikBleduKonfiguracji = 2;

    /// <summary>
    /// <para><b>wymusSuchy = true</b> - przebieg bez zapisu do bazy, niezaleznie od konfiguracji.</para>
    ///
    /// <para>Zwraca <see cref="WynikPrzebiegu"/> do pokazania na ekranie.</para>
    /// </summary>
    public static WynikPrzebiegu Wykonaj(bool wymusSuchy = false)
    {
        var wynik = new WynikPrzebiegu();
        // Odswiezenie demo przy kazdym przebiegu na podstawie aktualnej konfiguracji polaczenia.
        try
        {
            // Only IO, access and JSON errors are absorbed here. A failed demo refresh does not
            // stop the run.
            if (File.Exists(Sciezki.PlikPolaczenia))
            {
                var ostatnie = PlikJson.Wczytaj<PolaczenieMssql>(Sciezki.PlikPolaczenia);
                if (ostatnie is not null && ostatnie.JestUzupelnione)
                    Demo.Odswiez(ostatnie, tlo: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Dziennik.Blad("Odczyt konfiguracji polaczenia: " + ex.Message);
        }
        // The licence is checked before the lock is taken, so a blocked run never holds the mutex.
        var wynikLicencji = KontrolaLicencji.Sprawdz(false);
        if (!KontrolaLicencji.MoznaPracowac(wynikLicencji))
        {
            wynik.Stan = wynikLicencji.Stan == StanLicencji.BladTechniczny
                ? "Brak polaczenia z serwerem licencji"
                : "Licencja";
            wynik.Komunikat = KontrolaLicencji.KomunikatBlokady(wynikLicencji);
            Dziennik.Ostrzezenie("Przebieg pominiety - " + wynik.Komunikat);
            return wynik;
        }

        Mutex? blokada = null;
        var naWlasnosci = false;
        try
        {
            // Blokada miedzy procesami: dwa niezalezne procesy nie moga rownolegle
            // rozrzucac tych samych zamowien.
            try
            {
                blokada = BlokadaGlobalna.Utworz(NazwaBlokady, false, out _);
                // WaitOne(0) does not wait. If another process holds the lock, this run is
                // skipped, not queued.
                naWlasnosci = blokada.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // WaitOne reports an abandoned mutex by throwing, yet ownership still passes to
                // this thread, so the finally block must release it.
                naWlasnosci = true; // poprzedni wlasciciel porzucil blokade - przejmujemy ja
            }
            if (!naWlasnosci)
            {
                wynik.Stan = "Pominiety";
                wynik.Komunikat = "Inny przebieg (w innej sesji) jest w toku.";
                Dziennik.Info(wynik.Komunikat + " Pomijam.");
                return wynik;
            }
            // The file is checked again here because the earlier check only guarded the demo
            // refresh.
            if (!File.Exists(Sciezki.PlikPolaczenia))
            {
                // Brak pliku polaczenia - komunikat na ekranie zamiast cichego pominiecia.
                wynik.Stan = "Konfiguracja niepelna";
                wynik.Komunikat = "Brak polaczenia z baza - uzupelnij je w zakladce Polaczenie.";
                Dziennik.Ostrzezenie(wynik.Komunikat);
                return wynik;
            }

            var polaczenie = PlikJson.Wczytaj<PolaczenieMssql>(Sciezki.PlikPolaczenia);
            var konfig = KonfiguracjaAutomatu.Wczytaj();
            // A connection marked complete still needs OperatorNexo before the Sfera session can
            // start.
            if (!polaczenie.JestUzupelnione || string.IsNullOrWhiteSpace(polaczenie.OperatorNexo))
            {
                wynik.Stan = "Konfiguracja niepelna";
                wynik.Komunikat = "Polaczenie z baza nie jest uzupelnione.";
                Dziennik.Ostrzezenie(wynik.Komunikat);
                return wynik;
            }
            // Tryb "tylko ocena" nie zapisuje do bazy
            var zastosuj = !wymusSuchy && konfig.ZapisWlaczony;
            // Niepelna lub sprzeczna konfiguracja wstrzymuje przebieg.
            var uwagi = WalidacjaKonfiguracji.Sprawdz(konfig, zastosuj);
            // Validation receives zastosuj, so a dry run and a writing run may produce different
            // remarks.
            if (uwagi.Count > 0)
            {
                // Any error-level remark makes the run "sprzeczna". Warnings alone make it
                // "niepelna".
                wynik.Stan = WalidacjaKonfiguracji.MaBledy(uwagi) ? "Konfiguracja sprzeczna" : "Konfiguracja niepelna";
                wynik.Komunikat = WalidacjaKonfiguracji.Opis(uwagi);
                Dziennik.Ostrzezenie("Przebieg pominiety - " + wynik.Stan.ToLowerInvariant() + ": "
                    + string.Join("; ", uwagi.Select(u => u.Opis)));
                return wynik;
            }

            // The shared connection is set only after every check has passed.
            Program.Polaczenie = polaczenie;
            Wykonaj(polaczenie, konfig, zastosuj, wynik);
        }
        catch (SelloStatusy.Sfera.BrakLicencjiException ex)
        {
            wynik.Stan = "Brak licencji";
            wynik.Komunikat = "Brak wolnego stanowiska licencji Subiekta/Sello nx - zwolnij stanowisko. Kolejna proba w nastepnym cyklu.";
            Dziennik.Blad("PROBLEM Z LICENCJA: nie mozna polaczyc sie z Sello nx/Subiektem - "
                + "prawdopodobnie wszystkie stanowiska licencji sa zajete. Przebieg pominiety. "
                + "Szczegoly: " + ex.Message);
        }
        catch (Exception ex)
        {
            wynik.Stan = "Blad";
            wynik.Komunikat = ex.Message;
            Dziennik.Blad($"Przebieg przerwany: {ex}");
        }
        finally
        {
            // The mutex is released only when this thread owns it, while Dispose always runs. The
            // ApplicationException that ReleaseMutex throws for a non-owner is ignored.
            if (naWlasnosci)
            {
                try { blokada?.ReleaseMutex(); } catch (ApplicationException) { }
            }
            blokada?.Dispose();
        }
        wynik.Kiedy = DateTime.Now;
        return wynik;
    }

    /// <summary>
    /// Osobna metoda (bez inliningu), zeby biblioteki Sfery ladowaly sie dopiero przy jej wywolaniu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Wykonaj(PolaczenieMssql polaczenie, KonfiguracjaAutomatu konfig,
        bool zastosuj, WynikPrzebiegu wynik)
    {
        // Odczyt i zapis w jednej sesji Sfery.
        using var sfera = SesjaSfery.Uruchom(polaczenie);
        // A new empty set is passed on every run. Result 2 means a configuration mismatch and
        // takes precedence over the error count.
        if (Rozrzucanie.Wykonaj(sfera, konfig, zastosuj, new HashSet<int>(), wynik) == WynikBleduKonfiguracji)
        {
            // Konfiguracja niezgodna z baza - przebieg konczy sie komunikatem.
            wynik.Stan = "Konfiguracja niepelna";
            wynik.Komunikat = "Konfiguracja automatu nie zgadza sie z baza - szczegoly w logu.";
        }
        else if (wynik.Bledow > 0)
        {
            wynik.Stan = "Blad";
            wynik.Komunikat = $"Nie zapisano {wynik.Bledow} zamowien - szczegoly w logu.";
        }
        else if (!zastosuj) wynik.Komunikat = "Tryb bez zapisu (na sucho).";
    }
}
