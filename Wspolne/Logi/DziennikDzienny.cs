using System.Globalization;
using System.Text;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Logi;

/// <summary>
/// Dziennik dzienny: jeden plik yyyy-MM-dd.log na dzień w folderze logów.
/// </summary>
public sealed class DziennikDzienny
{
    private const int DniPrzechowywania = 30;

    private static readonly object Blokada = new();

    /// <summary>Każdy wpisany wiersz (z czasem i poziomem).</summary>
    public static event Action<string>? Wpisano;

    public void Info(string tekst) => Wpisz("INFO", tekst);

    public void Ostrzezenie(string tekst) => Wpisz("UWAGA", tekst);

    public void Blad(string tekst) => Wpisz("BLAD", tekst);

    private static void Wpisz(string poziom, string tekst)
    {
        var teraz = DateTime.Now;
        var linia = $"{teraz:yyyy-MM-dd HH:mm:ss} [{poziom}] {tekst}";
        lock (Blokada)
        {
            try
            {
                Directory.CreateDirectory(SciezkiDanych.KatalogLogow);
                // Współdzielenie pozwala czytać dziennik w trakcie zapisu.
                using var strumien = new FileStream(Path.Combine(SciezkiDanych.KatalogLogow, $"{teraz:yyyy-MM-dd}.log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var pisarz = new StreamWriter(strumien, new UTF8Encoding(false));
                pisarz.WriteLine(linia);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Nieudany zapis dziennika nie zatrzymuje programu.
            }
        }
        Wpisano?.Invoke(linia);
    }

    /// <summary>Usuwa dzienniki dzienne starsze niż 30 dni; inne pliki zostają.</summary>
    public static void UsunStare()
    {
        if (!Directory.Exists(SciezkiDanych.KatalogLogow)) return;
        var granica = DateTime.Today.AddDays(-DniPrzechowywania);
        foreach (var plik in Directory.GetFiles(SciezkiDanych.KatalogLogow, "*.log"))
        {
            if (Dzien(plik) < granica)
            {
                try { File.Delete(plik); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Dzień dziennika dziennego z nazwy pliku; null dla innych plików.</summary>
    internal static DateTime? Dzien(string plik)
        => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(plik), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dzien) ? dzien : null;
}
