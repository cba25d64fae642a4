// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// Channels as ChannelsWindow uses them: catalogue pages of 30, subscriptions, posts, file posts, reactions and comments.
namespace SyribexServer;

sealed record Channel(string Id, string OwnerId, string Title, string Description, string Category)
{
    public readonly HashSet<string> Subscribers = [];
    public readonly List<Post> Posts = [];
}

sealed record Post(string Id, string ChannelId, string Body, FileData? File)
{
    public readonly Dictionary<string, string> Reactions = [];
    public readonly List<Comment> Comments = [];
}

sealed record Comment(string Id, string AuthorId, string Body);

static class Channels
{
    const int Page = 30;
    static readonly string[] Categories = ["news", "music", "movies", "games", "other"];
    static readonly string[] ReactionChoices = ["👍", "❤️", "🔥", "😂", "😮", "😢", "👏", "🎉"];

    public static void Map(WebApplication app)
    {
        app.MapGet("/channels", (HttpContext ctx, State s) =>
        {
            var offset = ctx.QueryInt("offset", 0);
            var mine = ctx.QueryBool("mine") ?? false;
            var q = ctx.QueryText("q");
            var category = ctx.QueryText("category");
            if (category.Length > 0 && !Categories.Contains(category)) throw new ApiError(400, "Неизвестная категория");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var found = s.Channels.Values
                    .Where(c => (!mine || c.OwnerId == me.Id || c.Subscribers.Contains(me.Id))
                                && c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                                && (category.Length == 0 || c.Category == category))
                    .OrderByDescending(c => c.Subscribers.Count).ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Id)
                    .Skip(offset).Take(Page + 1).ToList();
                return new
                {
                    channels = found.Take(Page).Select(c => new { id = c.Id, title = c.Title, category = c.Category, subscribers = c.Subscribers.Count }).ToArray(),
                    has_more = found.Count > Page,
                };
            }
        });

        app.MapPost("/channels", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            var title = body.Str("title")?.Trim() ?? "";
            var description = body.Str("description")?.Trim() ?? "";
            var category = body.Str("category") ?? "other";
            if (title.Length is < 2 or > 60) throw new ApiError(400, "Название канала: от 2 до 60 символов");
            if (description.Length > 700) throw new ApiError(400, "Описание канала: до 700 символов");
            if (!Categories.Contains(category)) throw new ApiError(400, "Неизвестная категория");
            var channel = new Channel(Wire.NewId(), ctx.Me().Id, title, description, category);
            lock (s.Gate) s.Channels[channel.Id] = channel;
            return new { id = channel.Id };
        });

        app.MapGet("/channels/{id}", (HttpContext ctx, State s, string id) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                var c = Find(s, id);
                return new
                {
                    id = c.Id, title = c.Title, description = c.Description, category = c.Category,
                    subscribers = c.Subscribers.Count, owner_id = c.OwnerId, subscribed = c.Subscribers.Contains(me.Id) ? 1 : 0,
                };
            }
        });

        app.MapPut("/channels/{id}/subscription", (HttpContext ctx, State s, string id) =>
        {
            var enabled = ctx.QueryBool("enabled") ?? throw new ApiError(400, "Не указан параметр enabled");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var c = Find(s, id);
                if (enabled) c.Subscribers.Add(me.Id);
                else c.Subscribers.Remove(me.Id);
            }
            return new { };
        });

        app.MapGet("/channels/{id}/posts", (HttpContext ctx, State s, string id) =>
        {
            var offset = ctx.QueryInt("offset", 0);
            var kind = ctx.QueryText("kind") is { Length: > 0 } given ? given : "all";
            Func<Post, bool> filter = kind switch
            {
                "all" => _ => true,
                "media" => p => p.File is { } f && (f.IsPhoto || f.Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)),
                "files" => p => p.File is { } f && !f.IsPhoto && !f.Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase),
                "links" => p => p.Body.Contains("http://", StringComparison.OrdinalIgnoreCase) || p.Body.Contains("https://", StringComparison.OrdinalIgnoreCase),
                _ => throw new ApiError(400, "Неизвестный вид публикаций"),
            };
            var me = ctx.Me();
            lock (s.Gate)
            {
                var found = Enumerable.Reverse(Find(s, id).Posts).Where(filter).Skip(offset).Take(Page + 1).ToList();
                return new
                {
                    posts = found.Take(Page).Select(p => PostJson(p, me)).ToArray(),
                    has_more = found.Count > Page,
                    reaction_choices = ReactionChoices,
                };
            }
        });

        app.MapPost("/channels/{id}/posts", async (HttpContext ctx, State s, string id) =>
        {
            var text = (await Body.ReadAsync(ctx)).Str("body")?.Trim() ?? "";
            var me = ctx.Me();
            lock (s.Gate)
            {
                var c = Owned(s, me, id);
                if (text.Length is < 1 or > 4000) throw new ApiError(400, "Публикация: от 1 до 4000 символов");
                return PostJson(Publish(s, c, new Post(Wire.NewId(), c.Id, text, null)), me);
            }
        });

        app.MapPut("/channels/{id}/posts/{post}/file", async (HttpContext ctx, State s, string id, string post) =>
        {
            if (!Guid.TryParse(post, out var postId)) throw new ApiError(400, "Идентификатор публикации должен быть GUID");
            var me = ctx.Me();
            var form = await Wire.ReadFormAsync(ctx);
            var caption = form["caption"].ToString().Trim();
            if (caption.Length > 400) throw new ApiError(400, "Подпись может содержать до 400 символов");
            if (form.Files.GetFiles("file") is not [var part]) throw new ApiError(400, "Приложи один файл");
            var file = await FileData.ReadAsync(part, ctx.RequestAborted);
            lock (s.Gate)
            {
                var c = Owned(s, me, id);
                if (s.Posts.TryGetValue(postId.ToString(), out var existing))
                    return existing.ChannelId == c.Id ? PostJson(existing, me) : throw new ApiError(409, "Публикация с таким id уже есть");
                return PostJson(Publish(s, c, new Post(postId.ToString(), c.Id, caption, file)), me);
            }
        });

        app.MapGet("/channel-posts/{id}/file", (State s, string id) =>
        {
            lock (s.Gate)
                return FindPost(s, id).File is { } file
                    ? Results.Bytes(file.Data, file.Mime)
                    : throw new ApiError(404, "У публикации нет файла");
        });

        app.MapPut("/channel-posts/{id}/reaction", async (HttpContext ctx, State s, string id) =>
        {
            var emoji = (await Body.ReadAsync(ctx)).Str("emoji");
            if (!string.IsNullOrEmpty(emoji) && !ReactionChoices.Contains(emoji)) throw new ApiError(400, "Такой реакции нет");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var p = FindPost(s, id);
                if (string.IsNullOrEmpty(emoji)) p.Reactions.Remove(me.Id);
                else p.Reactions[me.Id] = emoji;
                return new { emoji = p.Reactions.GetValueOrDefault(me.Id), reactions = p.Reactions.Count };
            }
        });

        app.MapGet("/channel-posts/{id}/comments", (HttpContext ctx, State s, string id) =>
        {
            var offset = ctx.QueryInt("offset", 0);
            lock (s.Gate)
            {
                var found = FindPost(s, id).Comments.Skip(offset).Take(Page + 1).ToList();
                return new { comments = found.Take(Page).Select(c => CommentJson(s, c)).ToArray(), has_more = found.Count > Page };
            }
        });

        app.MapPost("/channel-posts/{id}/comments", async (HttpContext ctx, State s, string id) =>
        {
            var text = (await Body.ReadAsync(ctx)).Str("body")?.Trim() ?? "";
            if (text.Length is < 1 or > 4000) throw new ApiError(400, "Комментарий: от 1 до 4000 символов");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var comment = new Comment(Wire.NewId(), me.Id, text);
                FindPost(s, id).Comments.Add(comment);
                return CommentJson(s, comment);
            }
        });
    }

    static Channel Find(State s, string id)
        => s.Channels.GetValueOrDefault(id) ?? throw new ApiError(404, "Канал не найден");

    static Channel Owned(State s, User me, string id)
        => Find(s, id) is var c && c.OwnerId == me.Id ? c : throw new ApiError(403, "Публиковать может только владелец канала");

    static Post FindPost(State s, string id)
        => (Guid.TryParse(id, out var guid) ? s.Posts.GetValueOrDefault(guid.ToString()) : null)
           ?? throw new ApiError(404, "Публикация не найдена");

    static Post Publish(State s, Channel c, Post post)
    {
        c.Posts.Add(post);
        s.Posts[post.Id] = post;
        return post;
    }

    static object PostJson(Post p, User me) => new
    {
        id = p.Id, body = p.Body, file_name = p.File?.Name, file_mime = p.File?.Mime,
        my_reaction = p.Reactions.GetValueOrDefault(me.Id), reactions = p.Reactions.Count, comments = p.Comments.Count,
    };

    static object CommentJson(State s, Comment c) => new { id = c.Id, author = s.Users[c.AuthorId].Name, body = c.Body };
}
