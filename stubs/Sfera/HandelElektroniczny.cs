// Zastępnik SDK systemu ERP: repozytoria zamówień wysyłkowych i ich słowników.
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;

namespace InsERT.Moria.HandelElektroniczny;

public interface IZamowieniaWysylkowe : IRepozytorium<ZamowienieWysylkowe>;

public interface IStatusyZamowieniaWysylkowego : IRepozytorium<StatusZamowieniaWysylkowego>;

public interface ICechyZamowieniaWysylkowego : IRepozytorium<CechaZamowieniaWysylkowego>;

public interface IKontaIntegracji : IRepozytorium<KontoIntegracji>;

internal sealed class ZamowieniaWysylkowe(Baza baza) : Repozytorium<ZamowienieWysylkowe>(baza), IZamowieniaWysylkowe;

internal sealed class StatusyZamowieniaWysylkowego(Baza baza) : Repozytorium<StatusZamowieniaWysylkowego>(baza), IStatusyZamowieniaWysylkowego;

internal sealed class CechyZamowieniaWysylkowego(Baza baza) : Repozytorium<CechaZamowieniaWysylkowego>(baza), ICechyZamowieniaWysylkowego;

internal sealed class KontaIntegracji(Baza baza) : Repozytorium<KontoIntegracji>(baza), IKontaIntegracji;
