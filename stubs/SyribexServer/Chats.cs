// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// One-to-one chats: conversations, history with message and event cursors, sending, attachments, edits,
// reactions, deletions, clearing, read marks, typing and presence.
namespace SyribexServer;

static class Chats
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/conversations", (HttpContext ctx, State s) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                var rows = (s.Peers.GetValueOrDefault(me.Id) ?? []).Select(peerId =>
                {
                    var peer = s.Users[peerId];
                    var visible = s.PairMessages(me.Id, peerId).Where(m => s.Visible(m, me.Id)).ToList();
                    var read = s.ReadThrough.GetValueOrDefault((me.Id, peerId));
                    var last = visible.LastOrDefault();
                    return (Order: last?.Id ?? 0, Row: new
                    {
                        id = peer.Id, name = peer.Name, username = peer.Username, preview = last is null ? "" : Preview(last),
                        unread = visible.Count(m => m.SenderId == peerId && m.Id > read), last_message_at = last?.CreatedAt ?? 0,
                    });
                });
                return new { conversations = rows.OrderByDescending(r => r.Order).Select(r => r.Row).ToArray() };
            }
        });

        app.MapGet("/messages/search", (HttpContext ctx, State s) =>
        {
            var q = ctx.QueryText("q");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var hits = q.Length == 0 ? [] : (s.Peers.GetValueOrDefault(me.Id) ?? [])
                    .SelectMany(peer => s.PairMessages(me.Id, peer))
                    .Where(m => s.Visible(m, me.Id) && m.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(m => m.Id).Take(50)
                    .Select(m => (Message: m, Peer: s.Users[m.SenderId == me.Id ? m.RecipientId : m.SenderId]))
                    .Select(hit => new { peer_id = hit.Peer.Id, peer_name = hit.Peer.Name, message_id = hit.Message.Id, text = hit.Message.Text })
                    .ToArray();
                return new { hits };
            }
        });

        app.MapPost("/typing", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            var me = ctx.Me();
            lock (s.Gate)
                s.Hub.Push(s.Peer(me, body.Str("peer_id")).Id, new { type = "typing", peer_id = me.Id, typing = body.Bool("typing") ?? false });
            return new { };
        });

        app.MapPost("/presence/heartbeat", (HttpContext ctx, State s) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                me.HeartbeatUntil = DateTimeOffset.UtcNow.AddSeconds(60);
                s.UpdatePresence(me);
            }
            return new { };
        });

        app.MapGet("/conversations/{peer}/messages", (HttpContext ctx, State s, string peer) =>
        {
            var after = ctx.QueryLong("after", 0);
            var eventsAfter = ctx.QueryLong("events_after", 0);
            var me = ctx.Me();
            lock (s.Gate)
            {
                var other = s.Peer(me, peer);
                var all = s.PairMessages(me.Id, other.Id);
                var messages = all.Where(m => m.Id > after && s.Visible(m, me.Id)).Take(200).Select(s.MessageJson).ToArray();
                var events = (s.Events.GetValueOrDefault(State.PairKey(me.Id, other.Id)) ?? [])
                    .Where(e => e.Seq > eventsAfter && (e.Only is null || e.Only == me.Id)
                                && (e.Kind is "hide" or "delete" || s.Visible(s.Messages[e.MessageId], me.Id)))
                    .Select(e => new
                    {
                        seq = e.Seq, message_id = e.MessageId, kind = e.Kind,
                        message = e.Kind is "edit" or "reaction" ? s.MessageJson(s.Messages[e.MessageId]) : null,
                    })
                    .ToArray();
                if (all.LastOrDefault(m => m.SenderId == other.Id) is { } newest)
                    MarkRead(s, me, other, newest.Id);
                return new
                {
                    messages, events, cleared_through = s.Cleared.GetValueOrDefault((me.Id, other.Id)),
                    event_cursor = events.Length > 0 ? events[^1].seq : eventsAfter,
                };
            }
        });

        app.MapPost("/messages", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            return Send(s, ctx.Me(), body.Str("peer_id"), body.Str("text") ?? "", body.Str("client_id"), body.Long("reply_id"), [], null);
        });

        app.MapPost("/messages/attachments", async (HttpContext ctx, State s) =>
        {
            var form = await Wire.ReadFormAsync(ctx);
            var parts = form.Files.GetFiles("file");
            if (parts.Count is < 1 or > 12) throw new ApiError(400, "Можно приложить от 1 до 12 файлов");
            var files = new List<FileData>();
            foreach (var part in parts) files.Add(await FileData.ReadAsync(part, ctx.RequestAborted));
            int? duration = null;
            if (form["duration_ms"].ToString() is { Length: > 0 } durationText)
            {
                duration = int.TryParse(durationText, out var ms) && ms >= 0 ? ms : throw new ApiError(400, "Неверная длительность");
                if (files.Count != 1) throw new ApiError(400, "Голосовое сообщение — это один файл");
            }
            else if (files.Count > 1 && files.Any(f => !f.IsPhoto))
                throw new ApiError(400, "Несколько файлов можно отправить только фотографиями");
            long? reply = form["reply_id"].ToString() is { Length: > 0 } replyText
                ? long.TryParse(replyText, out var id) ? id : throw new ApiError(400, "Неверный reply_id")
                : null;
            return Send(s, ctx.Me(), form["peer_id"].ToString(), form["text"].ToString(), form["client_id"].ToString(), reply, files, duration);
        });

        app.MapPatch("/messages/{id:long}", async (HttpContext ctx, State s, long id) =>
        {
            var text = (await Body.ReadAsync(ctx)).Str("text");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var m = s.VisibleMessage(me, id);
                if (m.SenderId != me.Id) throw new ApiError(403, "Изменить можно только своё сообщение");
                if (string.IsNullOrWhiteSpace(text)) throw new ApiError(400, "Пустое сообщение");
                m.Text = text;
                m.Edited = true;
                s.AddEvent(m, "edit", null);
                return s.MessageJson(m);
            }
        });

        app.MapDelete("/messages/{id:long}", (HttpContext ctx, State s, long id) =>
        {
            var everyone = ctx.QueryBool("everyone") ?? false;
            var me = ctx.Me();
            lock (s.Gate)
            {
                var m = s.VisibleMessage(me, id);
                if (everyone)
                {
                    if (m.SenderId != me.Id) throw new ApiError(403, "Удалить у всех можно только своё сообщение");
                    m.Deleted = true;
                    s.AddEvent(m, "delete", null);
                }
                else
                {
                    m.HiddenFor.Add(me.Id);
                    s.AddEvent(m, "hide", me.Id);
                }
            }
            return new { };
        });

        app.MapPut("/messages/{id:long}/reaction", async (HttpContext ctx, State s, long id) =>
        {
            var emoji = (await Body.ReadAsync(ctx)).Str("emoji");
            var me = ctx.Me();
            if (emoji is { Length: > 16 }) throw new ApiError(400, "Неверная реакция");
            lock (s.Gate)
            {
                var m = s.VisibleMessage(me, id);
                if (string.IsNullOrWhiteSpace(emoji)) m.Reactions.Remove(me.Id);
                else m.Reactions[me.Id] = emoji;
                s.AddEvent(m, "reaction", null);
            }
            return new { };
        });

        app.MapPost("/conversations/{peer}/clear", (HttpContext ctx, State s, string peer) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                var other = s.Peer(me, peer);
                var through = Math.Max(s.Cleared.GetValueOrDefault((me.Id, other.Id)), s.PairMessages(me.Id, other.Id).LastOrDefault()?.Id ?? 0);
                s.Cleared[(me.Id, other.Id)] = through;
                MarkRead(s, me, other, through);
                s.PushSync(me.Id, other.Id);
                return new { cleared_through = through };
            }
        });

        app.MapPost("/conversations/{peer}/read", async (HttpContext ctx, State s, string peer) =>
        {
            var through = (await Body.ReadAsync(ctx)).Long("through") ?? throw new ApiError(400, "Не указано поле through");
            var me = ctx.Me();
            lock (s.Gate) MarkRead(s, me, s.Peer(me, peer), through);
            return new { };
        });

        app.MapGet("/attachments/{id}", (HttpContext ctx, State s, string id) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (!s.Attachments.TryGetValue(id, out var stored) || stored.Message.Deleted)
                    throw new ApiError(404, "Файл не найден");
                if (me.Id != stored.Message.SenderId && me.Id != stored.Message.RecipientId)
                    throw new ApiError(403, "Нет доступа к файлу");
                return Results.Bytes(stored.File.Data, stored.File.Mime);
            }
        });
    }

    static object Send(State s, User me, string? peerId, string text, string? clientId, long? replyId, List<FileData> files, int? duration)
    {
        clientId = string.IsNullOrEmpty(clientId) ? null : clientId;
        var waveform = duration is null ? null : Waveform(files[0].Data);
        lock (s.Gate)
        {
            if (clientId is not null && s.ClientIds.TryGetValue((me.Id, clientId), out var first))
                return s.MessageJson(s.Messages[first]);
            var peer = s.Peer(me, peerId);
            if (files.Count == 0 && string.IsNullOrWhiteSpace(text)) throw new ApiError(400, "Пустое сообщение");
            if (replyId is long reply && !(s.Messages.TryGetValue(reply, out var target)
                    && State.PairKey(target.SenderId, target.RecipientId) == State.PairKey(me.Id, peer.Id) && s.Visible(target, me.Id)))
                throw new ApiError(400, "Сообщение для ответа не найдено");
            var m = new Message(++s.LastMessageId, me.Id, peer.Id, Wire.Now, clientId, replyId, files, duration, waveform) { Text = text };
            s.AddMessage(m);
            var json = s.MessageJson(m);
            s.Hub.Push(me.Id, new { type = "message", message = json });
            s.Hub.Push(peer.Id, new { type = "message", message = json });
            return json;
        }
    }

    static void MarkRead(State s, User me, User peer, long through)
        => s.ReadThrough[(me.Id, peer.Id)] = Math.Max(s.ReadThrough.GetValueOrDefault((me.Id, peer.Id)), through);

    static string Preview(Message m)
        => !string.IsNullOrWhiteSpace(m.Text) ? m.Text
            : m.DurationMs is not null ? "Голосовое сообщение"
            : m.Files[0].IsPhoto ? "Фото"
            : m.Files[0].Name;

    // The stand-in can't decode AAC, so the waveform is the mean absolute byte deviation of 32 slices, scaled to 0–100.
    static int[] Waveform(byte[] data)
        => Enumerable.Range(0, 32).Select(i =>
        {
            var slice = data.AsSpan((int)((long)data.Length * i / 32), (int)((long)data.Length * (i + 1) / 32 - (long)data.Length * i / 32));
            var total = 0L;
            foreach (var b in slice) total += Math.Abs(b - 128);
            return slice.Length == 0 ? 0 : (int)Math.Min(100, total * 100 / (slice.Length * 128L));
        }).ToArray();
}
