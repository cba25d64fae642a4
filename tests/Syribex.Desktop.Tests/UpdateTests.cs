/*
 * Tests the desktop updater against a shared server fixture. Each test writes a random
 * 1,500,000-byte installer into the fixture's update folder and has the official updater check for
 * it. It then downloads into a temporary folder that is created per test instance and deleted by
 * Dispose. The cases cover a full download and its reuse, resuming a half-written .part file,
 * rejecting a full-size .part with wrong bytes, and the limits of manifest parsing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Syribex.Desktop.Tests;

[Collection("server")]
public sealed class UpdateTests(ServerFixture server) : IDisposable
{
    private readonly DirectoryInfo _downloads = Directory.CreateTempSubdirectory("syribex-downloads-");

    public void Dispose() => _downloads.Delete(true);

    private async Task<(DesktopRelease Release, byte[] Installer)> PublishAsync()
    {
        var installer = RandomNumberGenerator.GetBytes(1_500_000);
        // The name carries the version 9.1.2 that the check is expected to report.
        await File.WriteAllBytesAsync(Path.Combine(server.Updates, "SALOM-9.1.2-Release-Setup.exe"), installer);
        return ((await DesktopUpdates.Official.CheckAsync(default))!, installer);
    }

    /// <summary>
    /// The expected final path is keyed by the hex SHA-256, so a later download of the same release
    /// finds the finished file.
    /// </summary>
    private string Installer(DesktopRelease release) => Path.Combine(_downloads.FullName, $"SYRIBEX-update-{Convert.ToHexString(release.Sha256)}.exe");

    [Fact]
    public async Task TheCheckFindsTheReleaseAndTheDownloadIsVerified()
    {
        var (release, installer) = await PublishAsync();
        Assert.Equal((new Version(9, 1, 2), "SALOM-9.1.2-Release-Setup.exe", installer.LongLength), (release.Version, release.File, release.Size));
        Assert.Equal(SHA256.HashData(installer), release.Sha256);
        var progress = new ProgressLog();
        var path = await DesktopUpdates.Official.DownloadAsync(release, _downloads.FullName, progress, default);
        Assert.Equal(Installer(release), path);
        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Values.Last());
        Assert.False(File.Exists(path + ".part"));

        var again = new ProgressLog();
        Assert.Equal(path, await DesktopUpdates.Official.DownloadAsync(release, _downloads.FullName, again, default));
        // A second download of a finished file only reports 100.
        Assert.Equal([100], again.Values);
    }

    [Fact]
    public async Task AnInterruptedDownloadResumesWithARange()
    {
        var (release, installer) = await PublishAsync();
        // 750,000 of 1,500,000 bytes leaves the download half done, so the first progress value
        // reported is 50.
        File.WriteAllBytes(Installer(release) + ".part", installer[..750_000]);
        var progress = new ProgressLog();
        var path = await DesktopUpdates.Official.DownloadAsync(release, _downloads.FullName, progress, default);
        Assert.Equal(50, progress.Values[0]);
        Assert.Equal(installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task AWholePartWithOtherBytesFailsTheCheckAndIsDeleted()
    {
        var (release, _) = await PublishAsync();
        // A .part of full length but all zeros fails the SHA-256 check, and both it and the final
        // file must be gone afterwards.
        File.WriteAllBytes(Installer(release) + ".part", new byte[release.Size]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            DesktopUpdates.Official.DownloadAsync(release, _downloads.FullName, new ProgressLog(), default));
        Assert.False(File.Exists(Installer(release) + ".part"));
        Assert.False(File.Exists(Installer(release)));
    }

    [Fact]
    public void ParseRefusesABadNameSizeOrHash()
    {
        string Manifest(string file = "SALOM-1.2.3-Release-Setup.exe", long size = 2_000_000, string? sha = null)
            => $$"""{"windowsFile":"{{file}}","windowsSha256":"{{sha ?? new string('a', 64)}}","windowsSize":{{size}}}""";
        var release = DesktopUpdates.Parse(Encoding.UTF8.GetBytes(Manifest()));
        // 64 hex characters decode to 32 bytes.
        Assert.Equal((new Version(1, 2, 3), 2_000_000L, 32), (release.Version, release.Size, release.Sha256.Length));
        Assert.Equal(new Uri(DesktopUpdates.Origin, "SALOM-1.2.3-Release-Setup.exe"), release.DownloadUri);
        // The bad cases are an added extension, a parent-directory prefix, sizes 999,999 and
        // 512,000,001, a 63-character hash, and a 64-character hash with a non-hex letter.
        foreach (var bad in new[]
        {
            Manifest(file: "SALOM-1.2.3-Release-Setup.exe.bat"), Manifest(file: "../SALOM-1.2.3-Release-Setup.exe"),
            Manifest(size: 999_999), Manifest(size: 512_000_001), Manifest(sha: new string('a', 63)), Manifest(sha: new string('g', 64))
        })
            Assert.Throws<InvalidDataException>(() => DesktopUpdates.Parse(Encoding.UTF8.GetBytes(bad)));
    }
}
