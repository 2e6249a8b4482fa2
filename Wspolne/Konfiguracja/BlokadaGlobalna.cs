using System.Security.AccessControl;
using System.Security.Principal;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>
/// Nazwany mutex widoczny dla innych sesji Windows i innych użytkowników.
/// </summary>
public static class BlokadaGlobalna
{
    public static Mutex Utworz(string nazwa, bool wlasnosc, out bool utworzono)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new Mutex(wlasnosc, nazwa, out utworzono);
        }
        // Każdy (także usługa i inny operator) może otworzyć tę samą blokadę.
        var zabezpieczenia = new MutexSecurity();
        zabezpieczenia.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        return MutexAcl.Create(wlasnosc, nazwa, out utworzono, zabezpieczenia);
    }
}
