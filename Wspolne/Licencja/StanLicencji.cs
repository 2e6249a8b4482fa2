namespace Velvatix.Wspolne.Licencja;

public enum StanLicencji
{
    /// <summary>Klucz przyjęty przez serwer licencji.</summary>
    Aktywna,

    /// <summary>Bez klucza (albo z kluczem odrzuconym) - decyduje wersja demonstracyjna.</summary>
    Demo,

    /// <summary>Klucz odrzucony przez serwer licencji.</summary>
    Odrzucona,

    /// <summary>Nie udało się zapytać serwera licencji.</summary>
    BladTechniczny,
}

/// <summary>Wynik sprawdzenia licencji; Ok - można pracować.</summary>
public sealed record WynikLicencji(StanLicencji Stan, bool Ok, string Komunikat);
