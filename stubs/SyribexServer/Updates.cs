// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// The update folder: version.json computed from the newest SALOM-<x.y.z>-Release-Setup.exe, and the installer with Range support.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SyribexServer;

static partial class Updates
{
    [GeneratedRegex(@"\ASALOM-(\d{1,5}\.\d{1,5}\.\d{1,5})-Release-Setup\.exe\z")]
    private static partial Regex Installer();

    public static void Map(WebApplication app)
    {
        app.MapGet("/updates/version.json", async (ServerOptions options, CancellationToken cancel) =>
        {
            var newest = (Directory.Exists(options.Updates) ? new DirectoryInfo(options.Updates).EnumerateFiles() : [])
                .Select(file => (File: file, Match: Installer().Match(file.Name)))
                .Where(x => x.Match.Success)
                .OrderByDescending(x => Version.Parse(x.Match.Groups[1].Value)).Select(x => x.File).FirstOrDefault()
                ?? throw new ApiError(404, "Обновлений пока нет");
            await using var input = newest.OpenRead();
            var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancel));
            return new { windowsFile = newest.Name, windowsSha256 = sha, windowsSize = input.Length };
        });

        app.MapGet("/updates/{file}", (ServerOptions options, string file) =>
        {
            var path = Path.Combine(options.Updates, file);
            if (!Installer().IsMatch(file) || !File.Exists(path)) throw new ApiError(404, "Файл обновления не найден");
            return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
        });
    }
}
