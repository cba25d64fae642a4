/*
 * Talks to the Syribex server over HTTP and a WebSocket, mapping its JSON onto the app's chat,
 * call, channel and group types. Most HTTP calls go through ExchangeAsync, which takes the bearer
 * header from Request, sends a JSON body or given content, turns a failed status into an
 * HttpRequestException via FailureAsync and parses the reply; downloads share Request and
 * FailureAsync but stream to disk. The shared state is _token and _profileId: read from
 * SessionVault at construction, set by Accept after email or Google sign-in, cleared by SignOut.
 * The profile id also marks the user's own messages and reactions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Syribex.Desktop;

/// <summary>The client of the Syribex server: the session, chats, realtime, calls, channels and groups.</summary>
internal sealed class DesktopClient
{
    internal sealed record GroupInfo(string Id, string Title, int Members, string MyRole);
    internal sealed record GroupMessageInfo(string Id, bool Mine, string SenderName, string Text, string ReactionSummary);
    internal sealed record MessageHit(string PeerId, string PeerName, string Text);

    /// <summary>
    /// Request paths are relative and resolve against BaseAddress by URI rules: under the default
    /// they land below api/, while a base given without a trailing slash has its last segment
    /// replaced by the path.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Set together by Accept and cleared together by SignOut and by the constructor; while null,
    /// requests carry no Authorization header.
    /// </summary>
    private string? _token;
    private string? _profileId;

    internal DesktopClient()
    {
        // SYRIBEX_SERVER, when not blank, replaces the default server address; it must be an
        // absolute URI or the Uri constructor throws.
        var server = Environment.GetEnvironmentVariable("SYRIBEX_SERVER");
        _http = new HttpClient { BaseAddress = new Uri(string.IsNullOrWhiteSpace(server) ? "https://syribex.example/api/" : server) };
        (_token, _profileId) = SessionVault.Read();
        // A stored session missing either value is dropped entirely, so HasSession is true only
        // when both were read.
        if (string.IsNullOrWhiteSpace(_token) || string.IsNullOrWhiteSpace(_profileId)) _token = _profileId = null;
    }

    internal bool HasSession => _token is not null;
    internal string? ProfileId => _profileId;
    /// <summary>
    /// Downloads compare the caller's scope to this, so a fetch started for one profile is refused
    /// after a switch to another.
    /// </summary>
    internal string? PhotoCacheScope => _profileId;
    /// <summary>
    /// Empty when signed out, which no Guid parses, so toast actions then do nothing.
    /// </summary>
    internal string NotificationOwner => _profileId ?? "";

    /// <summary>
    /// Only a 401 signs out before rethrowing; network errors and other statuses propagate and
    /// leave the stored session in place.
    /// </summary>
    internal async Task ValidateSessionAsync()
    {
        try { using var _ = await ExchangeAsync(HttpMethod.Get, "auth/session"); }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            SignOut();
            throw;
        }
    }

    /// <summary>
    /// The reply document is the caller's to dispose; step is appended unescaped to auth/email/.
    /// </summary>
    internal Task<JsonDocument> EmailAsync(string step, object body) => ExchangeAsync(HttpMethod.Post, "auth/email/" + step, body);

    /// <summary>
    /// Only a reply carrying token and profile_id can be accepted; for one without them GetProperty
    /// throws KeyNotFoundException.
    /// </summary>
    internal void AcceptEmail(JsonDocument document) => Accept(document.RootElement);

    // Google's consent page answers to a one-time listener on this machine's loopback address.
    internal async Task SignInAsync(string display, string username)
    {
        // Binding port 0 lets the OS choose a free port; the probe is stopped at once so
        // HttpListener can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in a slash, and the same string is the redirect the
        // server is told about.
        var redirect = $"http://127.0.0.1:{port}/";
        // A random 32-hex-digit value the callback must echo back, so a request not started by
        // this sign-in is rejected.
        var state = Guid.NewGuid().ToString("N");
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        var start = new Uri(_http.BaseAddress!, "auth/google/start?redirect_uri=" + Uri.EscapeDataString(redirect) + "&state=" + state);
        // Opens the address in the default browser through the shell; the Process handle, if any,
        // is released at once.
        Process.Start(new ProcessStartInfo(start.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        // Waits for a single request; after five minutes WaitAsync throws TimeoutException and the
        // using disposes the listener.
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5));
        var code = context.Request.QueryString["code"];
        var valid = context.Request.QueryString["state"] == state && !string.IsNullOrEmpty(code);
        // The browser gets a plain text answer in both cases, before any failure is thrown here.
        var page = Encoding.UTF8.GetBytes(valid ? "Вход выполнен. Вернись в Салом." : "Вход не удался. Вернись в Салом.");
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();
        if (!valid) throw new InvalidOperationException("Google не подтвердил вход. Попробуй ещё раз.");
        // The one-time code is traded for a session together with the chosen username and display
        // name.
        using var session = await ExchangeAsync(HttpMethod.Post, "auth/google/complete", new { code, username, display_name = display });
        Accept(session.RootElement);
    }

    private void Accept(JsonElement session)
    {
        // A JSON null throws InvalidDataException and a missing property KeyNotFoundException; the
        // token is stored before the profile id is read.
        _token = session.GetProperty("token").GetString() ?? throw new InvalidDataException("Сервер не вернул сессию.");
        _profileId = session.GetProperty("profile_id").GetString() ?? throw new InvalidDataException("Сервер не вернул профиль.");
        // Failing to persist only logs the exception type: the session still works in memory for
        // this run.
        try { SessionVault.Write(_token, _profileId); }
        catch (Exception error) when (error is PlatformNotSupportedException or IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        { Trace.TraceWarning("SYRIBEX session vault: {0}", error.GetType().Name); }
    }

    internal void SignOut()
    {
        // Memory is cleared before the vault, so even if deletion throws this process is signed
        // out.
        _token = _profileId = null;
        SessionVault.Delete();
    }

    internal async Task<List<ChatItem>> ConversationsAsync()
    {
        using var json = await ExchangeAsync(HttpMethod.Get, "conversations");
        // Every field is required: one missing property throws and the whole list fails, not just
        // that chat.
        return json.RootElement.GetProperty("conversations").EnumerateArray().Select(chat => new ChatItem(
            Text(chat, "id"), Text(chat, "name"), Text(chat, "username"), Text(chat, "preview"),
            chat.GetProperty("unread").GetInt32(), chat.GetProperty("last_message_at").GetInt64())).ToList();
    }

    internal async Task<List<ChatItem>> SearchAsync(string query)
    {
        // The query is URL-escaped; results carry an empty preview.
        using var json = await ExchangeAsync(HttpMethod.Get, "users/search?q=" + Uri.EscapeDataString(query));
        return json.RootElement.GetProperty("users").EnumerateArray()
            .Select(user => new ChatItem(Text(user, "id"), Text(user, "name"), Text(user, "username"), "")).ToList();
    }

    internal async Task<List<MessageHit>> SearchMessagesAsync(string query)
    {
        using var json = await ExchangeAsync(HttpMethod.Get, "messages/search?q=" + Uri.EscapeDataString(query));
        return json.RootElement.GetProperty("hits").EnumerateArray().Select(hit => new MessageHit(
            Text(hit, "peer_id"), Text(hit, "peer_name"), Text(hit, "text"))).ToList();
    }

    /// <summary>
    /// Fetches messages newer than messageCursor and change events newer than eventCursor; the
    /// returned event_cursor is what the caller passes on the next call.
    /// </summary>
    internal async Task<ChatHistory> MessagesAsync(string peer, long messageCursor, long eventCursor)
    {
        using var json = await ExchangeAsync(HttpMethod.Get,
            $"conversations/{Uri.EscapeDataString(peer)}/messages?after={messageCursor}&events_after={eventCursor}");
        var root = json.RootElement;
        return new ChatHistory(
            root.GetProperty("messages").EnumerateArray().Select(ParseRealtimeMessage).ToList(),
            root.GetProperty("events").EnumerateArray().Select(change => new ChatHistoryEvent(
                change.GetProperty("message_id").GetInt64(), Text(change, "kind"),
                change.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object
                    ? ParseRealtimeMessage(message) : null)).ToList(),
            root.GetProperty("cleared_through").GetInt64(),
            root.GetProperty("event_cursor").GetInt64());
    }

    internal async Task<ChatMessage> SendAsync(ChatItem peer, string text, long? replyId, Guid clientId)
    {
        // clientId is sent and comes back in the parsed message; a null replyId is written as JSON
        // null.
        using var json = await ExchangeAsync(HttpMethod.Post, "messages",
            new { peer_id = peer.Id, text, reply_id = replyId, client_id = clientId });
        return ParseRealtimeMessage(json.RootElement);
    }

    internal Task<ChatMessage> SendAttachmentAsync(ChatItem peer, string path, string text, Guid clientId,
        IProgress<int>? progress, CancellationToken token, long? replyId = null)
        => SendAttachmentAsync(peer, [path], text, clientId, progress, token, replyId);

    internal Task<ChatMessage> SendAttachmentAsync(ChatItem peer, IReadOnlyList<string> paths, string text, Guid clientId,
        IProgress<int>? progress, CancellationToken token, long? replyId = null)
        => UploadAsync(peer, paths, text, clientId, progress, token, replyId, null);

    /// <summary>
    /// Voice uploads send empty text plus the duration, and cannot be cancelled.
    /// </summary>
    internal Task<ChatMessage> SendVoiceAsync(ChatItem peer, string path, int durationMs, Guid clientId,
        IProgress<int>? progress, long? replyId)
        => UploadAsync(peer, [path], "", clientId, progress, CancellationToken.None, replyId, durationMs);

    private async Task<ChatMessage> UploadAsync(ChatItem peer, IReadOnlyList<string> paths, string text, Guid clientId,
        IProgress<int>? progress, CancellationToken token, long? replyId, int? durationMs)
    {
        // Disposing the form disposes each file part and so closes the files AddFile opened.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(peer.Id), "peer_id" },
            { new StringContent(text), "text" },
            { new StringContent(clientId.ToString()), "client_id" }
        };
        // reply_id and duration_ms are added only when given, unlike the JSON send, where a null
        // reply is still sent.
        if (replyId is { } reply) form.Add(new StringContent(reply.ToString()), "reply_id");
        if (durationMs is { } duration) form.Add(new StringContent(duration.ToString()), "duration_ms");
        // Each path becomes its own part named file; File.OpenRead throws for a missing file
        // before anything is sent.
        foreach (var path in paths) AddFile(form, path);
        // Passing content makes ExchangeAsync skip JSON; UploadContent reports progress as the
        // form is written.
        using var json = await ExchangeAsync(HttpMethod.Post, "messages/attachments", content: new UploadContent(form, progress), token: token);
        return ParseRealtimeMessage(json.RootElement);
    }

    internal async Task<ChatMessage> EditMessageAsync(long id, string text)
    {
        using var json = await ExchangeAsync(HttpMethod.Patch, $"messages/{id}", new { text });
        return ParseRealtimeMessage(json.RootElement);
    }

    internal async Task DeleteMessageAsync(long id, bool everyone)
    {
        // everyone goes as the literal true or false.
        using var _ = await ExchangeAsync(HttpMethod.Delete, $"messages/{id}?everyone={(everyone ? "true" : "false")}");
    }

    internal async Task SetReactionAsync(long id, string? emoji)
    {
        // A null emoji is sent as JSON null.
        using var _ = await ExchangeAsync(HttpMethod.Put, $"messages/{id}/reaction", new { emoji });
    }

    internal async Task<long> ClearChatAsync(string peer)
    {
        // An empty object is sent so the request has a JSON body.
        using var json = await ExchangeAsync(HttpMethod.Post, $"conversations/{Uri.EscapeDataString(peer)}/clear", new { });
        return json.RootElement.GetProperty("cleared_through").GetInt64();
    }

    internal async Task MarkReadAsync(string peer, long through)
    {
        using var _ = await ExchangeAsync(HttpMethod.Post, $"conversations/{Uri.EscapeDataString(peer)}/read", new { through });
    }

    internal Task DownloadPhotoAsync(string scope, string id, string path, IProgress<int>? progress, CancellationToken token)
        => DownloadAsync(scope, $"attachments/{Uri.EscapeDataString(id)}", path, progress, token);

    internal Task DownloadChannelFileAsync(string scope, string id, string path, IProgress<int>? progress, CancellationToken token)
        => DownloadAsync(scope, $"channel-posts/{Uri.EscapeDataString(id)}/file", path, progress, token);

    // The file appears under its name only once whole, so the cache never opens half a download.
    private async Task DownloadAsync(string scope, string address, string path, IProgress<int>? progress, CancellationToken token)
    {
        // Checked before any request, so a download asked for under another profile fails with no
        // traffic.
        if (scope != PhotoCacheScope) throw new InvalidOperationException("Вложение недоступно.");
        using var request = Request(HttpMethod.Get, address);
        // Returns after the headers, so the body streams to disk instead of being buffered whole
        // in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw await FailureAsync(response, token);
        // Null when the server sends no length; then no percent is reported and the size check is
        // skipped.
        var total = response.Content.Headers.ContentLength;
        // The finally deletes this name in every case; after a successful move it no longer
        // exists, and File.Delete ignores a missing file.
        var partial = path + ".part";
        try
        {
            long received;
            // Both streams close at the end of these usings, before the move, so the file is no
            // longer held open.
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                received = await CopyAsync(input, output, total ?? 0, progress, token);
            // A body that differs from Content-Length, say 900 of 1000 bytes, fails and the
            // finally removes the partial file.
            if (total is { } length && received != length) throw new HttpRequestException("Загрузка прервалась.");
            // Replaces any earlier file at path.
            File.Move(partial, path, true);
        }
        finally { File.Delete(partial); }
    }

    internal async Task<ClientWebSocket> ConnectRealtimeAsync(string peer, CancellationToken token)
    {
        // The realtime URL resolves like other paths, then the scheme becomes wss for https and ws
        // for anything else.
        var address = new UriBuilder(new Uri(_http.BaseAddress!, "realtime?peer=" + Uri.EscapeDataString(peer)));
        address.Scheme = address.Scheme == "https" ? "wss" : "ws";
        var socket = new ClientWebSocket();
        try
        {
            // The token goes in the handshake header; the caller owns and disposes the returned
            // socket.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
            await socket.ConnectAsync(address.Uri, token);
            return socket;
        }
        catch
        {
            // A failed connect disposes the socket before rethrowing.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns one whole message parsed as JSON, or null when the server closes; the caller
    /// disposes the document.
    /// </summary>
    internal async Task<JsonDocument?> ReceiveRealtimeEventAsync(ClientWebSocket socket, CancellationToken token)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16384];
        while (true)
        {
            // A message may span several frames of up to 16 KB each; they are joined until
            // EndOfMessage, whatever the frame type.
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // When the server started the close, the close is answered so the handshake
                // completes.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonDocument.Parse(message.ToArray());
        }
    }

    internal ChatMessage ParseRealtimeMessage(JsonElement message)
    {
        // Null for a missing property and for any value that is not a string.
        static string? Optional(JsonElement item, string name)
            => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Only an object or array counts; JSON null or a scalar gives null.
        static JsonElement? Part(JsonElement item, string name)
            => item.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? value : null;
        var reply = Part(message, "reply");
        var attachment = Part(message, "attachment");
        var voice = Part(message, "voice");
        string? myReaction = null, peerReaction = null;
        // Reactions are keyed by profile id: the user's key gives myReaction and any other key
        // gives peerReaction, the last such key winning. With profile a and {"a":"x","b":"y"},
        // mine is x and the peer's y.
        if (Part(message, "reactions") is { } reactions)
            foreach (var reaction in reactions.EnumerateObject())
                if (reaction.Name == _profileId) myReaction = reaction.Value.GetString();
                else peerReaction = reaction.Value.GetString();
        return new ChatMessage(
            message.GetProperty("id").GetInt64(),
            Optional(message, "text") ?? "",
            Optional(message, "sender_id") == _profileId,
            DateTimeOffset.FromUnixTimeSeconds(message.GetProperty("created_at").GetInt64()).LocalDateTime,
            attachment is { } file ? Optional(file, "id") : null,
            attachment is { } named ? Optional(named, "name") : null,
            attachment is { } typed ? Optional(typed, "mime") : null,
            reply is { } quote ? Optional(quote, "text") ?? "" : null,
            reply is { } author && Optional(author, "sender_id") == _profileId,
            voice is { } clip ? new VoiceClip(clip.GetProperty("duration_ms").GetInt32(),
                clip.GetProperty("waveform").EnumerateArray().Select(bar => bar.GetInt32()).ToArray()) : null,
            Guid.TryParse(Optional(message, "client_id"), out var clientId) ? clientId : null,
            reply is { } replied ? replied.GetProperty("id").GetInt64() : null,
            message.TryGetProperty("edited", out var edited) && edited.ValueKind == JsonValueKind.True,
            myReaction,
            peerReaction,
            Part(message, "album") is { } album
                ? album.EnumerateArray().Select(photo => new AlbumPhoto(Text(photo, "id"), Text(photo, "name"), Text(photo, "mime"))).ToArray()
                : null);
    }

    internal async Task SetTypingAsync(string peer, bool typing, CancellationToken token)
    {
        using var _ = await ExchangeAsync(HttpMethod.Post, "typing", new { peer_id = peer, typing }, token: token);
    }

    internal async Task HeartbeatAsync(CancellationToken token)
    {
        using var _ = await ExchangeAsync(HttpMethod.Post, "presence/heartbeat", new { }, token: token);
    }

    internal Task<JsonDocument> CallConfigAsync() => ExchangeAsync(HttpMethod.Get, "calls/config");

    /// <summary>
    /// mode is video or audio; the returned document is the caller's to dispose, as for the other
    /// call methods.
    /// </summary>
    internal Task<JsonDocument> CreateCallAsync(string peerId, bool video)
        => ExchangeAsync(HttpMethod.Post, "calls", new { peer_id = peerId, mode = video ? "video" : "audio" });

    /// <summary>
    /// callId is escaped, while action is inserted into the path as given.
    /// </summary>
    internal Task<JsonDocument> UpdateCallAsync(string callId, string action)
        => ExchangeAsync(HttpMethod.Post, $"calls/{Uri.EscapeDataString(callId)}/{action}", new { });

    internal async Task SignalCallAsync(string callId, string kind, JsonElement payload)
    {
        // payload is serialized as the JSON it holds, inside the kind/payload object.
        using var _ = await ExchangeAsync(HttpMethod.Post, $"calls/{Uri.EscapeDataString(callId)}/signal", new { kind, payload });
    }

    /// <summary>
    /// A passthrough for channel routes: GET unless a method is given, no body when body is null,
    /// and the reply left to the caller to dispose.
    /// </summary>
    internal Task<JsonDocument> ChannelAsync(string path, HttpMethod? method = null, object? body = null)
        => ExchangeAsync(method ?? HttpMethod.Get, path, body);

    internal async Task PublishChannelFileAsync(string channel, Guid post, string file, string caption)
    {
        // Unlike message uploads there is no progress, and the post id goes in the path in the
        // Guid default hyphenated form.
        using var form = new MultipartFormDataContent { { new StringContent(caption), "caption" } };
        AddFile(form, file);
        using var _ = await ExchangeAsync(HttpMethod.Put, $"channels/{Uri.EscapeDataString(channel)}/posts/{post}/file", content: form);
    }

    internal async Task<List<GroupInfo>> GroupsAsync()
    {
        using var json = await ExchangeAsync(HttpMethod.Get, "groups");
        return json.RootElement.GetProperty("groups").EnumerateArray().Select(group => new GroupInfo(
            Text(group, "id"), Text(group, "title"), group.GetProperty("members").GetInt32(), Text(group, "my_role"))).ToList();
    }

    internal async Task CreateGroupAsync(string title, string description)
    {
        using var _ = await ExchangeAsync(HttpMethod.Post, "groups", new { title, description });
    }

    internal async Task AddGroupMemberAsync(string group, string username)
    {
        using var _ = await ExchangeAsync(HttpMethod.Post, $"groups/{Uri.EscapeDataString(group)}/members", new { username });
    }

    internal async Task<List<GroupMessageInfo>> GroupMessagesAsync(string group, int offset, int limit)
    {
        // Paged by offset and limit, passed as given.
        using var json = await ExchangeAsync(HttpMethod.Get, $"groups/{Uri.EscapeDataString(group)}/messages?offset={offset}&limit={limit}");
        return json.RootElement.GetProperty("messages").EnumerateArray().Select(GroupMessage).ToList();
    }

    internal async Task<GroupMessageInfo> SendGroupMessageAsync(string group, string text, string clientId)
    {
        using var json = await ExchangeAsync(HttpMethod.Post, $"groups/{Uri.EscapeDataString(group)}/messages", new { text, client_id = clientId });
        return GroupMessage(json.RootElement);
    }

    /// <summary>
    /// id is read with ToString, so a number or a string both work; mine comes from the server, not
    /// from the profile id.
    /// </summary>
    private static GroupMessageInfo GroupMessage(JsonElement message) => new(
        message.GetProperty("id").ToString(), message.GetProperty("mine").GetBoolean(),
        Text(message, "sender_name"), Text(message, "text"), Text(message, "reaction_summary"));

    // Copies a transfer, reporting the percent of its known total.
    private static async Task<long> CopyAsync(Stream input, Stream output, long total, IProgress<int>? progress, CancellationToken token)
    {
        var buffer = new byte[65536];
        long copied = 0;
        int read;
        // Reads until the input returns 0 and returns the byte count, which DownloadAsync checks
        // against Content-Length.
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            copied += read;
            // Percent is integer: 32768 of 100000 bytes gives 32. A total of 0 means unknown, and
            // nothing is reported.
            if (total > 0) progress?.Report((int)(copied * 100 / total));
        }
        return copied;
    }

    /// <summary>
    /// A missing property throws, and so does a non-string value; JSON null gives an empty string.
    /// </summary>
    private static string Text(JsonElement item, string name) => item.GetProperty(name).GetString() ?? "";

    // A file part named "file", as both upload routes take it.
    private static void AddFile(MultipartFormDataContent form, string path)
    {
        // The file stays open until the form is disposed.
        var file = new StreamContent(File.OpenRead(path));
        file.Headers.ContentType = new(MimeOf(path));
        form.Add(file, "file", Path.GetFileName(path));
    }

    /// <summary>
    /// Chosen by extension, ignoring case: photo.JPG gives image/jpeg; anything unlisted, or no
    /// extension, gives application/octet-stream.
    /// </summary>
    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".mp4" => "video/mp4",
        _ => "application/octet-stream"
    };

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        if (_token is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private async Task<JsonDocument> ExchangeAsync(HttpMethod method, string path, object? body = null,
        HttpContent? content = null, CancellationToken token = default)
    {
        using var request = Request(method, path);
        // Given content wins over body; otherwise body, if any, is serialized as UTF-8 JSON.
        request.Content = content ?? (body is null ? null
            : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        using var response = await _http.SendAsync(request, token);
        // Any non-success status throws before the body is parsed.
        if (!response.IsSuccessStatusCode) throw await FailureAsync(response, token);
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        // An empty reply is parsed as {} so callers can always take and dispose a document; a
        // non-JSON reply throws JsonException.
        return JsonDocument.Parse(bytes.Length == 0 ? "{}"u8.ToArray() : bytes);
    }

    /// <summary>
    /// Builds the exception from the server's error field when there is one, else from the reason
    /// phrase, and keeps the status code for callers such as ValidateSessionAsync.
    /// </summary>
    private static async Task<HttpRequestException> FailureAsync(HttpResponseMessage response, CancellationToken token)
    {
        string? error = null;
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
            if (json.RootElement.TryGetProperty("error", out var text)) error = text.GetString();
        }
        catch (Exception failure) when (failure is JsonException or InvalidOperationException) { }
        return new HttpRequestException(error ?? response.ReasonPhrase, null, response.StatusCode);
    }

    // Reports the share of the request body written to the connection.
    private sealed class UploadContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly IProgress<int>? _progress;

        internal UploadContent(HttpContent inner, IProgress<int>? progress)
        {
            _inner = inner;
            _progress = progress;
            // Copying the headers carries the multipart Content-Type, with its boundary, onto the
            // request.
            foreach (var header in inner.Headers) Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            await using var input = await _inner.ReadAsStreamAsync(token);
            // The inner form is read as a stream and copied through CopyAsync, so percent reports
            // follow the bytes written.
            await CopyAsync(input, stream, _inner.Headers.ContentLength ?? 0, _progress, token);
        }

        protected override bool TryComputeLength(out long length)
        {
            // Using the inner length lets the request send a Content-Length; -1 signals unknown.
            length = _inner.Headers.ContentLength ?? -1;
            return length >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            // Owns the wrapped form and disposes it too.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
