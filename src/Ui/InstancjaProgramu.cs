using System;
using System.IO;
using System.Text.Json.Serialization;
using Velvatix.Wspolne.Konfiguracja;
using SelloStatusy.Konfiguracja;

namespace SelloStatusy.Ui
{
    /// <summary>
    /// Znacznik chroniący przed uruchomieniem programu w dwóch miejscach
    /// naraz - przez tego samego albo przez innego operatora. Znacznik
    /// leży w folderze danych programu, więc widać w nim, kto
    /// i gdzie ma uruchomiony program.
    /// </summary>
    public sealed class InstancjaProgramu
    {
        /// <summary>Zalogowany operator (DOMENA\\użytkownik).</summary>
        public string Uzytkownik { get; set; } = "";
        public string Komputer { get; set; } = "";
        /// <summary>Numer sesji Windows procesu.</summary>
        public int Sesja { get; set; }
        public int Pid { get; set; }
        public DateTime Od { get; set; }
        /// <summary>Tryb startu - "okno" albo "w tle".</summary>
        public string Tryb { get; set; } = "";

        /// <summary>Plik znacznika w folderze danych programu.</summary>
        public static string Plik =>
            Path.Combine(Sciezki.KatalogDanych, "uruchomiony.json");

        /// <summary>Numer sesji Windows bieżącego procesu.</summary>
        public static int BiezacaSesja =>
            System.Diagnostics.Process.GetCurrentProcess().SessionId;

        /// <summary>Opis procesu w komunikatach odmowy.</summary>
        [JsonIgnore]
        public string Opis => $"{Uzytkownik} (sesja {Sesja}, od {Od:yyyy-MM-dd HH:mm})";

        /// <summary>
        /// Od is local time. Pid identifies a process only on the Komputer recorded alongside it.
        /// </summary>
        public static InstancjaProgramu Biezaca(bool wTle) => new()
        {
            Uzytkownik = $"{Environment.UserDomainName}\\{Environment.UserName}",
            Komputer = Environment.MachineName,
            Sesja = BiezacaSesja,
            Pid = Environment.ProcessId,
            Od = DateTime.Now,
            Tryb = wTle ? "w tle" : "okno",
        };

        /// <summary>
        /// Only IO and access errors are swallowed, so the program runs without a marker. Any other
        /// error reaches the caller.
        /// </summary>
        public static void Zapisz(bool wTle)
        {
            try
            {
                PlikJson.Zapisz(Plik, Biezaca(wTle));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Folder danych nieosiągalny - program działa bez znacznika.
            }
        }

        public static InstancjaProgramu Wczytaj()
        {
            try
            {
                // Returns null when there is no marker or it cannot be read, so either case allows
                // start-up.
                return File.Exists(Plik) ? PlikJson.Wczytaj<InstancjaProgramu>(Plik) : null;
            }
            catch (Exception)
            {
                // Znacznik nieczytelny (uszkodzony) nie blokuje uruchomienia.
                return null;
            }
        }

        public static void Usun()
        {
            try
            {
                // A missing file does not throw. Lock or permission errors leave the marker in
                // place.
                File.Delete(Plik);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
