using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>
/// Połączenie z bazą nexo na serwerze MS SQL: plik polaczenie_mssql.json. Hasła zaszyfrowane.
/// </summary>
public sealed class PolaczenieMssql
{
    public string Serwer { get; set; } = "";

    public string Baza { get; set; } = "";

    public bool AutentykacjaWindows { get; set; }

    public string Login { get; set; } = "";

    public string HasloZaszyfrowane { get; set; } = "";

    /// <summary>Login operatora nexo.</summary>
    public string OperatorNexo { get; set; } = "";

    public string OperatorNexoId { get; set; } = "";

    public string OperatorNexoNazwa { get; set; } = "";

    public string HasloOperatoraNexoZaszyfrowane { get; set; } = "";

    /// <summary>Folder z kopią bibliotek nexo; puste - biblioteki obok programu.</summary>
    public string KatalogKopiiBibliotekNexo { get; set; } = "";

    /// <summary>Serwer i baza podane, a przy logowaniu SQL także login.</summary>
    [JsonIgnore]
    public bool JestUzupelnione => Waliduj().Count == 0;

    public SqlConnectionStringBuilder ZbudujParametry() => new()
    {
        DataSource = Serwer,
        InitialCatalog = Baza,
        IntegratedSecurity = AutentykacjaWindows,
        UserID = AutentykacjaWindows ? "" : Login,
        Password = AutentykacjaWindows ? "" : Szyfrowanie.Odszyfruj(HasloZaszyfrowane),
        TrustServerCertificate = true,
    };

    /// <summary>Komunikaty o brakujących danych; pusta lista - wszystko podane.</summary>
    public List<string> Waliduj()
    {
        var bledy = new List<string>();
        if (string.IsNullOrWhiteSpace(Serwer)) bledy.Add("Podaj serwer SQL.");
        if (!AutentykacjaWindows && string.IsNullOrWhiteSpace(Login)) bledy.Add("Podaj login SQL (zalecane: sa).");
        if (string.IsNullOrWhiteSpace(Baza)) bledy.Add("Wybierz bazę.");
        return bledy;
    }
}
