using System;
using System.Collections.Generic;
using System.Linq;

namespace SelloStatusy.Konfiguracja;

/// <summary>
/// Walidacja konfiguracji automatu — zwraca listę uwag: błędy, które blokują zapis konfiguracji,
/// oraz braki, które sygnalizują, czego brakuje do uruchomienia.
/// </summary>
public static class WalidacjaKonfiguracji
{
    /// <summary>
    /// Lista uwag — pusta lista oznacza, że konfiguracja jest kompletna.
    /// </summary>
    /// <param name="k">Sprawdzana konfiguracja.</param>
    /// <param name="zapis">
    /// <c>true</c> gdy konfiguracja jest zapisywana — brak cechy-znacznika zamówienia jest wtedy błędem.
    /// </param>
    public static List<UwagaKonfiguracji> Sprawdz(KonfiguracjaAutomatu k, bool zapis = true)
    {
        var uwagi = new List<UwagaKonfiguracji>();
        void brak(string t) => uwagi.Add(new UwagaKonfiguracji(t, false));
        void sprzecznosc(string t) => uwagi.Add(new UwagaKonfiguracji(t, true));

        if (k.StatusZrodlowyId == 0) { brak("status źródłowy"); }
        if (k.StatusBrakPowiazaniaId == 0 && k.UzywaCech) { brak("status „Brak powiązania”"); }
        if (k.StatusBezCechId == 0)
        {
            // The label depends on the mode. Outside the feature-only mode, this status also
            // catches orders that have no mapped shipping method.
            brak(k.Tryb == TrybPrzydzialu.Cechy
                ? "status „Bez cech”"
                : "status „Bez dopasowania” (bez cech i bez sposobu wysyłki z mapowania)");
        }
        if (k.StatusWielosztukiId == 0 && k.UzywaCech) { brak("status „Wielosztuki”"); }
        // When checking before running (zapis false), a missing marker feature is not reported at
        // all.
        if (k.CechaZnacznikId == 0 && zapis) { brak("cecha-znacznik zamówienia"); }
        if (k.UzywaCech && k.Mapowanie.Count == 0) { brak("mapowanie cech"); }
        if (k.UzywaWysylki && k.MapowanieWysylki.Count == 0) { brak("mapowanie sposobów wysyłki"); }
        // An entry with no methods or no status is reported as missing for running, not as a save
        // error, so a half-filled entry can still be saved.
        foreach (var w in k.MapowanieWysylki
            .Where(w => w.MetodyId.Count == 0 || w.StatusId == 0))
        {
            brak($"mapowanie wysyłki do statusu „{w.StatusNazwa}” nie ma żadnej metody dostawy albo statusu");
        }

        // Status źródłowy jako cel w tej samej konfiguracji — zamówienia krążyłyby w pętli.
        if (k.StatusZrodlowyId != 0)
        {
            // Falls back to the Id when there is no name, e.g. "Id 5".
            var nazwa = string.IsNullOrEmpty(k.StatusZrodlowyNazwa)
                ? $"Id {k.StatusZrodlowyId}"
                : $"„{k.StatusZrodlowyNazwa}”";
            var etykietyNarzucone = new[]
            {
                (k.StatusBrakPowiazaniaId, "„Brak powiązania”"),
                (k.StatusBezCechId, "„Bez cech”"),
                (k.StatusWielosztukiId, "„Wielosztuki”"),
            };
            foreach (var (statusId, etykieta) in etykietyNarzucone)
            {
                // An unset status (0) can never match here, because this block runs only when the
                // source status is set.
                if (statusId == k.StatusZrodlowyId)
                {
                    sprzecznosc($"status źródłowy {nazwa} jest jednocześnie statusem {etykieta} — zamówienia krążyłyby w pętli");
                }
            }
            foreach (var m in k.Mapowanie.Where(m => m.StatusId == k.StatusZrodlowyId))
            {
                sprzecznosc($"status źródłowy {nazwa} jest statusem docelowym cechy „{m.CechaNazwa}” — zamówienia krążyłyby w pętli");
            }
            foreach (var w in k.MapowanieWysylki.Where(w => w.StatusId == k.StatusZrodlowyId))
            {
                sprzecznosc($"status źródłowy {nazwa} jest statusem docelowym sposobów wysyłki ({w.MetodyOpis}) — zamówienia krążyłyby w pętli");
            }
        }

        // Pairs each method Id with its name by position. If the names list is shorter, the Id
        // itself is shown. Ids are grouped by ordinal comparison, so Ids differing only in case
        // are separate. A repeat inside one entry counts as well as a repeat across entries.
        foreach (var grupa in k.MapowanieWysylki
            .SelectMany(w => w.MetodyId.Select((id, i) => (Id: id, Nazwa: i < w.MetodyNazwy.Count ? w.MetodyNazwy[i] : id)))
            .GroupBy(x => x.Id, StringComparer.Ordinal)
            .Where(g => g.Count() > 1))
        {
            sprzecznosc($"sposób wysyłki „{grupa.First().Nazwa}” występuje w mapowaniu więcej niż raz");
        }
        foreach (var grupa in k.Mapowanie.GroupBy(m => m.CechaId).Where(g => g.Count() > 1))
        {
            sprzecznosc($"cecha „{grupa.First().CechaNazwa}” (Id {grupa.Key}) występuje w mapowaniu więcej niż raz");
        }

        return uwagi;
    }

    /// <summary>
    /// czy wśród uwag są takie, które uniemożliwiają zapisanie konfiguracji — ich obecność blokuje ten zapis.
    /// </summary>
    public static bool MaBledy(IEnumerable<UwagaKonfiguracji> uwagi) => uwagi.Any(u => u.Blad);

    /// <summary>
    /// jeden ciągły komunikat z podanych uwag — błędy na początku, braki do uruchomienia na końcu.
    /// </summary>
    public static string Opis(IReadOnlyCollection<UwagaKonfiguracji> uwagi)
    {
        var czesci = new List<string>();
        var bledy = uwagi.Where(u => u.Blad).Select(u => u.Tekst).ToList();
        var braki = uwagi.Where(u => !u.Blad).Select(u => u.Tekst).ToList();
        if (bledy.Count > 0)
        {
            czesci.Add("Popraw: " + string.Join("; ", bledy) + ".");
        }
        if (braki.Count > 0)
        {
            czesci.Add("Do uruchomienia brakuje: " + string.Join(", ", braki) + ".");
        }
        // With no notes, the result is an empty string.
        return string.Join(" ", czesci);
    }
}
