/*
 * Drives DesktopClient against the shared in-process server through email sign-in, session
 * validation, people and message search, unread counts, the message lifecycle, and attachment
 * upload and download. Each test signs up fresh accounts with ServerFixture.SignUpAsync or
 * PairAsync. That way tests sharing one server never see each other's chats. Messages are
 * addressed by wrapping the peer with ServerFixture.Chat. Later reads go through MessagesAsync,
 * which takes an after-id and an event cursor so that only newer messages and events come back.
 */
using System.Net;
using System.Text.Json;

namespace Syribex.Desktop.Tests;

/// <summary>
/// The "server" collection makes xunit hand every test here the same ServerFixture and run them one
/// after another with the other classes in that collection.
/// </summary>
[Collection("server")]
public sealed class ChatTests(ServerFixture server)
{
    [Fact]
    public async Task EmailSignInRefusesAWrongCodeAndSignsAKnownAccountIn()
    {
        // SignUpAsync already signs this first client in, and the second client below must reach
        // the same profile by email alone.
        var (first, username) = await server.SignUpAsync();
        Assert.True(first.HasSession);
        // After sign-in the notification owner is the profile id. A fresh client has an empty
        // owner instead.
        Assert.Equal(first.ProfileId, first.NotificationOwner);
        var email = username + "@example.test";
        var client = new DesktopClient();
        Assert.False(client.HasSession);
        Assert.Equal("", client.NotificationOwner);
        // Only the side effect matters here, a code recorded on the server for this email, so the
        // response document is disposed at once.
        using (await client.EmailAsync("code", new { email })) { }
        // Picks a code that differs from the real one in every case: if the real code is 000000,
        // the wrong one becomes 111111.
        var wrong = server.Code(email) == "000000" ? "111111" : "000000";
        // A refused verify surfaces as an HttpRequestException carrying status 400 and a non-empty
        // message.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.EmailAsync("verify", new { email, code = wrong }));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False(string.IsNullOrWhiteSpace(refused.Message));
        // Verifying an email that already has an account signs into that profile. AcceptEmail
        // takes the session and profile id from this response.
        using var verified = await client.EmailAsync("verify", new { email, code = server.Code(email) });
        client.AcceptEmail(verified);
        Assert.Equal(first.ProfileId, client.ProfileId);
        await client.ValidateSessionAsync();
        Assert.True(client.HasSession);
        client.SignOut();
        // Signing out also drops the photo cache scope, so nothing is cached under the old account
        // afterwards.
        Assert.Null(client.PhotoCacheScope);
    }

    [Fact]
    public async Task AnUnknownTokenIsForgottenOnValidation()
    {
        var client = new DesktopClient();
        // Feeds in a token the server never issued, as if sign-in had returned it. With $$ the
        // single braces stay JSON and {{...}} interpolates a random profile id.
        client.AcceptEmail(JsonDocument.Parse($$"""{"token":"unknown","profile_id":"{{Guid.NewGuid()}}"}"""));
        // Validation fails with 401, and the client then forgets both the session and the profile
        // id.
        var error = await Assert.ThrowsAsync<HttpRequestException>(client.ValidateSessionAsync);
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.False(client.HasSession);
        Assert.Null(client.ProfileId);
    }

    [Fact]
    public async Task SearchFindsPeopleAndMessagesAndTheListCountsUnread()
    {
        var (alice, _) = await server.SignUpAsync();
        var (bob, bobName) = await server.SignUpAsync();
        // An 8-character prefix of bob's username finds exactly bob, while bob searching his own
        // full name finds no one.
        var people = await alice.SearchAsync(bobName[..8]);
        Assert.Equal(bob.ProfileId, Assert.Single(people).Id);
        Assert.Empty(await bob.SearchAsync(bobName));
        // The arguments after the text are the reply id (null means no reply) and a fresh client
        // id for each send.
        var first = await alice.SendAsync(ServerFixture.Chat(bob), "первое", null, Guid.NewGuid());
        await alice.SendAsync(ServerFixture.Chat(bob), "слово-" + bobName, null, Guid.NewGuid());
        // The search term carries bob's username so that it matches only this test's message on
        // the shared server.
        var hit = Assert.Single(await bob.SearchMessagesAsync("слово-" + bobName));
        Assert.Equal((alice.ProfileId, "слово-" + bobName), (hit.PeerId, hit.Text));
        Assert.False(string.IsNullOrEmpty(hit.PeerName));

        var chat = Assert.Single(await bob.ConversationsAsync());
        // Bob's only conversation is keyed by alice. It previews the latest text and counts both
        // unread messages.
        Assert.Equal((alice.ProfileId, 2, "слово-" + bobName), (chat.Id, chat.UnreadCount, chat.Preview));
        Assert.True(chat.LastMessageAt > 0);
        // Marking read through the first message id leaves only the second unread, so the count
        // goes from 2 to 1.
        await bob.MarkReadAsync(alice.ProfileId!, first.Id);
        Assert.Equal(1, Assert.Single(await bob.ConversationsAsync()).UnreadCount);
        // Fetching the whole history also clears the unread count, taking it from 1 to 0.
        await bob.MessagesAsync(alice.ProfileId!, 0, 0);
        Assert.Equal(0, Assert.Single(await bob.ConversationsAsync()).UnreadCount);
    }

