using System;

namespace SelloStatusy.Odczyt;

/// <summary>
/// Wynik jednego przebiegu usługi.
/// </summary>
public sealed class WynikPrzebiegu
{
    /// <summary>
    /// Local time when this object is created, not when the run ends.
    /// </summary>
    public DateTime Kiedy { get; set; } = DateTime.Now;

    public int Ocenionych { get; set; }

    public int Zmienionych { get; set; }

    public int Pominietych { get; set; }

    public int Bledow { get; set; }

    /// <summary>Stan przebiegu, domyślnie OK.</summary>
    public string Stan { get; set; } = "OK";

    public string Komunikat { get; set; } = "";
}
