// Zastępczy serwer licencji: prawdziwego serwera nie ma tutaj. Słucha pod adresem pętli zwrotnej
// i na każde zapytanie (klucz, wersja demonstracyjna, zwolnienie stanowiska) odpowiada odmową.
using System.Net;
using System.Text;

namespace SerwerLicencji;

public sealed class SerwerOdmawiajacy : IDisposable
{
    private static readonly byte[] Odmowa = Encoding.UTF8.GetBytes(
        "{\"ok\":false,\"komunikat\":\"Serwer licencji odmówił: brak ważnej licencji dla tego zapytania.\"}");

    private readonly HttpListener _sluchacz = new();

    /// <param name="adres">Np. http://127.0.0.1:5080/api/ (z ukośnikiem na końcu).</param>
    public SerwerOdmawiajacy(string adres)
    {
        _sluchacz.Prefixes.Add(adres);
        _sluchacz.Start();
        _ = Task.Run(Obsluguj);
    }

    private async Task Obsluguj()
    {
        while (_sluchacz.IsListening)
        {
            HttpListenerContext kontekst;
            try { kontekst = await _sluchacz.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            kontekst.Response.StatusCode = 403;
            kontekst.Response.ContentType = "application/json; charset=utf-8";
            await kontekst.Response.OutputStream.WriteAsync(Odmowa);
            kontekst.Response.Close();
        }
    }

    public void Dispose() => _sluchacz.Close();
}
