namespace SelloStatusy.Konfiguracja;

/// <summary>
/// Uwaga konfiguracji: zwykła informacja albo błąd.
/// </summary>
public sealed record UwagaKonfiguracji(string Tekst, bool Blad)
{
    /// <summary>
    /// Errors show the text as it is. Information gets the prefix "nie wskazano: ".
    /// </summary>
    public string Opis => Blad ? Tekst : "nie wskazano: " + Tekst;
}
