using System.Text.Json.Serialization;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Plik licencja.json w katalogu konfiguracji: zaszyfrowany klucz i adres serwera licencji.
/// </summary>
public sealed class UstawieniaLicencji
{
    public string KluczZaszyfrowany { get; set; } = "";

    public string AdresSerwera { get; set; } = "https://licencje.example/api/";

    [JsonIgnore]
    public string Klucz => Szyfrowanie.Odszyfruj(KluczZaszyfrowany);

    private static string Plik => Path.Combine(SciezkiDanych.KatalogKonfiguracji, "licencja.json");

    /// <summary>Brak pliku - ustawienia domyślne.</summary>
    public static UstawieniaLicencji Wczytaj() => File.Exists(Plik) ? PlikJson.Wczytaj<UstawieniaLicencji>(Plik) : new();

    public void Zapisz() => PlikJson.Zapisz(Plik, this);
}
