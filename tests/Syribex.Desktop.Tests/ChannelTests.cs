/*
 * Drives the channel routes over HTTP through the client helpers. One test follows a channel from
 * creation through search, subscription, a refused post by a non-owner, file and link posts, a
 * download through PhotoCache, a reaction and a comment. The other checks the page size of post
 * listings. Both tests share one running server, so each check is limited to a channel the test
 * itself created.
 */
using System.Net;
using System.Text.Json;

namespace Syribex.Desktop.Tests;

/// <summary>
/// Every class in the xUnit collection "server" gets the same ServerFixture, and xUnit does not run
/// tests of one collection in parallel.
/// </summary>
[Collection("server")]
public sealed class ChannelTests(ServerFixture server)
{
    // The paths and fields as ChannelsWindow writes and reads them.
    [Fact]
    public async Task ChannelsAreFoundFollowedAndCarryPostsFilesReactionsAndComments()
    {
        var (owner, reader) = await server.PairAsync();
        // Eight hex characters from a fresh GUID make the title unique on the shared server.
        // Searching by it with q then matches only this channel, which Assert.Single relies on.
        var title = "Канал " + Guid.NewGuid().ToString("N")[..8];
        string channel;
        using (var created = await owner.ChannelAsync("channels", HttpMethod.Post, new { title, description = "о музыке", category = "music" }))
            channel = created.RootElement.GetProperty("id").GetString()!;
        // Each row is cloned because the JsonDocument is disposed when ListAsync returns, and
        // elements of a disposed document can no longer be read.
        async Task<JsonElement[]> ListAsync(string path)
        {
            using var json = await reader.ChannelAsync(path);
            return json.RootElement.GetProperty("channels").EnumerateArray().Select(row => row.Clone()).ToArray();
        }
        // The owner created the channel but is not counted as a subscriber, so the count is 0.
        var found = Assert.Single(await ListAsync($"channels?offset=0&mine=False&q={Uri.EscapeDataString(title)}&category=music"));
        Assert.Equal((channel, "music", 0), (found.GetProperty("id").GetString(), found.GetProperty("category").GetString(), found.GetProperty("subscribers").GetInt32()));
        // The same title under another category, or with mine=True before the reader subscribes,
        // must give an empty list.
        Assert.Empty(await ListAsync($"channels?offset=0&mine=False&q={Uri.EscapeDataString(title)}&category=news"));
        Assert.Empty(await ListAsync($"channels?offset=0&mine=True&q={Uri.EscapeDataString(title)}"));

        using (await reader.ChannelAsync($"channels/{channel}/subscription?enabled=True", HttpMethod.Put, new { })) { }
        using (var view = await reader.ChannelAsync($"channels/{channel}"))
        {
            // The "subscribed" flag is read as the number 1, not as a JSON boolean.
            Assert.Equal((1, 1, owner.ProfileId), (view.RootElement.GetProperty("subscribed").GetInt32(),
                view.RootElement.GetProperty("subscribers").GetInt32(), view.RootElement.GetProperty("owner_id").GetString()));
            Assert.Equal("о музыке", view.RootElement.GetProperty("description").GetString());
        }
        Assert.Single(await ListAsync($"channels?offset=0&mine=True&q={Uri.EscapeDataString(title)}"));
        // The reader is subscribed but does not own the channel. ChannelAsync surfaces the refusal
        // as an HttpRequestException carrying 403.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            reader.ChannelAsync($"channels/{channel}/posts", HttpMethod.Post, new { body = "чужое" }));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        var file = Path.GetTempFileName();
        try
        {
            // Casting i to byte repeats 0 to 255, so the byte-for-byte check after the download
            // catches shifted or truncated data.
            File.WriteAllBytes(file, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            var post = Guid.NewGuid();
            await owner.PublishChannelFileAsync(channel, post, file, "подпись");
            // The second publish reuses the same post id. The kind=files listing below still has a
            // single row, so a repeated id must not create a second post.
            await owner.PublishChannelFileAsync(channel, post, file, "подпись");
            using (await owner.ChannelAsync($"channels/{channel}/posts", HttpMethod.Post, new { body = "читай https://example.test" })) { }
            using (var files = await reader.ChannelAsync($"channels/{channel}/posts?offset=0&kind=files"))
            {
                var row = Assert.Single(files.RootElement.GetProperty("posts").EnumerateArray());
                Assert.Equal((post.ToString(), "подпись", Path.GetFileName(file)), (row.GetProperty("id").GetString(),
                    row.GetProperty("body").GetString(), row.GetProperty("file_name").GetString()));
            }
            // The link post has no file, so its file_name is JSON null. The file post with its
            // caption is not counted as a link.
            using (var links = await reader.ChannelAsync($"channels/{channel}/posts?offset=0&kind=links"))
                Assert.Equal(JsonValueKind.Null, Assert.Single(links.RootElement.GetProperty("posts").EnumerateArray()).GetProperty("file_name").ValueKind);

            var saved = file + ".saved";
            // The cache folder and the saved copy sit next to the temp file and are deleted right
            // after the check. The temp file itself is deleted in finally.
            var cache = new PhotoCache(file + ".cache", reader.DownloadChannelFileAsync);
            await cache.SaveAsync(reader.PhotoCacheScope!, post.ToString(), saved, null, default);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(saved));
            File.Delete(saved);
            Directory.Delete(file + ".cache", true);

            using (var reaction = await reader.ChannelAsync($"channel-posts/{post}/reaction", HttpMethod.Put, new { emoji = "🔥" }))
                Assert.Equal(("🔥", 1), (reaction.RootElement.GetProperty("emoji").GetString(), reaction.RootElement.GetProperty("reactions").GetInt32()));
            using (await reader.ChannelAsync($"channel-posts/{post}/comments", HttpMethod.Post, new { body = "спасибо" })) { }
            using (var comments = await owner.ChannelAsync($"channel-posts/{post}/comments?offset=0"))
            {
                var comment = Assert.Single(comments.RootElement.GetProperty("comments").EnumerateArray());
                Assert.Equal("спасибо", comment.GetProperty("body").GetString());
                Assert.False(comments.RootElement.GetProperty("has_more").GetBoolean());
            }
            using (var all = await reader.ChannelAsync($"channels/{channel}/posts?offset=0&kind=all"))
            {
                // The channel now holds two posts, so the file post is picked out by id.
                var row = all.RootElement.GetProperty("posts").EnumerateArray().Single(p => p.GetProperty("id").GetString() == post.ToString());
                Assert.Equal(("🔥", 1), (row.GetProperty("my_reaction").GetString(), row.GetProperty("comments").GetInt32()));
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task PostsComeInPagesOfThirty()
    {
        var owner = (await server.SignUpAsync()).Client;
        string channel;
        using (var created = await owner.ChannelAsync("channels", HttpMethod.Post, new { title = "Страницы", description = "", category = "other" }))
            channel = created.RootElement.GetProperty("id").GetString()!;
        // 31 posts against a page of 30: offset 0 returns 30 with has_more true, and offset 30
        // returns the last one with has_more false.
        for (var i = 0; i < 31; i++)
            using (await owner.ChannelAsync($"channels/{channel}/posts", HttpMethod.Post, new { body = "пост " + i })) { }
        using var first = await owner.ChannelAsync($"channels/{channel}/posts?offset=0&kind=all");
        using var next = await owner.ChannelAsync($"channels/{channel}/posts?offset=30&kind=all");
        Assert.Equal((30, true), (first.RootElement.GetProperty("posts").GetArrayLength(), first.RootElement.GetProperty("has_more").GetBoolean()));
        Assert.Equal((1, false), (next.RootElement.GetProperty("posts").GetArrayLength(), next.RootElement.GetProperty("has_more").GetBoolean()));
    }
}
