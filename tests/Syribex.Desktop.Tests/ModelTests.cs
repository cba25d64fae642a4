/*
 * Checks the display logic of ChatItem and ChatMessage: last-message time labels, the unread badge
 * and initial, how the attachment decides a message's kind, time label suffixes, reaction labels
 * and whether a message can be edited. A fixed local noon serves as "now" so the labels never
 * depend on the real clock.
 */
namespace Syribex.Desktop.Tests;

public sealed class ModelTests
{
    private static readonly DateTimeOffset Now = new(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Local));

    /// <summary>
    /// Label builds a chat whose last message happened at the given moment, in Unix seconds, and
    /// formats it against Now.
    /// </summary>
    private static string Label(DateTimeOffset moment)
        => new ChatItem("p", "Имя", "name", "", 0, moment.ToUnixTimeSeconds()).LastMessageLabel(Now);

    [Fact]
    public void LastMessageLabelIsRecentTimeOrDate()
    {
        // With no time, and with the very large timestamp, the label is empty.
        Assert.Equal("", new ChatItem("p", "Имя", "name", "").LastMessageLabel(Now));
        Assert.Equal("", new ChatItem("p", "Имя", "name", "", 0, 253_402_300_800).LastMessageLabel(Now));
        // Four minutes ago reads as недавно, ten minutes ago and one minute ahead as the clock
        // time, and a day earlier as the date in dd.MM.yyyy.
        Assert.Equal("недавно", Label(Now.AddMinutes(-4)));
        Assert.Equal("11:50", Label(Now.AddMinutes(-10)));
        Assert.Equal("12:01", Label(Now.AddMinutes(1)));
        Assert.Equal("09.12.2026", Label(Now.AddDays(-1)));
    }

    [Fact]
    public void UnreadLabelCapsAt99()
    {
        // Counts up to 99 show as the number and 100 shows as 99+. A blank name gives the initial
        // С.
        Assert.Equal("7", new ChatItem("p", "", "", "", 7).UnreadLabel);
        Assert.Equal("99+", new ChatItem("p", "", "", "", 100).UnreadLabel);
        Assert.Equal("С", new ChatItem("p", " ", "", "").Initial);
    }

    /// <summary>
    /// Attachment builds the user's own message with a given attachment name and MIME, plus an
    /// optional voice clip or album.
    /// </summary>
    private static ChatMessage Attachment(string name, string mime, VoiceClip? voice = null, AlbumPhoto[]? album = null)
        => new(1, "", true, DateTime.Now, Guid.NewGuid().ToString(), name, mime, voice: voice, album: album);

    [Fact]
    public void MessageKindsFollowTheAttachment()
    {
        var photo = Attachment("cat.jpg", "image/jpeg");
        Assert.True(photo.HasSinglePhoto && !photo.HasFile && !photo.HasAlbum);
        Assert.Equal("Фото", photo.Preview);

        var pair = new[] { new AlbumPhoto(Guid.NewGuid().ToString(), "a.jpg", "image/jpeg"), new AlbumPhoto(Guid.NewGuid().ToString(), "b.png", "image/png") };
        var album = Attachment("a.jpg", "image/jpeg", album: pair);
        Assert.True(album.HasAlbum && !album.HasSinglePhoto);
        Assert.Equal(pair.Select(p => p.Id), album.AlbumTiles.Select(tile => tile.AttachmentId));
        Assert.All(album.AlbumTiles, tile => Assert.True(tile.HasSinglePhoto));
        // An album of one photo counts as a single photo, not an album. Each tile of a real album
        // is a single photo carrying that album photo's id.
        Assert.True(Attachment("a.jpg", "image/jpeg", album: pair[..1]).HasSinglePhoto);

        // A VoiceClip makes a message voice whatever its name. Without one, voice_1.m4a still
        // counts as voice, but song.m4a does not.
        Assert.True(Attachment("clip.aac", "audio/aac", new VoiceClip(2000, new int[32])).HasVoice);
        Assert.True(Attachment("voice_1.m4a", "audio/mp4").HasVoice);
        Assert.False(Attachment("song.m4a", "audio/mp4").HasVoice);

        // An mp4 named like syribex_note_1 is a video note shown as visual media, while another
        // mp4 is a plain file.
        var note = Attachment("syribex_note_1.mp4", "video/mp4");
        Assert.True(note.HasVideoNote && note.HasVisualMedia && !note.HasFile);
        Assert.True(Attachment("holiday.mp4", "video/mp4").HasFile);

        var file = Attachment("report.pdf", "application/pdf");
        Assert.True(file.HasFile && !file.HasPhoto);
        // A file message cannot be edited, and its preview is the file name, whereas a photo
        // previews as Фото.
        Assert.False(file.CanEdit);
        Assert.Equal("report.pdf", file.Preview);
    }

    [Fact]
    public void TimeLabelCarriesPendingStatusOrEdit()
    {
        var created = new DateTime(2026, 12, 10, 9, 5, 0);
        Assert.Equal("09:05 · изменено", new ChatMessage(5, "текст", true, created, edited: true).TimeLabel);
        // A PendingStatus replaces the изменено suffix even on an edited message.
        Assert.Equal("09:05 · В очереди", new ChatMessage(0, "текст", true, created, edited: true) { PendingStatus = "В очереди" }.TimeLabel);
        Assert.Equal("09:05", new ChatMessage(5, "текст", false, created).TimeLabel);
    }

    [Fact]
    public void ReactionLabelCountsEqualEmoji()
    {
        // Equal reactions merge into one emoji with a count of 2. Different ones are listed with a
        // count of 1 each, separated by three spaces.
        var message = new ChatMessage(5, "текст", true, DateTime.Now, myReaction: "👍", peerReaction: "👍");
        Assert.Equal("👍 2", message.ReactionLabel);
        Assert.Equal("👍 1   🔥 1", new ChatMessage(5, "текст", true, DateTime.Now, myReaction: "👍", peerReaction: "🔥").ReactionLabel);
        Assert.False(new ChatMessage(5, "текст", true, DateTime.Now).HasReactions);
        Assert.True(message.CanEdit);
        // A message with id 0 cannot be edited, while the same text with id 5 can.
        Assert.False(new ChatMessage(0, "текст", true, DateTime.Now).CanEdit);
    }
}
