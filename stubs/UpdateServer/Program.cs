// Stand-in for the update server, which can't be had here. It publishes the release folder given as its first
// argument (the new version of the main app's files) at the address given by --urls:
//   dotnet run --project stubs/UpdateServer -- <release folder> --urls http://127.0.0.1:5080
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

var releaseFolder = Path.GetFullPath(args[0]);
var version = FileVersionInfo.GetVersionInfo(Path.Combine(releaseFolder, "ZenveNo.exe")).FileVersion;
var zipStream = new MemoryStream();
ZipFile.CreateFromDirectory(releaseFolder, zipStream);
var zip = zipStream.ToArray();

var app = WebApplication.Create(args[1..]);

app.MapGet("/downloads/pro/ProVersion.json", (HttpRequest request) => Results.Json(new
{
    MainAppVersion = version,
    MainAppDownloadUrl = $"{request.Scheme}://{request.Host}/downloads/pro/MainApp.zip",
}, new JsonSerializerOptions()));

app.MapGet("/downloads/pro/MainApp.zip", () => Results.File(zip, "application/zip"));

app.MapGet("/release-notes.php", () => Results.Content(
    $"<html><body><h1>ZenveNo {version}</h1><p>Release notes of version {version}.</p></body></html>", "text/html"));

app.Run();
