using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Diagnostyka;

/// <summary>
/// Raport diagnostyczny: program, system, foldery danych, pliki konfiguracji i test połączenia SQL.
/// </summary>
public static class NarzedzieDiagnostyczne
{
    public static string Raport()
    {
        var program = Assembly.GetEntryAssembly()?.GetName();
        var raport = new StringBuilder();
        raport.AppendLine($"Program: {program?.Name} {program?.Version?.ToString(3)}");
        raport.AppendLine($"System: {RuntimeInformation.OSDescription}; .NET {Environment.Version}");
        raport.AppendLine($"Użytkownik: {Environment.UserDomainName}\\{Environment.UserName}; komputer: {Environment.MachineName}");
        foreach (var katalog in new[] { SciezkiDanych.KatalogDanych, SciezkiDanych.KatalogKonfiguracji, SciezkiDanych.KatalogLogow })
        {
            raport.AppendLine($"Folder {katalog}: {(MoznaPisac(katalog) ? "zapis możliwy" : "BRAK ZAPISU")}");
        }
        var pliki = Directory.Exists(SciezkiDanych.KatalogKonfiguracji) ? Directory.GetFiles(SciezkiDanych.KatalogKonfiguracji, "*.json") : [];
        if (pliki.Length == 0) raport.AppendLine("Pliki konfiguracji: brak (program nie jest skonfigurowany).");
        foreach (var plik in pliki)
        {
            raport.AppendLine($"Plik {Path.GetFileName(plik)}: {Czytelny(plik)}");
        }
        raport.AppendLine("Połączenie SQL: " + TestPolaczenia());
        return raport.ToString();
    }

    /// <summary>Ten sam program z --diagnostyka w osobnym oknie konsoli.</summary>
    public static void UruchomOkno() => Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--diagnostyka") { UseShellExecute = true });

    private static bool MoznaPisac(string katalog)
    {
        try
        {
            Directory.CreateDirectory(katalog);
            var plik = Path.Combine(katalog, $".zapis_{Guid.NewGuid():N}");
            File.WriteAllText(plik, "");
            File.Delete(plik);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string Czytelny(string plik)
    {
        try
        {
            JsonNode.Parse(File.ReadAllText(plik));
            return "czytelny";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return "BŁĄD: " + e.Message;
        }
    }

    private static string TestPolaczenia()
    {
        if (!File.Exists(SciezkiDanych.PlikPolaczenia)) return $"brak pliku {Path.GetFileName(SciezkiDanych.PlikPolaczenia)}.";
        try
        {
            var polaczenie = PlikJson.Wczytaj<PolaczenieMssql>(SciezkiDanych.PlikPolaczenia);
            if (!polaczenie.JestUzupelnione) return "niepełne: " + string.Join(" ", polaczenie.Waliduj());
            var parametry = polaczenie.ZbudujParametry();
            parametry.ConnectTimeout = 5;
            using var sql = new SqlConnection(parametry.ConnectionString);
            sql.Open();
            return $"OK ({polaczenie.Serwer}, {polaczenie.Baza}, SQL Server {sql.ServerVersion}).";
        }
        catch (Exception e)
        {
            return "BŁĄD: " + e.Message;
        }
    }
}
