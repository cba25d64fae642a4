/*
 * Checks a release server for a new Windows installer, downloads it with resume support, and
 * verifies it before returning its path. CheckAsync fetches a size-capped manifest, and Parse
 * validates the file name, version, size and SHA-256 into a DesktopRelease. DownloadAsync resumes
 * from a .part file through an HTTP Range request, and it renames the file only after MatchesAsync
 * confirms the length and hash. The server root comes from the SYRIBEX_UPDATES environment
 * variable when that is set and non-empty.
 */
namespace Syribex.Desktop;

internal sealed class DesktopUpdates(HttpClient http)
{
    private readonly HttpClient _http = http;
    internal static readonly Uri Origin = new(Environment.GetEnvironmentVariable("SYRIBEX_UPDATES") is { Length: > 0 } origin ? origin : "https://updates.example/syribex/");
    /// <summary>
    /// The shared client follows no redirects and keeps no cookies, so a 3xx reply fails the status
    /// checks below. Each send is limited to 30 seconds.
    /// </summary>
    private static readonly HttpClient OfficialHttp = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    }) { Timeout = TimeSpan.FromSeconds(30) };
    internal static readonly DesktopUpdates Official = new(OfficialHttp);

    internal async Task<DesktopRelease?> CheckAsync(CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Origin, "version.json"))
        {
            Headers = { CacheControl = new() { NoCache = true, NoStore = true } }
        };
        using var response = await _http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException("Сервер обновлений недоступен.");
        // Reading the body gets its own 20-second limit, linked to the caller's token, because the
        // headers have already arrived.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        // The buffer is one byte larger than 32 KiB. If the read fills all 32,769 bytes, the
        // manifest is over the 32,768-byte cap and is rejected instead of parsed.
        var buffer = new byte[32 * 1024 + 1];
        int count = await input.ReadAtLeastAsync(buffer.AsMemory(), buffer.Length,
            throwOnEndOfStream: false, deadline.Token);
        if (count == buffer.Length) throw new InvalidDataException("Манифест обновлений слишком большой.");
        return Parse(buffer.AsMemory(0, count));
    }

    internal static DesktopRelease Parse(ReadOnlyMemory<byte> json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        string file = root.GetProperty("windowsFile").GetString() ?? "";
        // The name must match this installer pattern exactly, with a three-part version of 1 to 5
        // digits per part. The whole-string anchors keep path separators out of the name that
        // DownloadUri later resolves.
        var match = System.Text.RegularExpressions.Regex.Match(file,
            @"\ASALOM-(\d{1,5}\.\d{1,5}\.\d{1,5})-(?:Release|CallFix|AllowCookie)-Setup\.exe\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
            | System.Text.RegularExpressions.RegexOptions.NonBacktracking);
        string sha = root.GetProperty("windowsSha256").GetString() ?? "";
        long size = root.GetProperty("windowsSize").GetInt64();
        // Sizes outside 1,000,000 to 512,000,000 bytes are rejected, as are hashes that are not 64
        // hex characters. A valid hash becomes a 32-byte array.
        if (!match.Success || !Version.TryParse(match.Groups[1].Value, out Version? version)
            || size is < 1_000_000 or > 512_000_000 || sha.Length != 64
            || !sha.All(Uri.IsHexDigit))
            throw new InvalidDataException("Сервер вернул неверные сведения об обновлении Windows.");
        return new DesktopRelease(version, file, size, Convert.FromHexString(sha));
    }

    internal async Task<string> DownloadAsync(DesktopRelease release, string folder,
        IProgress<int> progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(folder);
        string sha = Convert.ToHexString(release.Sha256);
        // Naming the file after the expected hash keeps releases apart and lets a repeated call
        // reuse an already verified file.
        string installer = Path.Combine(folder, $"SYRIBEX-update-{sha}.exe");
        string partial = installer + ".part";
        if (File.Exists(installer) && await MatchesAsync(installer, release, cancellation))
        {
            progress.Report(100);
            return installer;
        }
        // An existing partial file longer than the release cannot be a prefix of it, so it is
        // discarded. A partial file of exactly the release size skips the request and goes
        // straight to verification.
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (offset > release.Size)
        {
            File.Delete(partial);
            offset = 0;
        }
        if (offset < release.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadUri);
            request.Headers.AcceptEncoding.ParseAdd("identity");
            if (offset > 0) request.Headers.Range = new(offset, null);
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellation);
            switch (response.StatusCode)
            {
                // A plain 200 means the server ignored the range. Writing restarts from zero, and
                // FileMode.Create below truncates the partial file.
                case System.Net.HttpStatusCode.OK:
                    offset = 0;
                    break;
                case System.Net.HttpStatusCode.PartialContent:
                    // For example, a release of 10,000,000 bytes with a 4,000,000-byte partial
                    // file expects bytes 4000000-9999999/10000000. Any other range is rejected.
                    var range = response.Content.Headers.ContentRange;
                    if (range?.Unit != "bytes" || range.From != offset
                        || range.To != release.Size - 1 || range.Length != release.Size)
                        throw new InvalidDataException("Сервер вернул неверный диапазон обновления.");
                    break;
            }
            if (response.StatusCode is not (System.Net.HttpStatusCode.OK
                or System.Net.HttpStatusCode.PartialContent))
                throw new HttpRequestException("Скачать обновление не удалось.");
            // Any encoding other than identity fails before anything is written. So does a
            // Content-Length other than the bytes still missing, which is 6,000,000 in the example
            // above.
            if (response.Content.Headers.ContentEncoding.Any(
                    value => !value.Equals("identity", StringComparison.OrdinalIgnoreCase))
                || response.Content.Headers.ContentLength is { } responseSize
                && responseSize != release.Size - offset)
                throw new InvalidDataException("Размер скачиваемого обновления не совпадает с указанным.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            byte[] buffer = new byte[64 * 1024];
            int lastProgress = (int)(offset * 100 / release.Size);
            progress.Report(lastProgress);
            await using var output = new FileStream(partial,
                offset == 0 ? FileMode.Create : FileMode.Append,
                FileAccess.Write, FileShare.None, buffer.Length, useAsync: true);
            while (offset < release.Size)
            {
                // The 35-second timer restarts before every read, so it limits a stalled read
                // rather than the whole download. Writes use only the caller's token.
                deadline.CancelAfter(TimeSpan.FromSeconds(35));
                // Each read is capped at the bytes still missing, so the partial file never grows
                // past release.Size.
                int count = await input.ReadAsync(buffer.AsMemory(0,
                    (int)Math.Min(buffer.Length, release.Size - offset)), deadline.Token);
                if (count == 0) throw new HttpRequestException("Скачивание прервалось. Повтори, чтобы продолжить.");
                await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                offset += count;
                int percentage = (int)(offset * 100 / release.Size);
                if (percentage != lastProgress)
                {
                    progress.Report(percentage);
                    lastProgress = percentage;
                }
            }
        }
        if (!await MatchesAsync(partial, release, cancellation))
        {
            File.Delete(partial);
            throw new InvalidDataException("Проверка SHA-256 не прошла. Скачай обновление заново.");
        }
        // A cancellation caught here leaves the verified partial file in place. The next call then
        // finds it complete and only rehashes and renames it.
        cancellation.ThrowIfCancellationRequested();
        File.Move(partial, installer, overwrite: true);
        progress.Report(100);
        // Removes installers and leftover partial files from other releases. Files that cannot be
        // deleted are left for a later run.
        foreach (string old in Directory.EnumerateFiles(folder, "SYRIBEX-update*"))
        {
            if (old.Equals(installer, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return installer;
    }

    private static async Task<bool> MatchesAsync(string path, DesktopRelease release,
        CancellationToken cancellation)
    {
        await using var input = File.OpenRead(path);
        // The length check runs first, so a file of the wrong size is never hashed. The hash
        // comparison takes constant time.
        return input.Length == release.Size
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                await System.Security.Cryptography.SHA256.HashDataAsync(input, cancellation),
                release.Sha256);
    }
}

internal sealed record DesktopRelease(Version Version, string File, long Size, byte[] Sha256)
{
    internal Uri DownloadUri => new(DesktopUpdates.Origin, File);
}
