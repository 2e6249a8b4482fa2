// Zastępczy serwer licencji: uruchomienie z adresem pętli zwrotnej jako argumentem.
using SerwerLicencji;

var adres = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/";
using var serwer = new SerwerOdmawiajacy(adres);
Console.WriteLine($"Zastępczy serwer licencji pod {adres} - odmawia każdemu zapytaniu. Ctrl+C kończy.");
var koniec = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; koniec.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => koniec.TrySetResult();
await koniec.Task;
