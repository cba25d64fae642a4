/*
 * Defines the chat data the desktop window binds to, plus a small on-disk session store. ChatItem
 * turns a chat-list row's Unix-seconds timestamp and unread count into display strings.
 * ChatMessage is an immutable message whose computed properties sort its attachment into voice,
 * photo, album, video note or plain file, and produce bubble labels, alignment and colours.
 * SessionVault keeps a token and profile id in a file encrypted with Windows DPAPI for the current
 * user. Its Read returns nulls on any failure, Write replaces the file through a temporary copy,
 * and Delete ignores errors.
 */
namespace Syribex.Desktop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

internal sealed record ChatItem(
    string Id,
    string Name,
    string Username,
    string Preview,
    int UnreadCount = 0,
    long LastMessageAt = 0)
{
    // Время последнего сообщения: последние пять минут — «недавно», сегодня — только время, дальше — дата.
    // Ноль или недопустимое значение — метку скрывают, а не подставляют текущее время.
    internal string LastMessageLabel(DateTimeOffset now)
    {
        // 253_402_300_799 is the Unix second of 9999-12-31 23:59:59 UTC, the largest value
        // FromUnixTimeSeconds accepts, so this guard keeps the calls below from throwing.
        if (this.LastMessageAt is <= 0 or > 253_402_300_799)
        {
            return "";
        }
        // Only formatting uses the local time; the five-minute check below compares absolute
        // instants.
        var moment = DateTimeOffset.FromUnixTimeSeconds(this.LastMessageAt).LocalDateTime;
        // A timestamp in the future fails the first test and falls through to time or date
        // formatting. Example: 120 seconds ago gives "недавно", while ten minutes ago today gives
        // something like "14:03".
        if (now >= DateTimeOffset.FromUnixTimeSeconds(this.LastMessageAt)
            && now - DateTimeOffset.FromUnixTimeSeconds(this.LastMessageAt) < TimeSpan.FromMinutes(5))
        {
            return "недавно";
        }

        // Days are compared in local time, so a message from 23:59 yesterday is shown as a date
        // even if it is only minutes old.
        return moment.ToString(moment.Date == now.LocalDateTime.Date ? "HH:mm" : "dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes the first character of the name, uppercased; an empty or blank name falls back to "С".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(this.Name) ? "С" : this.Name[..1].ToUpperInvariant();
    /// <summary>
    /// Example: 150 unread gives "99+". Zero gives "0", but UnreadVisibility then collapses the
    /// badge.
    /// </summary>
    public string UnreadLabel => this.UnreadCount > 99 ? "99+" : this.UnreadCount.ToString();
    public Visibility UnreadVisibility => this.UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
}

internal sealed record ChatHistory(
    List<ChatMessage> Messages,
    List<ChatHistoryEvent> Events,
    long ClearedThrough,
    long EventCursor
);

internal sealed record ChatHistoryEvent(
    long MessageId,
    string Kind,
    ChatMessage? Edited
);

internal sealed record VoiceClip(int DurationMs, int[] Waveform);

internal sealed record AlbumPhoto(string Id, string Name, string Mime);

internal sealed class ChatMessage
{
    public long Id { get; }
    public string Text { get; }
    public bool IsMine { get; }
    public DateTime Created { get; }

    // Метка на пузыре как в любом мессенджере: время отправки, и если сообщение изменено — пометка рядом.
    public string TimeLabel => $"{this.Created:HH:mm}{(this.PendingStatus == null ? (this.Edited ? " · изменено" : "") : " · " + this.PendingStatus)}";
    /// <summary>
    /// Editing needs a positive Id, the user's own message, non-blank text and no attachment, so
    /// messages with id 0 or below are excluded.
    /// </summary>
    public bool CanEdit => this.Id > 0 && this.IsMine && this.HasText && !this.HasAttachment;
    public bool Edited { get; }

    // Ответ на сообщение: id цитируемого сообщения.
    public long? ReplyId { get; }

    // Реакции на сообщение: своя и собеседника.
    public string MyReaction { get; }
    public string PeerReaction { get; }
    public bool HasReactions => this.MyReaction != null || this.PeerReaction != null;
    /// <summary>
    /// Null reactions are dropped by OfType, and equal emoji are merged. Both sides sending 👍 gives
    /// "👍 2", while 👍 and ❤ give "👍 1   ❤ 1".
    /// </summary>
    public string ReactionLabel => string.Join("   ", new[] { this.MyReaction, this.PeerReaction }
        .OfType<string>()
        .GroupBy(emoji => emoji)
        .Select(group => $"{group.Key} {group.Count()}"));

    /// <summary>
    /// When set, this status replaces the "изменено" mark in TimeLabel, for example "14:03 · "
    /// followed by the status.
    /// </summary>
    public string? PendingStatus { get; init; }
    public Guid? ClientId { get; }
    /// <summary>
    /// Returns the enum member name as text, "Right" or "Left", not the enum value.
    /// </summary>
    public string Alignment => this.IsMine ? nameof(HorizontalAlignment.Right) : nameof(HorizontalAlignment.Left);
    public string BubbleBrush => this.IsMine ? "#393939" : "#232323";

    public string? AttachmentId { get; }
    public string? AttachmentName { get; }
    public string? AttachmentMime { get; }
    public bool HasAttachment => !string.IsNullOrWhiteSpace(this.AttachmentId);
    public bool HasPhoto => this.HasAttachment && PhotoDecoder.IsPhoto(this.AttachmentMime, this.AttachmentName);

    // Фотографии серии одним альбомом. Из одного элемента остаётся обычное одиночное фото, плитки нет.
    public IReadOnlyList<AlbumPhoto> Album { get; }
    /// <summary>
    /// An album needs at least two photos. With one entry, HasSinglePhoto still depends on the
    /// message's own photo attachment.
    /// </summary>
    public bool HasAlbum => this.Album.Count > 1;
    public bool HasSinglePhoto => this.HasPhoto && !this.HasAlbum;
    public bool HasVisualMedia => this.HasPhoto || this.HasAlbum || this.HasVideoNote;

    // Плитки альбома — по сообщению на каждую фотографию.
    public IEnumerable<ChatMessage> AlbumTiles => this.Album.Select(
        photo => new ChatMessage(this.Id, "", this.IsMine, this.Created, photo.Id, photo.Name, photo.Mime));

    /// <summary>
    /// Counts as voice if clip metadata is present, or if the name has a voice_ prefix and an .m4a
    /// extension, both checked case-insensitively, so "Voice_01.M4A" matches.
    /// </summary>
    public bool HasVoice => this.HasAttachment &&
                            (this.Voice != null
                             || (this.AttachmentName?.StartsWith("voice_", StringComparison.OrdinalIgnoreCase) == true
                                 && Path.GetExtension(this.AttachmentName).Equals(".m4a", StringComparison.OrdinalIgnoreCase)));

    // Видеокружок — файл video/mp4 с именем syribex_note_*.mp4.
    public bool HasVideoNote =>
        this.HasAttachment
        && this.AttachmentMime == "video/mp4"
        && this.AttachmentName is { } video
        && video.StartsWith("syribex_note_", StringComparison.Ordinal)
        && video.EndsWith(".mp4", StringComparison.Ordinal);

    /// <summary>
    /// A plain file is whatever attachment none of the voice, photo or video-note checks claim. The
    /// video-note name check is case-sensitive, unlike the voice check.
    /// </summary>
    public bool HasFile => this.HasAttachment && !this.HasVoice && !this.HasPhoto && !this.HasVideoNote;
    public VoiceClip? Voice { get; }
    public bool HasText => !string.IsNullOrWhiteSpace(this.Text);
    /// <summary>
    /// Falls back in order: text, "Фото" for a photo, then the attachment name, then "Сообщение". A
    /// voice message therefore previews as its file name.
    /// </summary>
    public string Preview => this.HasText ? this.Text : this.HasPhoto ? "Фото" : this.AttachmentName ?? "Сообщение";
    public string? ReplyText { get; }

    // Автор цитаты: свой или собеседника.
    public bool ReplyIsMine { get; }
    public string ReplyAuthor => this.ReplyIsMine ? "Вы" : "Собеседник";
    public bool HasReply => this.ReplyText != null;

    internal ChatMessage(long id, string text, bool mine, DateTime created,
        string? attachmentId = null, string? attachmentName = null, string? attachmentMime = null, string? replyText = null,
        bool replyIsMine = false, VoiceClip? voice = null, Guid? clientId = null, long? replyId = null, bool edited = false,
        string? myReaction = null, string? peerReaction = null, AlbumPhoto[]? album = null)
    {
        this.Id = id;
        this.Text = text;
        this.IsMine = mine;
        this.Created = created;
        this.AttachmentId = attachmentId;
        this.AttachmentName = attachmentName;
        this.AttachmentMime = attachmentMime;
        this.ReplyText = replyText;
        this.ReplyIsMine = replyIsMine;
        this.Voice = voice;
        this.ClientId = clientId;
        this.ReplyId = replyId;
        this.Edited = edited;
        this.MyReaction = myReaction;
        this.PeerReaction = peerReaction;
        // Without an album, an empty array keeps Album.Count and AlbumTiles usable.
        this.Album = album ?? [];
    }
}

// Учётная запись переживает перезапуск, как в мессенджерах: токен на диске защищён правами текущего пользователя Windows.
internal static class SessionVault
{
    /// <summary>
    /// Resolves to SYRIBEX\session.bin under the user's local application data folder.
    /// </summary>
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRIBEX", "session.bin");

    internal static (string? Token, string? ProfileId) Read()
    {
        try
        {
            // A missing file, data protected under another Windows user, malformed JSON or a
            // missing property all land in the catch and yield (null, null).
            var json = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(PathName), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            using var dom = System.Text.Json.JsonDocument.Parse(json);
            return (dom.RootElement.GetProperty("token").GetString(), dom.RootElement.GetProperty("profileId").GetString());
        }
        catch
        {
            return (null, null);
        }
    }

    internal static void Write(string token, string profileId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // The anonymous object serialises to the "token" and "profileId" properties that Read
        // looks up.
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { token, profileId });
        var scrambled = System.Security.Cryptography.ProtectedData.Protect(json, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Атомарная замена: обрыв в момент записи не оставит ни пустого, ни полузаписанного файла.
        var temporary = PathName + ".tmp";
        File.WriteAllBytes(temporary, scrambled);
        // The temporary file sits in the same folder, and Move with overwrite replaces any
        // existing session file.
        File.Move(temporary, PathName, overwrite: true);
    }

    internal static void Delete()
    {
        try
        {
            File.Delete(PathName);
        }
        catch
        {
            // Файл занят — следующий успешный вход перезапишет его.
        }
    }
}
