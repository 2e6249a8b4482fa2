// Zastępnik SDK systemu ERP: repozytorium podmiotów (klientów).
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;

namespace InsERT.Moria.Klienci;

public interface IPodmioty : IRepozytorium<Podmiot>;

internal sealed class Podmioty(Baza baza) : Repozytorium<Podmiot>(baza), IPodmioty;
