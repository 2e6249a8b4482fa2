// Zastępnik SDK systemu ERP: encje modelu danych (tylko składowe, których używa program).
// Jak w SDK, bez adnotacji null: odwołanie może być puste (np. pozycja bez asortymentu).
#nullable disable

namespace InsERT.Moria.ModelDanych;

/// <summary>Encja z własną tabelą w pliku bazy; inne encje wskazują ją przez Id.</summary>
internal interface IEncja
{
    int Id { get; set; }
}

public sealed class ZamowienieWysylkowe : IEncja
{
    public int Id { get; set; }

    /// <summary>Nadawana przy pierwszym zapisie.</summary>
    public Sygnatura Sygnatura { get; set; }

    public StatusZamowieniaWysylkowego Status { get; set; }

    public KontoIntegracji KontoIntegracji { get; set; }

    public ICollection<CechaZamowieniaWysylkowego> Cechy { get; set; } = new List<CechaZamowieniaWysylkowego>();

    public ICollection<PozycjaZamowieniaWysylkowego> Pozycje { get; set; } = new List<PozycjaZamowieniaWysylkowego>();

    public string IdSposobuDostawyZSerwisu { get; set; }

    public string NazwaSposobuDostawyZSerwisu { get; set; }

    public string IdZewnetrzny { get; set; }

    public Cennik Cennik { get; set; }

    public Waluta Waluta { get; set; }

    public PodmiotHistoria Nabywca { get; set; }

    public AdresHistoria AdresNabywcy { get; set; }

    public DateTime DataZakupu { get; set; }

    public byte Rodzaj { get; set; }

    public bool Synchronizuj { get; set; }
}

public sealed class Sygnatura
{
    public string PelnaSygnatura { get; set; }

    public override string ToString() => PelnaSygnatura;
}

/// <summary>Część zamówienia, zapisywana razem z nim.</summary>
public sealed class PozycjaZamowieniaWysylkowego
{
    public int Lp { get; set; }

    public string Nazwa { get; set; }

    public decimal Ilosc { get; set; }

    public decimal Cena { get; set; }

    public decimal CenaNetto { get; set; }

    /// <summary>0 towar, 1 usługa.</summary>
    public byte RodzajAsortymentu { get; set; }

    /// <summary>Puste, gdy pozycja nie jest powiązana z kartoteką.</summary>
    public Asortyment Asortyment { get; set; }
}

public sealed class StatusZamowieniaWysylkowego : IEncja
{
    public int Id { get; set; }

    public int Lp { get; set; }

    public string Nazwa { get; set; }
}

public sealed class CechaZamowieniaWysylkowego : IEncja
{
    public int Id { get; set; }

    public string Nazwa { get; set; }
}

public sealed class Asortyment : IEncja
{
    public int Id { get; set; }

    public string Symbol { get; set; }

    public string Nazwa { get; set; }

    public RodzajAsortymentu Rodzaj { get; set; } = new();

    public ICollection<CechaAsortymentu> Cechy { get; set; } = new List<CechaAsortymentu>();

    public ICollection<SkladnikKompletu> SkladnikiKompletu { get; set; } = new List<SkladnikKompletu>();
}

/// <summary>Rodzaj asortymentu: TW towar, US usługa, KT komplet.</summary>
public sealed class RodzajAsortymentu
{
    public string Symbol { get; set; } = "";

    public override string ToString() => Symbol;
}

/// <summary>Część kompletu, zapisywana razem z nim.</summary>
public sealed class SkladnikKompletu
{
    public Asortyment Asortyment { get; set; }
}

public sealed class CechaAsortymentu : IEncja
{
    public int Id { get; set; }

    public string Nazwa { get; set; }
}

public sealed class KontoIntegracji : IEncja
{
    public int Id { get; set; }

    public string Nazwa { get; set; }

    public ICollection<Cennik> Cenniki { get; set; } = new List<Cennik>();
}

public sealed class Cennik : IEncja
{
    public int Id { get; set; }

    public Waluta Waluta { get; set; }
}

public sealed class Waluta : IEncja
{
    public int Id { get; set; }
}

public sealed class Podmiot : IEncja
{
    public int Id { get; set; }

    public Adres AdresPodstawowy { get; set; }

    public ICollection<PodmiotHistoria> Historia { get; set; } = new List<PodmiotHistoria>();
}

public sealed class PodmiotHistoria : IEncja
{
    public int Id { get; set; }
}

public sealed class Adres : IEncja
{
    public int Id { get; set; }

    public ICollection<AdresHistoria> Historia { get; set; } = new List<AdresHistoria>();
}

public sealed class AdresHistoria : IEncja
{
    public int Id { get; set; }
}
