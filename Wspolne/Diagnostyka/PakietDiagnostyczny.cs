using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Logi;

namespace Velvatix.Wspolne.Diagnostyka;

/// <summary>
/// Jeden plik zip dla serwisu: konfiguracja bez haseł i kluczy, dzienniki z 7 dni, dziennik zmian
/// konfiguracji i raport diagnostyczny.
/// </summary>
public static class PakietDiagnostyczny
{
    private const int DniDziennikow = 7;

    public static string ProponowanaNazwa()
        => $"{Assembly.GetEntryAssembly()?.GetName().Name}_diagnostyka_{Environment.MachineName}_{DateTime.Now:yyyy-MM-dd_HHmm}.zip";

    public static void Utworz(string sciezka, Action<string> postep)
    {
        File.Delete(sciezka);
        using var zip = ZipFile.Open(sciezka, ZipArchiveMode.Create);
        postep("Konfiguracja (bez haseł i kluczy)…");
        var konfiguracja = Directory.Exists(SciezkiDanych.KatalogKonfiguracji) ? Directory.GetFiles(SciezkiDanych.KatalogKonfiguracji) : [];
        foreach (var plik in konfiguracja)
        {
            Dopisz(zip, "Konfiguracja/" + Path.GetFileName(plik), BezHasel(File.ReadAllText(plik)));
        }
        postep("Dzienniki…");
        var od = DateTime.Today.AddDays(-DniDziennikow);
        var dzienniki = Directory.Exists(SciezkiDanych.KatalogLogow) ? Directory.GetFiles(SciezkiDanych.KatalogLogow, "*.log") : [];
        foreach (var plik in dzienniki.Where(p => Path.GetFileName(p) == "zmiany_konfiguracji.log"
            || DziennikDzienny.Dzien(p) > od))
        {
            // Dziennik bywa właśnie zapisywany.
            using var strumien = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Dopisz(zip, "Logi/" + Path.GetFileName(plik), new StreamReader(strumien).ReadToEnd());
        }
        postep("Raport diagnostyczny…");
        Dopisz(zip, "raport.txt", NarzedzieDiagnostyczne.Raport());
        postep("Gotowe.");
    }

    private static void Dopisz(ZipArchive zip, string nazwa, string tekst)
    {
        using var pisarz = new StreamWriter(zip.CreateEntry(nazwa).Open());
        pisarz.Write(tekst);
    }

    /// <summary>Wartość każdego klucza z Haslo albo Klucz w nazwie: (puste) albo (ustawione).</summary>
    private static string BezHasel(string json)
    {
        JsonNode? wezel;
        try { wezel = JsonNode.Parse(json); }
        catch (JsonException) { return "(plik nie jest poprawnym JSON - pominięty)"; }
        void Maskuj(JsonNode? n)
        {
            if (n is JsonArray tablica)
            {
                foreach (var element in tablica) Maskuj(element);
            }
            if (n is not JsonObject obiekt) return;
            foreach (var (nazwa, wartosc) in obiekt.ToList())
            {
                if (nazwa.Contains("Haslo", StringComparison.OrdinalIgnoreCase) || nazwa.Contains("Klucz", StringComparison.OrdinalIgnoreCase))
                {
                    obiekt[nazwa] = wartosc is null || wartosc.ToJsonString() == "\"\"" ? "(puste)" : "(ustawione)";
                }
                else
                {
                    Maskuj(wartosc);
                }
            }
        }
        Maskuj(wezel);
        return wezel?.ToJsonString(PlikJson.Opcje) ?? "null";
    }
}
