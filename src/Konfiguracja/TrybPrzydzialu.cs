using System.Text.Json.Serialization;

namespace SelloStatusy.Konfiguracja;

/// <summary>
/// Co decyduje o przydzieleniu nowego statusu.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TrybPrzydzialu
{
    /// <summary>
    /// Tylko cechy z mapowania.
    /// </summary>
    Cechy,

    /// <summary>
    /// Tylko sposoby wysyłki z mapowania.
    /// </summary>
    Wysylka,

    /// <summary>
    /// Cechy i sposoby wysyłki naraz — są sprawdzane w wybranej kolejności (<see cref="KolejnoscWarunkow"/>).
    /// </summary>
    Oba,
}

/// <summary>
/// W jakiej kolejności automat sprawdza cechy i sposoby wysyłki w trybie „Oba”.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum KolejnoscWarunkow
{
    /// <summary>
    /// Najpierw sposoby wysyłki, potem cechy.
    /// </summary>
    WysylkaPotemCechy,

    /// <summary>
    /// Najpierw cechy, potem sposoby wysyłki.
    /// </summary>
    CechyPotemWysylka,
}
