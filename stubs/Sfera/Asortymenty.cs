// Zastępnik SDK systemu ERP: repozytoria kartoteki asortymentu.
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;

namespace InsERT.Moria.Asortymenty;

public interface IAsortymenty : IRepozytorium<Asortyment>;

public interface ICechyAsortymentu : IRepozytorium<CechaAsortymentu>;

internal sealed class Asortymenty(Baza baza) : Repozytorium<Asortyment>(baza), IAsortymenty;

internal sealed class CechyAsortymentu(Baza baza) : Repozytorium<CechaAsortymentu>(baza), ICechyAsortymentu;
