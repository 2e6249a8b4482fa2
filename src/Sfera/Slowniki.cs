/*
 * Reads lookup lists from the nexo database over a plain SQL connection, so dialogs can offer
 * choices, and caches them as slowniki.json in the configuration directory. PobierzZBazy runs six
 * queries through Czytaj on one connection and makes duplicate account and shipping-method names
 * distinguishable. It writes the cache before returning. WczytajZPliku reads that cache back and
 * falls back to an empty instance when the file is missing or unreadable. PobierzListeBaz connects
 * to master instead and keeps the server databases that contain ModelDanychContainer.Uzytkownicy.
 * The records override ToString so list controls display their names.
 */
namespace SelloStatusy.Sfera;

using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Konfiguracja;
using SelloStatusy.Logi;

/// <summary>Pozycja słownikowa wybierana z listy.</summary>
public sealed record Pozycja(int Id, string Nazwa)
{
    public override string ToString() => Nazwa;
}

/// <summary>Metoda wysyłki ze zleceń marketplace.</summary>
public sealed record MetodaWysylki(string Id, string Nazwa)
{
    public override string ToString() => Nazwa;
}

/// <summary>Operator nexo zapisany w bazie.</summary>
public sealed record OperatorNexo(Guid Id, string Login, string Nazwa)
{
    /// <summary>
    /// Login alone when the name equals it ignoring case, e.g. "ADMIN"/"admin" gives "admin";
    /// otherwise "Name   (login: x)".
    /// </summary>
    public override string ToString()
        => string.Equals(Nazwa, Login, StringComparison.CurrentCultureIgnoreCase) ? Login : $"{Nazwa}   (login: {Login})";
}

/// <summary>
/// Słowniki odczytane z bazy nexo, żeby okienka oferowały wybór z listy zamiast
/// zmuszać do wklepywania identyfikatorów. Zapamiętywane w slowniki.json.
/// </summary>
public sealed class SlownikiBazy
{
    /// <summary>
    /// Set only by PobierzZBazy, in local time; a new empty instance keeps DateTime.MinValue.
    /// </summary>
    public DateTime Pobrano { get; set; }

    /// <summary>
    /// Lists start empty, so a new instance can be read without null checks.
    /// </summary>
    public List<OperatorNexo> Operatorzy { get; set; } = [];

    public List<Pozycja> Statusy { get; set; } = [];

    public List<Pozycja> CechyZamowien { get; set; } = [];

    public List<Pozycja> CechyTowarow { get; set; } = [];

    public List<Pozycja> KontaIntegracji { get; set; } = [];

    public List<MetodaWysylki> MetodyWysylki { get; set; } = [];

    /// <summary>
    /// Computed on every access from the configuration directory.
    /// </summary>
    static string Plik => Path.Combine(Sciezki.KatalogKonfiguracji, "slowniki.json");

    public static SlownikiBazy WczytajZPliku()
    {
        try
        {
            // A missing file yields an empty instance without touching the disk.
            return File.Exists(Plik) ? PlikJson.Wczytaj<SlownikiBazy>(Plik) : new SlownikiBazy();
        }
        catch (Exception)
        {
            // Zepsuty cache słowników nie powinien niczego zatrzymywać.
            return new SlownikiBazy();
        }
    }

    public void ZapiszDoPliku() => PlikJson.Zapisz(Plik, this);

    public static SlownikiBazy PobierzZBazy(PolaczenieMssql polaczenie)
    {
        using SqlConnection con = new(polaczenie.ZbudujParametry().ConnectionString);
        // All six queries run one after another on this connection; Czytaj disposes each reader
        // before the next query starts.
        con.Open();

        // Text columns are trimmed. An account name gets " (integration)" only when the left join
        // found one. Shipping methods come as one row per non-empty id on active accounts' orders,
        // and a null name falls back to the id.
        var s = new SlownikiBazy
        {
            Pobrano = DateTime.Now,
            Operatorzy = Czytaj(con, "SELECT Id, Login, Nazwa FROM ModelDanychContainer.Uzytkownicy WHERE Ukryty = 0 AND IsInRecycleBin = 0 ORDER BY Nazwa",
                r => new OperatorNexo(r.GetGuid(0), r.GetString(1).Trim(), r.GetString(2).Trim())),
            Statusy = Czytaj(con, "SELECT Id, Nazwa FROM ModelDanychContainer.StatusyZamowieniaWysylkowego ORDER BY Lp",
                r => new Pozycja(r.GetInt32(0), r.GetString(1).Trim())),
            CechyZamowien = Czytaj(con, "SELECT Id, Nazwa FROM ModelDanychContainer.CechyZamowienWysylkowych ORDER BY Nazwa",
                r => new Pozycja(r.GetInt32(0), r.GetString(1).Trim())),
            CechyTowarow = Czytaj(con, "SELECT Id, Nazwa FROM ModelDanychContainer.CechyAsortymentu WHERE IsInRecycleBin = 0 ORDER BY Nazwa",
                r => new Pozycja(r.GetInt32(0), r.GetString(1).Trim())),
            KontaIntegracji = RozroznijNazwy(Czytaj(con,
                "SELECT k.Id, k.Nazwa, i.Nazwa FROM ModelDanychContainer.KontaIntegracji k " +
                "LEFT JOIN ModelDanychContainer.Integracje i ON i.Id = k.IntegracjaId WHERE k.Aktywne = 1 ORDER BY k.Nazwa, i.Nazwa",
                r => new Pozycja(r.GetInt32(0), r.GetString(1).Trim() + (r.IsDBNull(2) ? "" : " (" + r.GetString(2).Trim() + ")")))),
            MetodyWysylki = RozroznijMetody(Czytaj(con,
                "SELECT z.IdSposobuDostawyZSerwisu, MIN(z.NazwaSposobuDostawyZSerwisu) FROM ModelDanychContainer.ZamowieniaWysylkowe z " +
                "JOIN ModelDanychContainer.KontaIntegracji k ON k.Id = z.KontoIntegracji_Id " +
                "WHERE k.Aktywne = 1 AND z.IdSposobuDostawyZSerwisu IS NOT NULL AND z.IdSposobuDostawyZSerwisu <> N'' " +
                "GROUP BY z.IdSposobuDostawyZSerwisu ORDER BY MIN(z.NazwaSposobuDostawyZSerwisu)",
                r => new MetodaWysylki(r.GetString(0).Trim(), r.IsDBNull(1) ? r.GetString(0).Trim() : r.GetString(1).Trim()))),
        };

        // The cache is written before the log and return, so a failing write propagates and
        // nothing is returned.
        s.ZapiszDoPliku();
        Dziennik.Info($"Odczytano slowniki z bazy SQL: operatorow {s.Operatorzy.Count}, statusow {s.Statusy.Count}, cech zamowien {s.CechyZamowien.Count}, " +
                      $"cech towarow {s.CechyTowarow.Count}, kont integracji {s.KontaIntegracji.Count}, sposobow wysylki {s.MetodyWysylki.Count}");

        return s;
    }

