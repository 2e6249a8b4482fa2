/*
 * Forwards info, warning and error entries to one shared daily log instance, while the Wpisano
 * subscription and old-log cleanup go to static members of DziennikDzienny rather than to that
 * instance.
 */
using System;
using Velvatix.Wspolne.Logi;

namespace SelloStatusy.Logi;

/// <summary>
/// Dostęp do wspólnego dziennika dziennego.
/// </summary>
public static class Dziennik
{
    internal static readonly DziennikDzienny Instancja = new();

    public static void Info(string tekst) => Instancja.Info(tekst);

    public static void Ostrzezenie(string tekst) => Instancja.Ostrzezenie(tekst);

    public static void Blad(string tekst) => Instancja.Blad(tekst);

    public static event Action<string>? Wpisano
    {
        add => DziennikDzienny.Wpisano += value;
        remove => DziennikDzienny.Wpisano -= value;
    }

    public static void UsunStare() => DziennikDzienny.UsunStare();
}