    [Fact]
    public async Task SendEditReactDeleteAndClearReachTheHistory()
    {
        var (alice, bob) = await server.PairAsync();
        var toBob = ServerFixture.Chat(bob);
        var id = Guid.NewGuid();
        var one = await alice.SendAsync(toBob, "один", null, id);
        // Resending with the same client id returns the same message id, so a retried send does
        // not make a duplicate.
        Assert.Equal(one.Id, (await alice.SendAsync(toBob, "один", null, id)).Id);
        // A reply carries the replied message's text and whether it was the sender's own.
        var two = await alice.SendAsync(toBob, "два", one.Id, Guid.NewGuid());
        var three = await bob.SendAsync(ServerFixture.Chat(alice), "три", null, Guid.NewGuid());
        Assert.True(one.IsMine && one.ClientId == id && two.ReplyId == one.Id && two.ReplyText == "один" && two.ReplyIsMine);

        // History is ordered by id across both senders, and IsMine is judged from bob's side. That
        // makes only three bob's own. The reply to alice's message is not ReplyIsMine for bob.
        var history = await bob.MessagesAsync(alice.ProfileId!, 0, 0);
        Assert.Equal([one.Id, two.Id, three.Id], history.Messages.Select(m => m.Id));
        Assert.Equal([false, false, true], history.Messages.Select(m => m.IsMine));
        Assert.False(history.Messages[1].ReplyIsMine);
        // A non-zero after-id returns only later messages: after two, just three is left.
        Assert.Equal([three.Id], (await bob.MessagesAsync(alice.ProfileId!, two.Id, 0)).Messages.Select(m => m.Id));
        // Saving the cursor here lets a later call ask only for events that happen after this
        // point.
        var cursor = history.EventCursor;

        var edited = await alice.EditMessageAsync(one.Id, "один!");
        Assert.True(edited.Edited);
        // Editing another person's message is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.EditMessageAsync(one.Id, "чужое"));
        await bob.SetReactionAsync(one.Id, "👍");
        // With the after-id at the newest message and the saved cursor, no messages return, only
        // the edit and reaction events in order. The reaction event carries the edited text and
        // bob's reaction as MyReaction.
        var changes = await bob.MessagesAsync(alice.ProfileId!, three.Id, cursor);
        Assert.Empty(changes.Messages);
        Assert.Equal(["edit", "reaction"], changes.Events.Select(e => e.Kind));
        Assert.Equal(("один!", "👍"), (changes.Events[1].Edited!.Text, changes.Events[1].Edited!.MyReaction));
        // From alice's side the same reaction shows as PeerReaction, and she has none of her own.
        var seen = (await alice.MessagesAsync(bob.ProfileId!, 0, 0)).Messages[0];
        Assert.Equal(("👍", null), (seen.PeerReaction, seen.MyReaction));
        // Setting a null reaction removes it.
        await bob.SetReactionAsync(one.Id, null);
        Assert.False((await bob.MessagesAsync(alice.ProfileId!, 0, 0)).Messages[0].HasReactions);

        // The cursor comes from before the reaction removal, so that removal event also comes back
        // below. This is why only the last two events are checked.
        cursor = changes.EventCursor;
        // Deleting for oneself yields a "hide" event. Bob may not delete alice's message for
        // everyone, but alice may.
        await bob.DeleteMessageAsync(two.Id, everyone: false);
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.DeleteMessageAsync(one.Id, everyone: true));
        await alice.DeleteMessageAsync(one.Id, everyone: true);
        var removals = await bob.MessagesAsync(alice.ProfileId!, three.Id, cursor);
        Assert.Equal([("hide", two.Id), ("delete", one.Id)], removals.Events.TakeLast(2).Select(e => (e.Kind, e.MessageId)));
        // Alice still sees two and three, since the hide acted only for bob, while one is gone for
        // both.
        Assert.Equal([two.Id, three.Id], (await alice.MessagesAsync(bob.ProfileId!, 0, 0)).Messages.Select(m => m.Id));

