using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>Różnica jednej wartości: klucz (ścieżka) i tekst JSON przed i po; null, gdy klucza brak.</summary>
public sealed record Roznica(string Klucz, string? Stara, string? Nowa);

/// <summary>
/// Pliki konfiguracji w JSON: wcięcia, UTF-8, polskie litery czytelne.
/// </summary>
public static class PlikJson
{
    internal static readonly JsonSerializerOptions Opcje = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public static T Wczytaj<T>(string plik) => JsonSerializer.Deserialize<T>(File.ReadAllText(plik), Opcje)!;

    public static void Zapisz<T>(string plik, T obiekt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(plik))!);
        File.WriteAllText(plik, JsonSerializer.Serialize(obiekt, Opcje), new UTF8Encoding(false));
    }

    /// <summary>Głęboka kopia przez JSON.</summary>
    public static T Kopia<T>(T obiekt) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obiekt, Opcje), Opcje)!;

    /// <summary>Wartości liści JSON, które różnią się między obiektami, np. Mapowanie[0].StatusNazwa.</summary>
    public static List<Roznica> Roznice<T>(T stara, T nowa)
    {
        var przed = Liscie(stara);
        var po = Liscie(nowa);
        return przed.Keys.Concat(po.Keys.Where(k => !przed.ContainsKey(k)))
            .Select(k => new Roznica(k, przed.GetValueOrDefault(k), po.GetValueOrDefault(k)))
            .Where(r => r.Stara != r.Nowa)
            .ToList();
    }

    private static Dictionary<string, string> Liscie<T>(T obiekt)
    {
        var wynik = new Dictionary<string, string>();
        void Dodaj(JsonNode? wezel, string sciezka)
        {
            switch (wezel)
            {
                case JsonObject o when o.Count > 0:
                    foreach (var (nazwa, dziecko) in o)
                    {
                        Dodaj(dziecko, sciezka.Length == 0 ? nazwa : sciezka + "." + nazwa);
                    }
                    break;
                case JsonArray a when a.Count > 0:
                    for (var i = 0; i < a.Count; i++)
                    {
                        Dodaj(a[i], $"{sciezka}[{i}]");
                    }
                    break;
                default:
                    wynik[sciezka] = wezel?.ToJsonString(Opcje) ?? "null";
                    break;
            }
        }
        Dodaj(JsonSerializer.SerializeToNode(obiekt, Opcje), "");
        return wynik;
    }
}
