/*
 * Keeps UI settings as JSON under local application data. Load falls back to defaults when the
 * file is missing, unreadable or malformed, and TrySave writes a temporary file, then moves it
 * over the old one, reporting failure instead of throwing.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Syribex.Desktop;

internal sealed class DesktopPreferences
{
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRIBEX", "preferences.json");

    public bool SidebarExpanded { get; set; } = true;
    public bool IncomingRingtone { get; set; } = true;
    public bool PrivateNotificationPreview { get; set; }
    // -1 is the Windows default microphone.
    public int Microphone { get; set; } = -1;

    internal static DesktopPreferences Load()
    {
        // A file holding JSON null gives defaults; properties absent from the file keep their
        // initial values.
        try { return JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllBytes(PathName)) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { return new(); }
    }

    internal bool TrySave()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            var temporary = PathName + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this));
            File.Move(temporary, PathName, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("SYRIBEX preferences: {0}", error.GetType().Name);
            return false;
        }
    }
}
