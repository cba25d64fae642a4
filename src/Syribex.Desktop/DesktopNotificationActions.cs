/*
 * Carries out the reply, read and mute buttons of a message toast after checking that its owner
 * argument equals the profile of the session on this machine. A missing or unparsable owner, no
 * session, or another account means nothing happens. Mute is kept per owner as a text file of peer
 * ids, toggled here and read by Muted.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace Syribex.Desktop;

// The buttons of a message toast; they act only for the account that the toast was shown to.
internal static class DesktopNotificationActions
{
    /// <summary>
    /// The file name uses the owner in 32-hex-digit form; the peer ids inside use the hyphenated
    /// form, which Muted compares the same way.
    /// </summary>
    private static string MutedPath(Guid owner) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRIBEX", $"muted-{owner:N}.txt");

    internal static async Task HandleAsync(ToastArguments arguments, ToastNotificationActivatedEventArgsCompat activation,
        Guid peer, string action)
    {
        var client = new DesktopClient();
        if (!arguments.TryGetValue("owner", out var ownerText) || !Guid.TryParse(ownerText, out var owner)
            || !Guid.TryParse(client.NotificationOwner, out var current) || owner != current) return;
        switch (action)
        {
            // Reply acts only when the toast's text box holds non-blank text, which is sent
            // trimmed.
            case "reply" when activation.UserInput.TryGetValue("reply", out var input) && input is string text
                && !string.IsNullOrWhiteSpace(text):
                // The toast's request id is the client id, so a repeated activation sends once.
                await client.SendAsync(new ChatItem(peer.ToString(), "", "", ""), text.Trim(), null,
                    Guid.Parse(arguments.Get("request")));
                break;
            case "read":
                await client.MarkReadAsync(peer.ToString(), long.Parse(arguments.Get("message")));
                break;
            case "mute":
                var path = MutedPath(owner);
                var muted = File.Exists(path) ? File.ReadAllLines(path).ToHashSet() : [];
                // Toggles the peer: a listed peer is removed, an unlisted one added.
                if (!muted.Remove(peer.ToString())) muted.Add(peer.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllLines(path, muted);
                break;
        }
    }

    internal static bool Muted(Guid owner, Guid peer)
    {
        var path = MutedPath(owner);
        // A file that cannot be read counts as not muted.
        try { return File.Exists(path) && File.ReadAllLines(path).Contains(peer.ToString()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// This toast carries only the peer argument, no owner.
    /// </summary>
    internal static void ShowError(Guid peer)
        => new ToastContentBuilder().AddArgument("peer", peer.ToString()).AddText("Салом")
            .AddText("Не удалось выполнить действие. Открой чат и попробуй ещё раз.").Show();
}
