/*
 * Checks LocalChatStore, which keeps chats in a SQLite file named chats.db under the given folder.
 * Saved messages come back with all their fields, and each account and peer has its own history.
 * Saving an id again replaces it, and cursors are kept per account and peer. History can be
 * removed through an id or by single ids, and outbox rows can be marked failed and removed. Each
 * test gets its own temp folder and store, and Dispose deletes that folder.
 */
using Microsoft.Data.Sqlite;

namespace Syribex.Desktop.Tests;

public sealed class LocalChatStoreTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("syribex-store-");
    private readonly LocalChatStore _store;

    public LocalChatStoreTests() => _store = new LocalChatStore(_folder.FullName);

    public void Dispose()
    {
        // Clearing the connection pools closes pooled connections, so the database file is no
        // longer held open when the folder is deleted.
        SqliteConnection.ClearAllPools();
        _folder.Delete(true);
    }

    /// <summary>
    /// Message makes even ids the user's own and sets Created to a base time plus id minutes.
    /// </summary>
    private static ChatMessage Message(long id, string text = "текст") => new(id, text, id % 2 == 0, new DateTime(2026, 12, 10, 9, 0, 0).AddMinutes(id));

    [Fact]
    public void HistoryKeepsEveryFieldPerAccount()
    {
        var album = new[] { new AlbumPhoto(Guid.NewGuid().ToString(), "a.jpg", "image/jpeg"), new AlbumPhoto(Guid.NewGuid().ToString(), "b.jpg", "image/jpeg") };
        // This message fills the voice, reply and both reaction fields so that each can be
        // compared after reloading.
        var voice = new ChatMessage(2, "", true, new DateTime(2026, 12, 10, 9, 1, 0), Guid.NewGuid().ToString(), "voice.m4a", "audio/mp4",
            "вопрос", true, new VoiceClip(3000, Enumerable.Range(0, 32).ToArray()), null, 1, false, "👍", "🔥");
        var photos = new ChatMessage(3, "подпись", false, new DateTime(2026, 12, 10, 9, 2, 0), album[0].Id, "a.jpg", "image/jpeg", edited: true, album: album);
        _store.Save("me", "peer", [Message(1), voice, photos]);

        // A second store on the same folder reads back from the file rather than from the first
        // instance.
        var loaded = new LocalChatStore(_folder.FullName).Load("me", "peer");
        Assert.Equal([1L, 2, 3], loaded.Select(m => m.Id));
        var reply = loaded[1];
        Assert.Equal(("вопрос", true, 1L, "👍", "🔥"), (reply.ReplyText, reply.ReplyIsMine, reply.ReplyId, reply.MyReaction, reply.PeerReaction));
        Assert.Equal(voice.Voice!.Waveform, reply.Voice!.Waveform);
        Assert.Equal(voice.Created, reply.Created);
        Assert.True(loaded[2].Edited && loaded[2].HasAlbum);
        Assert.Equal(album.Select(p => p.Id), loaded[2].Album.Select(p => p.Id));
        // Another account sees none of this history.
        Assert.Empty(_store.Load("other", "peer"));
    }

    [Fact]
    public void SavingAgainReplacesTheMessage()
    {
        _store.Save("me", "peer", [Message(1, "было")]);
        // Saving id 1 again overwrites its text, edited flag and reaction, and still leaves a
        // single message.
        _store.Save("me", "peer", [new ChatMessage(1, "стало", false, Message(1).Created, edited: true, myReaction: "❤️")]);
        var message = Assert.Single(_store.Load("me", "peer"));
        Assert.Equal(("стало", true, "❤️"), (message.Text, message.Edited, message.MyReaction));
    }

    [Fact]
    public void CursorsAreKeptPerAccountAndPeer()
    {
        // A cursor never saved reads as three zeros. A later save overwrites an earlier one, and
        // other accounts or peers stay at zeros.
        Assert.Equal((0L, 0L, 0L), _store.ReadCursor("me", "peer"));
        _store.SaveCursor("me", "peer", 10, 4, 2);
        _store.SaveCursor("me", "peer", 12, 5, 3);
        Assert.Equal((12L, 5L, 3L), _store.ReadCursor("me", "peer"));
        Assert.Equal((0L, 0L, 0L), _store.ReadCursor("other", "peer"));
        Assert.Equal((0L, 0L, 0L), _store.ReadCursor("me", "another"));
    }

    [Fact]
    public void RemovalClearsThroughAnIdAndSingleMessages()
    {
        _store.Save("me", "peer", Enumerable.Range(1, 6).Select(id => Message(id)));
        _store.Save("other", "peer", [Message(1)]);
        // Clears every id up to 2 plus the single id 5, so 1..6 becomes 3, 4, 6. With 0 as the
        // through-id, only the listed id 3 goes. The other account keeps its message.
        _store.RemoveHistory("me", "peer", 2, [5]);
        Assert.Equal([3L, 4, 6], _store.Load("me", "peer").Select(m => m.Id));
        _store.RemoveHistory("me", "peer", 0, [3]);
        Assert.Equal([4L, 6], _store.Load("me", "peer").Select(m => m.Id));
        Assert.Single(_store.Load("other", "peer"));
    }

    [Fact]
    public void RefusedOutgoingStaysMarkedUntilRemoved()
    {
        var id = Guid.NewGuid();
        // Puts an outbox row straight into the store's database for account "me" and peer "peer",
        // with no failed value given.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(_folder.FullName, "chats.db")}"))
        {
            connection.Open();
            using var insert = connection.CreateCommand();
            insert.CommandText = $"INSERT INTO outbox(scope,id,peer,created,payload) VALUES('me','{id}','peer','2026-12-10','{{}}')";
            insert.ExecuteNonQuery();
        }
        // A non-matching peer leaves failed at 0, the matching peer sets it to 1, and removal
        // deletes the row so the query yields null.
        _store.MarkOutgoingFailed("me", "other-peer", id);
        Assert.Equal(0L, Failed(id));
        _store.MarkOutgoingFailed("me", "peer", id);
        Assert.Equal(1L, Failed(id));
        _store.RemoveOutgoing("me", id);
        Assert.Null(Failed(id));
    }

    /// <summary>
    /// Failed reads the row's failed column as a nullable long, and gives null when no row has this
    /// id.
    /// </summary>
    private long? Failed(Guid id)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_folder.FullName, "chats.db")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT failed FROM outbox WHERE id='{id}'";
        return (long?)command.ExecuteScalar();
    }
}
