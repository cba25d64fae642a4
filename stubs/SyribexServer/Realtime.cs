// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// Realtime fan-out: each user's open WebSockets, each with its own outgoing queue of JSON text frames.
using System.Net.WebSockets;
using System.Text.Json;
using Outbox = System.Threading.Channels.Channel<byte[]>;

namespace SyribexServer;

sealed class Realtime
{
    static readonly byte[] Pong = JsonSerializer.SerializeToUtf8Bytes(new { type = "pong" });
    readonly Dictionary<string, List<Outbox>> _sockets = [];

    public bool IsConnected(string user)
    {
        lock (_sockets) return _sockets.ContainsKey(user);
    }

    public void Push(string user, object payload)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(payload, Wire.Options);
        lock (_sockets)
            foreach (var outbox in _sockets.GetValueOrDefault(user) ?? [])
                outbox.Writer.TryWrite(frame);
    }

    public async Task ServeAsync(HttpContext ctx, State state, CancellationToken stopping)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) throw new ApiError(400, "Нужно WebSocket-соединение");
        var me = ctx.Me();
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var outbox = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        lock (_sockets)
        {
            if (!_sockets.TryGetValue(me.Id, out var list)) _sockets[me.Id] = list = [];
            list.Add(outbox);
        }
        lock (state.Gate) state.UpdatePresence(me);
        using var closing = stopping.Register(() => outbox.Writer.TryComplete());
        var sending = SendAsync(socket, outbox);
        try
        {
            var buffer = new byte[16 * 1024];
            while (true)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    frame.Write(buffer, 0, result.Count);
                    if (frame.Length > 64 * 1024) return;
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Text && IsPing(frame.ToArray()))
                    outbox.Writer.TryWrite(Pong);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            lock (_sockets)
                if (_sockets[me.Id].Remove(outbox) && _sockets[me.Id].Count == 0) _sockets.Remove(me.Id);
            outbox.Writer.TryComplete();
            await sending;
            lock (state.Gate) state.UpdatePresence(me);
        }
    }

    static bool IsPing(byte[] frame)
    {
        try
        {
            using var json = JsonDocument.Parse(frame);
            return json.RootElement.ValueKind == JsonValueKind.Object
                   && json.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                   && type.GetString() == "ping";
        }
        catch (JsonException) { return false; }
    }

    static async Task SendAsync(WebSocket socket, Outbox outbox)
    {
        try
        {
            await foreach (var frame in outbox.Reader.ReadAllAsync())
                await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException) { }
    }
}
