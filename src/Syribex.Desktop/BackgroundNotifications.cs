/*
 * Keeps a realtime connection open in the hidden process and shows a toast for each new message
 * from someone else, until the named stop event is signaled. RunAsync turns that event into a
 * cancellation token. ReceiveAsync connects, reads events and reconnects with a doubling delay,
 * while PingAsync keeps the socket busy. DesktopMessageToast builds the toast; its buttons carry
 * the owner, action and message arguments that App reads when a button is clicked.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Syribex.Desktop;

internal static class BackgroundNotifications
{
    internal static async Task RunAsync(EventWaitHandle stop)
    {
        // An event already signaled means a window process owns the work, so nothing starts.
        if (stop.WaitOne(0)) return;
        using var cancellation = new CancellationTokenSource();
        // The callback fires once and may race the disposal of the token source, so
        // ObjectDisposedException is ignored.
        var wait = ThreadPool.RegisterWaitForSingleObject(stop, (_, _) => {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }, null, Timeout.Infinite, true);
        try {
            await ReceiveAsync(cancellation.Token);
        }
        finally {
            wait.Unregister(null);
        }
    }

    private static async Task ReceiveAsync(CancellationToken cancellation)
    {
        var client = new DesktopClient();
        if (!client.HasSession) return;
        // Message ids are remembered across reconnects so a replayed message is not shown twice.
        var seen = new RecentNotificationIds();
        var preferences = DesktopPreferences.Load();
        var delay = 1;
        while (!cancellation.IsCancellationRequested) {
            try {
                using var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // Connecting may take 15 seconds; once connected, the timer is cleared but the
                // link to the stop token stays.
                connectionTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                using var socket = await client.ConnectRealtimeAsync("*", connectionTimeout.Token);
                connectionTimeout.CancelAfter(Timeout.InfiniteTimeSpan);
                using var pingStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                var keepAlive = PingAsync(socket, pingStop.Token);
                try {
                    while (socket.State == WebSocketState.Open) {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                        // With pings every 20 seconds, 55 seconds without an event is treated as a
                        // dead link. The resulting cancellation is not the stop token's, so it
                        // goes to the general catch and triggers a reconnect.
                        timeout.CancelAfter(TimeSpan.FromSeconds(55));
                        using var document = await client.ReceiveRealtimeEventAsync(socket, timeout.Token);
                        if (document is null) break;
                        // Any received event resets the backoff to one second.
                        delay = 1;
                        var root = document.RootElement;
                        if (!root.TryGetProperty("type", out var kind) || kind.GetString() != "message" || !root.TryGetProperty("message", out var payload)) continue;
                        var message = client.ParseRealtimeMessage(payload);
                        if (message.IsMine || !Guid.TryParse(payload.GetProperty("sender_id").GetString(), out var peer) || !seen.Add(message.Id)) continue;
                        // With the privacy preference on, the body shows the generic title instead
                        // of the message text.
                        var preview = preferences.PrivateNotificationPreview ? "Новое сообщение" : message.Preview;
                        DesktopMessageToast.TryShow(message.Id, peer.ToString(), "Новое сообщение", preview, client.NotificationOwner);
                    }
                }
                finally {
                    // Pinging stops before the socket is disposed, and awaiting it surfaces any
                    // send error to the reconnect catch.
                    await pingStop.CancelAsync();
                    try { await keepAlive; }
                    catch (OperationCanceledException) when (pingStop.IsCancellationRequested) { }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception) {
                System.Diagnostics.Trace.TraceWarning("SYRIBEX background reconnect: {0}", exception.GetType().Name);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(delay), cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            // Delays run 1, 2, 4, 8, 16 seconds and then stay at 30, since 16 doubled is capped.
            delay = Math.Min(30, delay * 2);
        }
    }

    private static async Task PingAsync(ClientWebSocket socket, CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        // The loop ends once the socket leaves the Open state, and cancellation surfaces as an
        // exception from the tick wait.
        while (await timer.WaitForNextTickAsync(cancellation) && socket.State == WebSocketState.Open)
            await socket.SendAsync("{\"type\":\"ping\"}"u8.ToArray(), WebSocketMessageType.Text, true, cancellation);
    }
}

internal static class DesktopMessageToast
{
    internal static bool TryShow(long messageId, string peerId, string title, string body, string owner)
    {
        try {
            var builder = new ToastContentBuilder().AddArgument("peer", peerId).AddText("Zalribex · " + title)
                .AddText(body.Length > 110 ? body[..110] + "…" : body);
            // Action buttons need GUIDs for both owner and peer; otherwise the toast only opens
            // the chat.
            if (Guid.TryParse(owner, out var ownerId) && Guid.TryParse(peerId, out var peer)) {
                var muted = DesktopNotificationActions.Muted(ownerId, peer);
                builder.AddInputTextBox("reply", placeHolderContent: "Написать ответ")
                    .AddButton(Action(messageId, ownerId, "Ответить", "reply").SetTextBoxId("reply"))
                    .AddButton(Action(messageId, ownerId, "Прочитано", "read"))
                    .AddButton(Action(messageId, ownerId, muted ? "Включить звук" : "Без звука", "mute"));
                if (muted) builder.AddAudio(new ToastAudio { Silent = true });
            }
            builder.Show(notification => {
                // Using the message id as tag in a fixed group lets the toast be found again by
                // that id.
                notification.Tag = messageId.ToString();
                notification.Group = "messages";
            });
            return true;
        }
        catch (Exception exception) {
            System.Diagnostics.Trace.TraceWarning("SYRIBEX toast failed: {0}", exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Each button carries a fresh request id, and a background activation delivers the click with
    /// its action argument without opening a window.
    /// </summary>
    private static ToastButton Action(long messageId, Guid ownerId, string text, string action)
        => new ToastButton().SetContent(text).AddArgument("owner", ownerId.ToString()).AddArgument("action", action)
            .AddArgument("message", messageId.ToString()).AddArgument("request", Guid.NewGuid().ToString()).SetBackgroundActivation();

}
