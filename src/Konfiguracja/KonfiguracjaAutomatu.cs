using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using Velvatix.Wspolne.Konfiguracja;

namespace SelloStatusy.Konfiguracja;

/// <summary>
/// Konfiguracja usługi: plik automat.json w katalogu konfiguracji.
/// </summary>
public sealed class KonfiguracjaAutomatu
{
    public int WersjaFormatu { get; set; } = 1;

    /// <summary>Id statusu, od którego usługa zaczyna.</summary>
    public int StatusZrodlowyId { get; set; }

    public int StatusBrakPowiazaniaId { get; set; }

    public int StatusBezCechId { get; set; }

    public int StatusWielosztukiId { get; set; }

    /// <summary>Id cechy znacznika.</summary>
    public int CechaZnacznikId { get; set; }

    /// <summary>Id kont integracji.</summary>
    public List<int> KontaIntegracjiId { get; set; } = new();

    public int MaksZamowienWLogu { get; set; } = 50;

    /// <summary>Reguły mapowania: która cecha ustawia na zamówieniu jaki status.</summary>
    public List<MapowanieCechy> Mapowanie { get; set; } = new();

    /// <summary>Reguły mapowania: która metoda wysyłki ustawia na zamówieniu jaki status.</summary>
    public List<MapowanieWysylki> MapowanieWysylki { get; set; } = new();

    /// <summary>Co ile minut sprawdzać zamówienia.</summary>
    public int InterwalMinut { get; set; } = 5;

    /// <summary>Tryb przydziału: według cech, według wysyłki albo oba.</summary>
    public TrybPrzydzialu Tryb { get; set; }

    /// <summary>Kolejność oceniania warunków.</summary>
    public KolejnoscWarunkow Kolejnosc { get; set; }

    /// <summary>
    /// Both values are derived from Tryb and are not serialised. Oba turns on both the feature path
    /// and the shipping path.
    /// </summary>
    [JsonIgnore] public bool UzywaCech => Tryb is TrybPrzydzialu.Cechy or TrybPrzydzialu.Oba;

    [JsonIgnore] public bool UzywaWysylki => Tryb is TrybPrzydzialu.Wysylka or TrybPrzydzialu.Oba;

    public bool ZapisWlaczony { get; set; }

    /// <summary>
    /// The names are stored next to the ids and are not checked against them here.
    /// </summary>
    public string StatusZrodlowyNazwa { get; set; } = "";

    public string StatusBrakPowiazaniaNazwa { get; set; } = "";

    public string StatusBezCechNazwa { get; set; } = "";

    public string StatusWielosztukiNazwa { get; set; } = "";

    public string CechaZnacznikNazwa { get; set; } = "";

    /// <summary>
    /// A missing file gives defaults: format version 1, a 5-minute interval, 50 orders in the log,
    /// saving off and empty rule lists.
    /// </summary>
    public static KonfiguracjaAutomatu Wczytaj()
    {
        if (!File.Exists(Sciezki.PlikAutomatu))
        {
            return new KonfiguracjaAutomatu();
        }
        return PlikJson.Wczytaj<KonfiguracjaAutomatu>(Sciezki.PlikAutomatu);
    }

    /// <summary>
    /// Writes the file only and does not record the change in DziennikKonfiguracji.
    /// </summary>
    public void Zapisz() => PlikJson.Zapisz(Sciezki.PlikAutomatu, this);
}
