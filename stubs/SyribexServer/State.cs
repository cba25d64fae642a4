// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// The in-memory state of one app instance, guarded by one lock, and the small helpers every route uses.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Microsoft.AspNetCore.StaticFiles;

namespace SyribexServer;

sealed record User(string Id, string? Email, string Username, string Name)
{
    public DateTimeOffset HeartbeatUntil;
    public bool Online;
}

sealed record FileData(string Id, string Name, string Mime, byte[] Data)
{
    static readonly FileExtensionContentTypeProvider Types = new();
    public bool IsPhoto => Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public static async Task<FileData> ReadAsync(IFormFile part, CancellationToken cancel)
    {
        var name = Path.GetFileName(part.FileName).Trim();
        if (name.Length == 0) name = "file";
        var mime = part.ContentType;
        if (string.IsNullOrWhiteSpace(mime) || mime == "application/octet-stream")
            mime = Types.TryGetContentType(name, out var guessed) ? guessed : "application/octet-stream";
        using var buffer = new MemoryStream();
        await part.CopyToAsync(buffer, cancel);
        return new(Guid.NewGuid().ToString(), name, mime, buffer.ToArray());
    }
}

sealed record Message(long Id, string SenderId, string RecipientId, long CreatedAt, string? ClientId, long? ReplyId,
    List<FileData> Files, int? DurationMs, int[]? Waveform)
{
    public string Text = "";
    public bool Edited, Deleted;
    public readonly HashSet<string> HiddenFor = [];
    public readonly Dictionary<string, string> Reactions = [];
}

sealed record ChatEvent(long Seq, long MessageId, string Kind, string? Only);

sealed record Call(string Id, string CallerId, string CalleeId, string Mode)
{
    public string State = "ringing";
    public DateTimeOffset Deadline;
}

sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status => status;
}

static class Wire
{
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string NewId() => Guid.NewGuid().ToString();
    public static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    public static Task WriteError(HttpContext ctx, int status, string message)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { error = message }, Options);
    }

    public static User Me(this HttpContext ctx) => (User)ctx.Items[typeof(User)]!;

    public static long QueryLong(this HttpContext ctx, string name, long fallback)
    {
        var value = ctx.Request.Query[name].ToString();
        if (value.Length == 0) return fallback;
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number : throw new ApiError(400, $"Неверный параметр {name}");
    }

    public static int QueryInt(this HttpContext ctx, string name, int fallback)
        => (int)Math.Min(int.MaxValue, ctx.QueryLong(name, fallback));

    public static bool? QueryBool(this HttpContext ctx, string name)
    {
        var value = ctx.Request.Query[name].ToString();
        if (value.Length == 0) return null;
        return bool.TryParse(value, out var flag) ? flag : throw new ApiError(400, $"Неверный параметр {name}");
    }

    public static string QueryText(this HttpContext ctx, string name) => ctx.Request.Query[name].ToString().Trim();

    public static async Task<IFormCollection> ReadFormAsync(HttpContext ctx)
    {
        if (!ctx.Request.HasFormContentType) throw new ApiError(400, "Ожидается multipart/form-data");
        return await ctx.Request.ReadFormAsync(ctx.RequestAborted);
    }
}