        // ClearChatAsync returns the newest cleared id. Bob's history then reports it as
        // ClearedThrough and is empty, while alice keeps her two messages.
        Assert.Equal(three.Id, await bob.ClearChatAsync(alice.ProfileId!));
        var cleared = await bob.MessagesAsync(alice.ProfileId!, 0, 0);
        Assert.Equal(three.Id, cleared.ClearedThrough);
        Assert.Empty(cleared.Messages);
        Assert.Equal(2, (await alice.MessagesAsync(bob.ProfileId!, 0, 0)).Messages.Count);
    }

    [Fact]
    public async Task FilesAlbumsAndVoiceAreSentAndDownloadedThroughThePhotoCache()
    {
        var (alice, bob) = await server.PairAsync();
        // The temp folder holds the source files, the cache and the downloads, and the finally
        // block removes it all.
        var folder = Directory.CreateTempSubdirectory("syribex-files-");
        try
        {
            // Write fills a file with bytes (i * 7) cut to a byte, so that uploads and downloads
            // can be compared byte for byte.
            string Write(string name, int size)
            {
                var path = Path.Combine(folder.FullName, name);
                File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
                return path;
            }
            // ProgressLog records each report at once, so its last value is already in place when
            // the send returns.
            var uploaded = new ProgressLog();
            // Sends a 300,000-byte file with a caption. The trailing default is the cancellation
            // token.
            var file = await alice.SendAttachmentAsync(ServerFixture.Chat(bob), Write("report.pdf", 300_000), "отчёт", Guid.NewGuid(), uploaded, default);
            Assert.True(file.HasFile && file.AttachmentName == "report.pdf" && file.Text == "отчёт");
            Assert.Equal(100, uploaded.Values.Last());
            // Passing several paths sends an album, whose photos keep the order of the array.
            var album = await alice.SendAttachmentAsync(ServerFixture.Chat(bob), [Write("a.jpg", 2000), Write("b.png", 3000)], "",
                Guid.NewGuid(), null, default);
            Assert.True(album.HasAlbum);
            Assert.Equal(["a.jpg", "b.png"], album.Album.Select(photo => photo.Name));
            // 2500 is the duration in milliseconds, and the last argument makes the voice message
            // a reply to the file. The sent clip comes back with a 32-value waveform.
            var voice = await alice.SendVoiceAsync(ServerFixture.Chat(bob), Write("voice_1.m4a", 40_000), 2500, Guid.NewGuid(), null, file.Id);
            Assert.True(voice.HasVoice && voice.ReplyId == file.Id);
            Assert.Equal(2500, voice.Voice!.DurationMs);
            Assert.Equal(32, voice.Voice.Waveform.Length);
            // This is one second of mono 16-bit audio where every sample is short.MinValue, whose
            // magnitude 32768 does not fit in a short. Only OverflowException is ruled out, and
            // any other exception is tolerated.
            var clipped = Path.Combine(folder.FullName, "clipped.wav");
            using (var wav = new NAudio.Wave.WaveFileWriter(clipped, new NAudio.Wave.WaveFormat(44_100, 16, 1)))
                wav.WriteSamples(Enumerable.Repeat(short.MinValue, 44_100).ToArray(), 0, 44_100);
            // Only the AAC encoder (Media Foundation) is missing here; the waveform is read before it.
            Assert.IsNotType<OverflowException>(Record.Exception(() =>
                DesktopVoiceRecorder.Encode(clipped, Path.Combine(folder.FullName, "clipped.m4a"))));

            // The cache downloads through bob's DownloadPhotoAsync and stores files under its own
            // folder.
            var cache = new PhotoCache(Path.Combine(folder.FullName, "cache"), bob.DownloadPhotoAsync);
            // Each case pairs a message with the attachment id to fetch. For the album that is the
            // second photo, b.png.
            foreach (var (message, id) in new[] { (file, file.AttachmentId!), (album, album.Album[1].Id), (voice, voice.AttachmentId!) })
            {
                var saved = Path.Combine(folder.FullName, "saved-" + id);
                var downloaded = new ProgressLog();
                // Only voice messages pass their MIME type here, and the others pass null.
                await cache.SaveAsync(bob.PhotoCacheScope!, id, saved, downloaded, default, message.HasVoice ? message.AttachmentMime : null);
                var original = message == album ? "b.png" : message.AttachmentName!;
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder.FullName, original)), File.ReadAllBytes(saved));
                Assert.Equal(100, downloaded.Values.Last());
            }
            // No *.part file is left anywhere under the folder, cache included, once every
            // download has finished.
            Assert.Empty(Directory.EnumerateFiles(folder.FullName, "*.part", SearchOption.AllDirectories));
            // Bob passing alice's profile id instead of his own cache scope is refused with
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                bob.DownloadPhotoAsync(alice.ProfileId!, file.AttachmentId!, Path.Combine(folder.FullName, "x"), null, default));
            // A third account with its own valid scope gets 403 for an attachment from a chat it
            // has no part in.
            var stranger = (await server.SignUpAsync()).Client;
            var forbidden = await Assert.ThrowsAsync<HttpRequestException>(() =>
                stranger.DownloadPhotoAsync(stranger.PhotoCacheScope!, file.AttachmentId!, Path.Combine(folder.FullName, "x"), null, default));
            Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        }
        finally { folder.Delete(true); }
    }
}