    /// <summary>
    /// Lista do wyboru w okienku: same dostępne bazy nexo, rozpoznawane po obecności
    /// ModelDanychContainer.Uzytkownicy. Gdy żadnej takiej nie ma, zwracamy wszystkie.
    /// </summary>
    public static List<string> PobierzListeBaz(PolaczenieMssql polaczenie)
    {
        SqlConnectionStringBuilder b = polaczenie.ZbudujParametry();
        // Switching to master lets the list be read before any database is chosen.
        b.InitialCatalog = "master";

        using SqlConnection con = new(b.ConnectionString);
        con.Open();

        // database_id > 4 skips the system databases; state = 0 keeps only online ones that the
        // login can access.
        List<string> wszystkie = Czytaj(con,
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name",
            r => r.GetString(0));

        List<string> nexo = [];
        foreach (string baza in wszystkie)
        {
            try
            {
                // Bracket-quotes the name, doubling any closing bracket, e.g. a]b becomes [a]]b].
                string cel = "[" + baza.Replace("]", "]]") + "]";
                using var cmd = new SqlCommand(
                    $"SELECT COUNT(*) FROM {cel}.sys.tables t JOIN {cel}.sys.schemas s ON s.schema_id = t.schema_id " +
                    "WHERE s.name = N'ModelDanychContainer' AND t.name = N'Uzytkownicy'", con);
                // Databases where this query raises SqlException are left out of the nexo list.
                if ((int)cmd.ExecuteScalar()! > 0)
                {
                    nexo.Add(baza);
                }
            }
            catch (SqlException)
            {
                // bazy, której nie da się odczytać, nie pokazujemy jako nexo
            }
        }

        Dziennik.Info($"Lista baz z serwera: dostepnych {wszystkie.Count}, w tym nexo {nexo.Count}");

        // If no database qualifies, every accessible database is offered instead.
        return nexo.Count > 0 ? nexo : wszystkie;
    }

    /// <summary>
    /// Gdy nazwy kont się powtarzają, dopisujemy Id, żeby w okienku dało się je odróżnić i dopasować.
    /// </summary>
    internal static List<Pozycja> RozroznijNazwy(List<Pozycja> lista)
    {
        // The comparison ignores case, e.g. "Sklep" with Id 3 and "sklep" with Id 7 become "Sklep
        // [Id 3]" and "sklep [Id 7]"; unique names and the order stay unchanged.
        HashSet<string> powtorzone = lista
            .GroupBy(p => p.Nazwa, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        return lista.Select(p => powtorzone.Contains(p.Nazwa) ? p with { Nazwa = $"{p.Nazwa} [Id {p.Id}]" } : p).ToList();
    }

    internal static List<MetodaWysylki> RozroznijMetody(List<MetodaWysylki> lista)
    {
        HashSet<string> powtorzone = lista
            .GroupBy(m => m.Nazwa, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        return lista
            .Select(m => powtorzone.Contains(m.Nazwa) ? m with { Nazwa = m.Nazwa + " [" + m.Id[..Math.Min(8, m.Id.Length)] + "]" } : m)
            .ToList();
    }

    /// <summary>
    /// Maps each row through the callback while the reader is positioned on it; rows keep query
    /// order, and an empty result gives an empty list.
    /// </summary>
    static List<T> Czytaj<T>(SqlConnection con, string sql, Func<SqlDataReader, T> mapuj)
    {
        List<T> lista = [];
        using var cmd = new SqlCommand(sql, con);
        using SqlDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            lista.Add(mapuj(r));
        }

        return lista;
    }
}
