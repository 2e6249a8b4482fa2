namespace SelloStatusy.Konfiguracja;

/// <summary>Jedna reguła: która cecha ustawia na zamówieniu jaki status.</summary>
public sealed class MapowanieCechy
{
    public int CechaId { get; set; }

    public int StatusId { get; set; }

    /// <summary>
    /// The names are stored next to the ids and are not checked against them here.
    /// </summary>
    public string CechaNazwa { get; set; } = "";

    public string StatusNazwa { get; set; } = "";
}
