using System.Security.Cryptography;
using System.Text;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>
/// Hasła w plikach konfiguracji: AES z kluczem biblioteki, więc ten sam folder konfiguracji
/// odczyta każdy komputer. Wynik: Base64 z wektorem IV na początku.
/// </summary>
public static class Szyfrowanie
{
    private static readonly byte[] Klucz = SHA256.HashData(Encoding.UTF8.GetBytes("Velvatix.Wspolne.Konfiguracja/hasla"));

    public static string Zaszyfruj(string tekst)
    {
        if (tekst.Length == 0) return "";
        using var aes = Aes.Create();
        aes.Key = Klucz;
        var szyfr = aes.EncryptCbc(Encoding.UTF8.GetBytes(tekst), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. szyfr]);
    }

    public static string Odszyfruj(string zaszyfrowane)
    {
        if (zaszyfrowane.Length == 0) return "";
        var dane = Convert.FromBase64String(zaszyfrowane);
        using var aes = Aes.Create();
        aes.Key = Klucz;
        return Encoding.UTF8.GetString(aes.DecryptCbc(dane.AsSpan(16), dane.AsSpan(0, 16)));
    }
}
