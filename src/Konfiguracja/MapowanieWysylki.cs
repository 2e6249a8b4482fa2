using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelloStatusy.Konfiguracja;

/// <summary>
/// Reguła: metody wysyłki (identyfikatory i nazwy), które ustawiają na zamówieniu status.
/// </summary>
public sealed class MapowanieWysylki
{
    public List<string> MetodyId { get; set; } = new();

    public List<string> MetodyNazwy { get; set; } = new();

    public int StatusId { get; set; }

    public string StatusNazwa { get; set; } = "";

    /// <summary>
    /// Names are shown only when their count equals the id count. Otherwise the ids are shown, so
    /// two ids with one name show the ids.
    /// </summary>
    [JsonIgnore]
    public string MetodyOpis => string.Join("; ",
        MetodyNazwy.Count == MetodyId.Count ? MetodyNazwy : (IEnumerable<string>)MetodyId);
}
