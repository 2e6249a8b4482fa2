// Zastępnik SDK systemu ERP: repozytorium encji jednego rodzaju.
using System.Linq.Expressions;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.API;

public interface IRepozytorium<T> where T : class
{
    IDane<T> Dane { get; }

    ObiektBiznesowy<T> Utworz();

    /// <summary>Rzuca InvalidOperationException, gdy żadna encja nie spełnia warunku.</summary>
    ObiektBiznesowy<T> Znajdz(Expression<Func<T, bool>> warunek);
}

public interface IDane<T>
{
    /// <summary>Migawka encji z bazy; jej zmiany nigdzie nie trafiają.</summary>
    IQueryable<T> Wszystkie();
}

internal class Repozytorium<T>(Baza baza) : IRepozytorium<T>, IDane<T> where T : class, new()
{
    public IDane<T> Dane => this;

    public IQueryable<T> Wszystkie() => baza.Wczytaj().Tabela<T>().AsQueryable();

    public ObiektBiznesowy<T> Utworz() => new(baza, new T());

    public ObiektBiznesowy<T> Znajdz(Expression<Func<T, bool>> warunek)
        => new(baza, baza.Wczytaj().Tabela<T>().FirstOrDefault(warunek.Compile())
            ?? throw new InvalidOperationException($"Nie znaleziono obiektu {typeof(T).Name} spełniającego warunek."));
}
