/*
 * Gives every test its own temporary "sello_" folder as the program's data folder and deletes it
 * recursively in Dispose. KatalogDanych is shared static state, so parallel test runs are disabled
 * for the whole assembly.
 */
using Velvatix.Wspolne.Konfiguracja;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelloStatusy.Testy;

/// <summary>Każdy test na własnym, tymczasowym folderze danych programu.</summary>
public abstract class TestNaFolderze : IDisposable
{
    protected readonly string Katalog = Directory.CreateTempSubdirectory("sello_").FullName;

    protected TestNaFolderze() => SciezkiDanych.KatalogDanych = Katalog;

    public virtual void Dispose() => Directory.Delete(Katalog, true);
}
