/*
 * Keeps one device's chat history, outgoing items still waiting to be sent, and per-peer sync
 * cursors in a SQLite file, opening a new connection for every call. The constructor must run
 * first: it creates the folder and tables and adds any missing columns to older files without
 * losing rows. Message rows and cursor rows are keyed by a single string joining scope and peer
 * id, while outbox rows keep scope and peer in separate columns. Outbox items move from enqueue to
 * removal or a failed mark, and history rows are upserted in batches and pruned by a
 * cleared-through id plus explicit ids.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.Json;

namespace Syribex.Desktop;

/// <summary>Device-local Desktop chat history.</summary>
internal sealed class LocalChatStore
{
    /// <summary>
    /// Built once in the constructor and reused by Open, so every method targets the same database
    /// file.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// With no folder given, the file lives in a SYRIBEX folder under the user's local application
    /// data. CreateDirectory does nothing if the folder already exists.
    /// </summary>
    internal LocalChatStore(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRIBEX");
        Directory.CreateDirectory(folder);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, "chats.db"),
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();

        // WAL journal mode is stored in the database file, so setting it on every construction is
        // harmless.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS messages(" +
            "peer_id TEXT NOT NULL, id INTEGER NOT NULL, text TEXT NOT NULL, mine INTEGER NOT NULL, created TEXT NOT NULL, attachment_id TEXT, attachment_name TEXT, PRIMARY KEY(peer_id,id)); " +
            "CREATE INDEX IF NOT EXISTS messages_peer_created ON messages(peer_id,created,id);";
        command.ExecuteNonQuery();
        // Forward-compatible local upgrades that retain existing history.
        using var columns = connection.CreateCommand();
        // table_info returns one row per column, with the column name at index 1; names are
        // compared case-insensitively because SQLite column names are case-insensitive.
        columns.CommandText = "PRAGMA table_info(messages)";
        using var reader = columns.ExecuteReader();
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) existing.Add(reader.GetString(1));
        // The reader is closed before any ALTER runs on the same connection, so no read statement
        // is still open over the table being changed.
        reader.Close();
        using var add = connection.CreateCommand();
        // A newly created table already has attachment_id and attachment_name, so these two checks
        // add columns only to a file whose table lacks them.
        if (!existing.Contains("attachment_id")) { add.CommandText = "ALTER TABLE messages ADD COLUMN attachment_id TEXT"; add.ExecuteNonQuery(); }
        if (!existing.Contains("attachment_name")) { add.CommandText = "ALTER TABLE messages ADD COLUMN attachment_name TEXT"; add.ExecuteNonQuery(); }
        if (!existing.Contains("attachment_mime")) { add.CommandText = "ALTER TABLE messages ADD COLUMN attachment_mime TEXT"; add.ExecuteNonQuery(); }
        if (!existing.Contains("reply_text")) { add.CommandText = "ALTER TABLE messages ADD COLUMN reply_text TEXT"; add.ExecuteNonQuery(); }
        if (!existing.Contains("voice_json")) { add.CommandText = "ALTER TABLE messages ADD COLUMN voice_json TEXT"; add.ExecuteNonQuery(); }
        // NOT NULL columns need a default here, since ALTER TABLE must give existing rows a value;
        // they read as 0, meaning false.
        if (!existing.Contains("reply_mine")) { add.CommandText = "ALTER TABLE messages ADD COLUMN reply_mine INTEGER NOT NULL DEFAULT 0"; add.ExecuteNonQuery(); }
        if (!existing.Contains("reply_id")) { add.CommandText = "ALTER TABLE messages ADD COLUMN reply_id INTEGER"; add.ExecuteNonQuery(); }
        if (!existing.Contains("edited")) { add.CommandText = "ALTER TABLE messages ADD COLUMN edited INTEGER NOT NULL DEFAULT 0"; add.ExecuteNonQuery(); }
        if (!existing.Contains("my_reaction")) { add.CommandText = "ALTER TABLE messages ADD COLUMN my_reaction TEXT"; add.ExecuteNonQuery(); }
        if (!existing.Contains("peer_reaction")) { add.CommandText = "ALTER TABLE messages ADD COLUMN peer_reaction TEXT"; add.ExecuteNonQuery(); }
        if (!existing.Contains("album_json")) { add.CommandText = "ALTER TABLE messages ADD COLUMN album_json TEXT"; add.ExecuteNonQuery(); }

        // Durable tables: pending work is separate from history,
        // while cursors make reconnection and peer-clear reconciliation restartable.
        add.CommandText =
            "CREATE TABLE IF NOT EXISTS outbox(scope TEXT NOT NULL,id TEXT NOT NULL,peer TEXT NOT NULL," +
            "created TEXT NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(scope,id)); " +
            "CREATE TABLE IF NOT EXISTS history_cursor(peer TEXT PRIMARY KEY,message_cursor INTEGER NOT NULL," +
            "event_cursor INTEGER NOT NULL,cleared_through INTEGER NOT NULL)";
        add.ExecuteNonQuery();
        // COUNT(*) comes back as a long, so the cast holds; a result of 0 means the outbox
        // predates the failed column.
        add.CommandText = "SELECT COUNT(*) FROM pragma_table_info('outbox') WHERE name='failed'";
        if ((long)add.ExecuteScalar()! == 0) { add.CommandText = "ALTER TABLE outbox ADD COLUMN failed INTEGER NOT NULL DEFAULT 0"; add.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Plain INSERT: enqueueing a second item with the same scope and id breaks the primary key and
    /// throws. The whole item is stored as JSON so Outbox can rebuild it exactly.
    /// </summary>
    internal void Enqueue(string scope, DesktopOutgoing item)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO outbox(scope,id,peer,created,payload) VALUES($scope,$id,$peer,$created,$payload)";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$id", item.Id.ToString());
        command.Parameters.AddWithValue("$peer", item.Peer.Id);
        // Times are stored as round-trip UTC strings of fixed width, so ordering by the text
        // column matches time order.
        command.Parameters.AddWithValue("$created", item.Created.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(item));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Passing no peer binds NULL, which makes the peer filter true for every row and returns the
    /// whole scope. Equal creation times fall back to id order.
    /// </summary>
    internal List<DesktopOutgoing> Outbox(string scope, string? peer = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM outbox WHERE scope=$scope AND ($peer IS NULL OR peer=$peer) ORDER BY created,id";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$peer", peer ?? (object)DBNull.Value);
        using var reader = command.ExecuteReader();
        var result = new List<DesktopOutgoing>();
        while (reader.Read()) result.Add(JsonSerializer.Deserialize<DesktopOutgoing>(reader.GetString(0))!);
        return result;
    }

    /// <summary>
    /// Deleting an id that is not present changes nothing and raises no error.
    /// </summary>
    internal void RemoveOutgoing(string scope, Guid id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM outbox WHERE scope=$scope AND id=$id";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    // The server refused the item: it stays in the outbox, marked, until the user retries it.
    internal void MarkOutgoingFailed(string scope, string peerId, Guid id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // All three keys must match; a row in another scope or for another peer with the same id
        // is left alone.
        command.CommandText = "UPDATE outbox SET failed=1 WHERE scope=$scope AND peer=$peer AND id=$id";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$peer", peerId);
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The newline joins the two parts into one key, e.g. scope "a" and peer "b" give "a\nb"; both
    /// messages.peer_id and history_cursor.peer hold this joined form.
    /// </summary>
    private static string ScopedPeer(string scope, string peerId) => scope + "\n" + peerId;

    /// <summary>
    /// Returns the message cursor, event cursor and cleared-through id for one scoped peer.
    /// </summary>
    internal (long Messages, long Events, long ClearedThrough) ReadCursor(string scope, string peerId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT message_cursor,event_cursor,cleared_through FROM history_cursor WHERE peer=$peer";
        command.Parameters.AddWithValue("$peer", ScopedPeer(scope, peerId));
        using var reader = command.ExecuteReader();
        // A peer with no saved row reads as (0, 0, 0), so sync for a new peer starts from the
        // beginning.
        return reader.Read() ? (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2)) : (0, 0, 0);
    }

    internal void SaveCursor(string scope, string peerId, long message, long events, long cleared)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Upsert: the first save inserts a row and later saves overwrite all three values, so a
        // smaller value passed in replaces a larger stored one.
        command.CommandText = "INSERT INTO history_cursor VALUES($peer,$message,$events,$cleared) " +
            "ON CONFLICT(peer) DO UPDATE SET message_cursor=excluded.message_cursor,event_cursor=excluded.event_cursor,cleared_through=excluded.cleared_through";
        command.Parameters.AddWithValue("$peer", ScopedPeer(scope, peerId));
        command.Parameters.AddWithValue("$message", message);
        command.Parameters.AddWithValue("$events", events);
        command.Parameters.AddWithValue("$cleared", cleared);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rows come back ordered by stored creation time, then id, and are rebuilt into ChatMessage in
    /// the constructor's argument order; nullable columns map to null.
    /// </summary>
    internal List<ChatMessage> Load(string scope, string peerId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,text,mine,created,attachment_id,attachment_name,attachment_mime,reply_text,reply_mine,voice_json,reply_id,edited,my_reaction,peer_reaction,album_json FROM messages WHERE peer_id=$peer ORDER BY created,id";
        command.Parameters.AddWithValue("$peer", ScopedPeer(scope, peerId));
        using var reader = command.ExecuteReader();
        var result = new List<ChatMessage>();
        while (reader.Read())
            result.Add(new ChatMessage(
                reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2) == 1,
                DateTime.Parse(reader.GetString(3)).ToLocalTime(),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7), reader.GetInt64(8) == 1, ReadVoice(reader.IsDBNull(9) ? null : reader.GetString(9)), null,
                reader.IsDBNull(10) ? null : reader.GetInt64(10), reader.GetInt64(11) == 1,
                reader.IsDBNull(12) ? null : reader.GetString(12),
                reader.IsDBNull(13) ? null : reader.GetString(13),
                reader.IsDBNull(14) ? null : JsonSerializer.Deserialize<AlbumPhoto[]>(reader.GetString(14))));
        return result;
    }

    /// <summary>
    /// All messages are written in one transaction, so either the whole batch lands or none of it;
    /// an empty sequence commits with no change.
    /// </summary>
    internal void Save(string scope, string peerId, IEnumerable<ChatMessage> messages)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var message in messages)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // On an existing (peer_id, id) every other column is overwritten, so saving a message
            // again replaces its text, edit flag and reactions.
            command.CommandText =
                "INSERT INTO messages(peer_id,id,text,mine,created,attachment_id,attachment_name,attachment_mime,reply_text,reply_mine,voice_json,reply_id,edited,my_reaction,peer_reaction,album_json) " +
                "VALUES($peer,$id,$text,$mine,$created,$attachment,$attachmentName,$attachmentMime,$replyText,$replyMine,$voice,$replyId,$edited,$myReaction,$peerReaction,$album) " +
                "ON CONFLICT(peer_id,id) DO UPDATE SET text=excluded.text,mine=excluded.mine,created=excluded.created,attachment_id=excluded.attachment_id,attachment_name=excluded.attachment_name,attachment_mime=excluded.attachment_mime,reply_text=excluded.reply_text,reply_mine=excluded.reply_mine,voice_json=excluded.voice_json,reply_id=excluded.reply_id,edited=excluded.edited,my_reaction=excluded.my_reaction,peer_reaction=excluded.peer_reaction,album_json=excluded.album_json";
            command.Parameters.AddWithValue("$peer", ScopedPeer(scope, peerId));
            command.Parameters.AddWithValue("$id", message.Id);
            command.Parameters.AddWithValue("$text", message.Text);
            command.Parameters.AddWithValue("$mine", message.IsMine ? 1 : 0);
            // Converted to UTC before formatting so Load's ToLocalTime and the text ordering both
            // work.
            command.Parameters.AddWithValue("$created", message.Created.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$attachment", (object?)message.AttachmentId ?? DBNull.Value); command.Parameters.AddWithValue("$attachmentName", (object?)message.AttachmentName ?? DBNull.Value); command.Parameters.AddWithValue("$attachmentMime", (object?)message.AttachmentMime ?? DBNull.Value);
            command.Parameters.AddWithValue("$replyText", (object?)message.ReplyText ?? DBNull.Value); command.Parameters.AddWithValue("$replyMine", message.ReplyIsMine ? 1 : 0);
            // Voice and album are stored as JSON, or NULL when absent; the album is written only
            // when HasAlbum is true.
            command.Parameters.AddWithValue("$voice", (object?)(message.Voice == null ? null : JsonSerializer.Serialize(message.Voice)) ?? DBNull.Value);
            command.Parameters.AddWithValue("$replyId", (object?)message.ReplyId ?? DBNull.Value); command.Parameters.AddWithValue("$edited", message.Edited ? 1 : 0); command.Parameters.AddWithValue("$myReaction", (object?)message.MyReaction ?? DBNull.Value); command.Parameters.AddWithValue("$peerReaction", (object?)message.PeerReaction ?? DBNull.Value);
            command.Parameters.AddWithValue("$album", (object?)(message.HasAlbum ? JsonSerializer.Serialize(message.Album) : null) ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Deletes every message up to and including clearedThrough, then each listed id, inside one
    /// transaction. Example: clearedThrough 5 and removed {9, 12} leaves ids 6, 7, 8, 10, 11 and
    /// above 12.
    /// </summary>
    internal void RemoveHistory(string scope, string peerId, long clearedThrough, IEnumerable<long> removed)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$peer", ScopedPeer(scope, peerId));
        // One $id parameter is shared by both statements; only its value changes between runs.
        var message = command.Parameters.AddWithValue("$id", clearedThrough);
        // A cleared-through of 0 or less skips the range delete, so only the listed ids are
        // removed.
        if (clearedThrough > 0)
        {
            command.CommandText = "DELETE FROM messages WHERE peer_id=$peer AND id<=$id";
            command.ExecuteNonQuery();
        }
        command.CommandText = "DELETE FROM messages WHERE peer_id=$peer AND id=$id";
        foreach (var id in removed) { message.Value = id; command.ExecuteNonQuery(); }
        transaction.Commit();
    }

    /// <summary>
    /// Catches only JsonException, so null text still yields null and malformed JSON yields null
    /// instead of an exception.
    /// </summary>
    private static VoiceClip? ReadVoice(string? raw)
    {
        try { return raw == null ? null : JsonSerializer.Deserialize<VoiceClip>(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it through using.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }
}
