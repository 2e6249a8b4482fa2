// Zastępnik SDK systemu ERP: połączenie z bazą (plik <Baza>.json w folderze SFERA_BAZY) i uchwyt sesji.
using InsERT.Moria.Asortymenty;
using InsERT.Moria.HandelElektroniczny;
using InsERT.Moria.Klienci;
using InsERT.Mox.Product;

namespace InsERT.Moria.Sfera;

public sealed class DanePolaczenia
{
    DanePolaczenia(string baza) => Baza = baza;

    public static string WersjaSfery => "1.0 (zastępcza)";

    internal string Baza { get; }

    /// <summary>Serwer i dane logowania do SQL nie mają tu znaczenia: bazą jest plik.</summary>
    public static DanePolaczenia Jawne(string serwer, string baza, bool uwierzytelnianieWindows, string? login, string? haslo)
        => new(baza);
}

public sealed class MenedzerPolaczen
{
    const string ZmiennaBazy = "SFERA_BAZY";

    public Uchwyt Polacz(DanePolaczenia dane, ProductId produkt)
    {
        var folder = Environment.GetEnvironmentVariable(ZmiennaBazy);
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new InvalidOperationException($"Nie ustawiono zmiennej środowiskowej {ZmiennaBazy} (folder z plikami baz <Baza>.json).");
        }

        var plik = Path.Combine(folder, dane.Baza + ".json");
        if (string.IsNullOrWhiteSpace(dane.Baza) || !File.Exists(plik))
        {
            throw new FileNotFoundException($"Nie ma bazy \"{dane.Baza}\": brak pliku {plik}.", plik);
        }

        var baza = new Baza(plik);
        // Od razu wczytaj, żeby zepsuty plik zgłosił się przy połączeniu, a nie w połowie pracy.
        baza.Wczytaj();
        return new Uchwyt(baza);
    }
}

public sealed class Uchwyt : IDisposable
{
    readonly Baza baza;
    readonly object[] repozytoria;
    bool zamkniety;

    internal Uchwyt(Baza baza)
    {
        this.baza = baza;
        repozytoria =
        [
            new Asortymenty.Asortymenty(baza), new CechyAsortymentu(baza), new ZamowieniaWysylkowe(baza),
            new StatusyZamowieniaWysylkowego(baza), new CechyZamowieniaWysylkowego(baza), new KontaIntegracji(baza), new Podmioty(baza),
        ];
    }

    /// <summary>Bez hasła (null) wejdzie tylko operator, który hasła nie ma.</summary>
    public bool ZalogujOperatora(string login, string? haslo)
    {
        ObjectDisposedException.ThrowIf(zamkniety, this);
        return baza.Wczytaj().Operatorzy.Any(o => string.Equals(o.Login, login, StringComparison.OrdinalIgnoreCase)
            && (o.Haslo ?? "") == (haslo ?? ""));
    }

    public T PodajObiektTypu<T>() where T : class
    {
        ObjectDisposedException.ThrowIf(zamkniety, this);
        return repozytoria.OfType<T>().FirstOrDefault()
            ?? throw new NotSupportedException($"Zastępcza Sfera nie udostępnia obiektu typu {typeof(T).Name}.");
    }

    public IZamowieniaWysylkowe ZamowieniaWysylkowe() => PodajObiektTypu<IZamowieniaWysylkowe>();

    public void Dispose() => zamkniety = true;
}
