/*
 * Gathers the data, configuration and log paths in one static class: most are passed through from
 * SciezkiDanych, and the service's own automat.json path is derived from them.
 */
using System.IO;
using Velvatix.Wspolne.Konfiguracja;

namespace SelloStatusy.Konfiguracja;

/// <summary>
/// Ścieżki danych, konfiguracji i logów.
/// </summary>
public static class Sciezki
{
    public static string KatalogAplikacji => SciezkiDanych.KatalogAplikacji;

    public static string KatalogDanych => SciezkiDanych.KatalogDanych;

    public static string KatalogKonfiguracji => SciezkiDanych.KatalogKonfiguracji;

    public static string PlikPolaczenia => SciezkiDanych.PlikPolaczenia;

    public static string KatalogLogow => SciezkiDanych.KatalogLogow;

    /// <summary>
    /// Built again on every access by combining the configuration directory with the fixed file
    /// name.
    /// </summary>
    public static string PlikAutomatu => Path.Combine(KatalogKonfiguracji, "automat.json");
}