sealed class Body(JsonElement root)
{
    public static async Task<Body> ReadAsync(HttpContext ctx)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(ctx.Request.Body, default, ctx.RequestAborted);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ApiError(400, "Ожидается JSON-объект");
            return new(document.RootElement.Clone());
        }
        catch (JsonException) { throw new ApiError(400, "Неверный JSON в запросе"); }
    }

    public JsonElement? Raw(string name) => root.TryGetProperty(name, out var value) ? value : null;
    public string? Str(string name) => Raw(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
    public bool? Bool(string name) => Raw(name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : null;

    public long? Long(string name) => Raw(name) switch
    {
        { ValueKind: JsonValueKind.Number } value when value.TryGetInt64(out var number) => number,
        { ValueKind: JsonValueKind.String } value when long.TryParse(value.GetString(), CultureInfo.InvariantCulture, out var number) => number,
        null or { ValueKind: JsonValueKind.Null } => null,
        _ => throw new ApiError(400, $"Неверное поле {name}"),
    };
}

sealed class State(ServerOptions options, Realtime hub)
{
    public readonly object Gate = new();
    public readonly ServerOptions Options = options;
    public readonly Realtime Hub = hub;
    public readonly Dictionary<string, User> Users = [];
    public readonly Dictionary<string, string> Sessions = [];
    public readonly Dictionary<string, (string Code, DateTimeOffset Until)> EmailCodes = [];
    public readonly Dictionary<string, (string Email, DateTimeOffset Until)> Tickets = [];
    public readonly Dictionary<long, Message> Messages = [];
    public readonly Dictionary<string, List<Message>> Pairs = [];
    public readonly Dictionary<string, List<ChatEvent>> Events = [];
    public readonly Dictionary<string, HashSet<string>> Peers = [];
    public readonly Dictionary<(string Me, string Peer), long> Cleared = [], ReadThrough = [];
    public readonly Dictionary<(string Sender, string ClientId), long> ClientIds = [];
    public readonly Dictionary<string, (FileData File, Message Message)> Attachments = [];
    public readonly Dictionary<string, Call> Calls = [];
    public readonly Dictionary<string, Channel> Channels = [];
    public readonly Dictionary<string, Post> Posts = [];
    public readonly Dictionary<string, Group> Groups = [];
    public long LastMessageId, LastSeq;

    public User? Authenticate(string header)
    {
        const string scheme = "Bearer ";
        if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return null;
        lock (Gate)
            return Sessions.TryGetValue(header[scheme.Length..].Trim(), out var id) ? Users[id] : null;
    }

    public object NewSession(User user)
    {
        var token = Wire.Token();
        Sessions[token] = user.Id;
        return new { token, profile_id = user.Id };
    }

    public User UserById(string? id)
        => id is not null && Users.TryGetValue(id, out var user) ? user : throw new ApiError(404, "Пользователь не найден");

    public User Peer(User me, string? id)
    {
        var peer = UserById(id);
        return peer.Id != me.Id ? peer : throw new ApiError(400, "Нельзя написать самому себе");
    }

    public static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    public List<Message> PairMessages(string a, string b) => Pairs.GetValueOrDefault(PairKey(a, b)) ?? [];

    public bool Visible(Message m, string viewer)
        => !m.Deleted && !m.HiddenFor.Contains(viewer)
           && m.Id > Cleared.GetValueOrDefault((viewer, m.SenderId == viewer ? m.RecipientId : m.SenderId));

    public Message VisibleMessage(User me, long id)
        => Messages.TryGetValue(id, out var m) && (m.SenderId == me.Id || m.RecipientId == me.Id) && Visible(m, me.Id)
            ? m : throw new ApiError(404, "Сообщение не найдено");

    public void AddMessage(Message m)
    {
        Messages[m.Id] = m;
        var key = PairKey(m.SenderId, m.RecipientId);
        if (!Pairs.TryGetValue(key, out var list)) Pairs[key] = list = [];
        list.Add(m);
        if (m.ClientId is { Length: > 0 } clientId) ClientIds[(m.SenderId, clientId)] = m.Id;
        foreach (var file in m.Files) Attachments[file.Id] = (file, m);
        foreach (var (a, b) in new[] { (m.SenderId, m.RecipientId), (m.RecipientId, m.SenderId) })
        {
            if (!Peers.TryGetValue(a, out var set)) Peers[a] = set = [];
            set.Add(b);
        }
    }

    public void AddEvent(Message m, string kind, string? only)
    {
        var key = PairKey(m.SenderId, m.RecipientId);
        if (!Events.TryGetValue(key, out var list)) Events[key] = list = [];
        list.Add(new(++LastSeq, m.Id, kind, only));
        PushSync(m.SenderId, m.RecipientId);
    }

    public void PushSync(string a, string b)
    {
        Hub.Push(a, new { type = "sync", peer_id = b });
        Hub.Push(b, new { type = "sync", peer_id = a });
    }

    public object MessageJson(Message m)
    {
        object? reply = null;
        if (m.ReplyId is long replyId && Messages.TryGetValue(replyId, out var target))
            reply = new { id = target.Id, text = target.Deleted ? "" : target.Text, sender_id = target.SenderId };
        return new
        {
            id = m.Id, sender_id = m.SenderId, recipient_id = m.RecipientId, text = m.Text,
            created_at = m.CreatedAt, client_id = m.ClientId, edited = m.Edited, reply,
            attachment = m.Files.Count > 0 ? FileJson(m.Files[0]) : null,
            album = m.Files.Count > 1 ? m.Files.Select(FileJson).ToArray() : null,
            voice = m.DurationMs is int duration ? new { duration_ms = duration, waveform = m.Waveform } : null,
            reactions = m.Reactions,
        };
    }

    static object FileJson(FileData file) => new { id = file.Id, name = file.Name, mime = file.Mime };

    public void UpdatePresence(User user)
    {
        var online = Hub.IsConnected(user.Id) || user.HeartbeatUntil > DateTimeOffset.UtcNow;
        if (online == user.Online) return;
        user.Online = online;
        foreach (var peer in Peers.GetValueOrDefault(user.Id) ?? [])
            Hub.Push(peer, new { type = "presence", peer_id = user.Id, online });
    }

    public void SetCallState(Call call, string state, DateTimeOffset deadline = default)
    {
        call.State = state;
        call.Deadline = deadline;
        foreach (var party in new[] { call.CallerId, call.CalleeId })
            Hub.Push(party, new { type = "call_state", call_id = call.Id, state });
    }

    public void ExpireCall(Call call)
    {
        if (DateTimeOffset.UtcNow < call.Deadline) return;
        if (call.State == "ringing") SetCallState(call, "missed");
        else if (call.State == "accepted") SetCallState(call, "ended");
    }

    public void Tick()
    {
        lock (Gate)
        {
            foreach (var user in Users.Values) UpdatePresence(user);
            foreach (var call in Calls.Values) ExpireCall(call);
        }
    }
}

sealed class Ticker(State state) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await timer.WaitForNextTickAsync(stopping)) state.Tick();
        }
        catch (OperationCanceledException) { }
    }
}
