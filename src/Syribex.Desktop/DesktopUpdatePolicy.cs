/*
 * Compares desktop build versions to decide whether an available build is newer.
 */
using System.Text.Json;

namespace Syribex.Desktop;

internal readonly record struct DesktopBuildVersion(Version Number, string? ProductVersion)
{
    internal string Display => ProductVersion?.Split('+', 2)[0] ?? Number.ToString();

    /// <summary>
    /// With equal numbers, a release without '-' in Display beats an installed prerelease.
    /// </summary>
    internal bool IsNewerThan(DesktopBuildVersion installed) =>
        Number > installed.Number ||
        (Number == installed.Number && !Display.Contains('-') && installed.Display.Contains('-'));
}
