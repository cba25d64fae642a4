/*
 * Largest photo size in bytes: 25 MiB, that is 26,214,400.
 */
namespace Syribex.Desktop;

internal static class FileLimits
{
    internal const long MaxPhotoBytes = 25L * 1024 * 1024;
}
