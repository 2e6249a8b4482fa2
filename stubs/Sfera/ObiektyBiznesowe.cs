// Zastępnik SDK systemu ERP: obiekt biznesowy (edycja, sprawdzenie i zapis jednej encji).
using InsERT.Moria.Sfera;

namespace InsERT.Mox.ObiektyBiznesowe;

public interface IObiektBiznesowy
{
    bool MoznaZapisac { get; }

    IEnumerable<InformacjaOBledach> Bledy { get; }

    bool Zapisz();
}

/// <summary>Kopia encji z bazy (albo nowa encja) do edycji; trafia do pliku dopiero przy Zapisz.</summary>
public sealed class ObiektBiznesowy<T> : IObiektBiznesowy, IDisposable where T : class
{
    readonly Baza baza;
    bool zamkniety;

    internal ObiektBiznesowy(Baza baza, T dane) => (this.baza, Dane) = (baza, dane);

    public T Dane { get; }

    public bool MoznaZapisac => !Bledy.Any();

    public IEnumerable<InformacjaOBledach> Bledy => baza.Sprawdz(Dane);

    public bool Zapisz()
    {
        ObjectDisposedException.ThrowIf(zamkniety, this);
        if (!MoznaZapisac)
        {
            return false;
        }

        baza.Zapisz(Dane);
        return true;
    }

    public void Dispose() => zamkniety = true;
}

/// <summary>Błędy jednej encji: jej własne i błędy pól (klucz: błąd, elementy: nazwy pól).</summary>
public sealed class InformacjaOBledach(IEnumerable<BladWalidacji> errors, IEnumerable<IGrouping<BladWalidacji, string>> memberErrors)
{
    public IEnumerable<BladWalidacji> Errors { get; } = errors;

    public IEnumerable<IGrouping<BladWalidacji, string>> MemberErrors { get; } = memberErrors;
}

public sealed class BladWalidacji(string opis)
{
    public override string ToString() => opis;
}
