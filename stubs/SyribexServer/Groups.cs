// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// Groups as GroupsWindow uses them: the caller's groups, members, and group messages with a group_event push.
namespace SyribexServer;

sealed record Group(string Id, string OwnerId, string Title, string Description)
{
    public readonly List<string> Members = [OwnerId];
    public readonly List<GroupMessage> Messages = [];
}

sealed record GroupMessage(string Id, string SenderId, string Text, string? ClientId);

static class Groups
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/groups", (HttpContext ctx, State s) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return new
                {
                    groups = s.Groups.Values.Where(g => g.Members.Contains(me.Id))
                        .OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Id)
                        .Select(g => GroupJson(g, me)).ToArray(),
                };
        });

        app.MapPost("/groups", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            var title = body.Str("title")?.Trim() ?? "";
            var description = body.Str("description")?.Trim() ?? "";
            if (title.Length is < 2 or > 60) throw new ApiError(400, "Название группы: от 2 до 60 символов");
            if (description.Length > 700) throw new ApiError(400, "Описание группы: до 700 символов");
            var me = ctx.Me();
            var group = new Group(Wire.NewId(), me.Id, title, description);
            lock (s.Gate) s.Groups[group.Id] = group;
            return GroupJson(group, me);
        });

        app.MapPost("/groups/{id}/members", async (HttpContext ctx, State s, string id) =>
        {
            var username = (await Body.ReadAsync(ctx)).Str("username")?.Trim().TrimStart('@') ?? "";
            var me = ctx.Me();
            lock (s.Gate)
            {
                var group = Member(s, me, id);
                var user = s.Users.Values.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
                           ?? throw new ApiError(404, "Пользователь не найден");
                if (!group.Members.Contains(user.Id)) group.Members.Add(user.Id);
            }
            return new { };
        });

        app.MapGet("/groups/{id}/messages", (HttpContext ctx, State s, string id) =>
        {
            var offset = ctx.QueryInt("offset", 0);
            var limit = Math.Clamp(ctx.QueryInt("limit", 100), 1, 200);
            var me = ctx.Me();
            lock (s.Gate)
            {
                var all = Member(s, me, id).Messages;
                var end = Math.Max(0, all.Count - offset);
                var start = Math.Max(0, end - limit);
                return new { messages = all[start..end].Select(m => MessageJson(s, m, me)).ToArray() };
            }
        });

        app.MapPost("/groups/{id}/messages", async (HttpContext ctx, State s, string id) =>
        {
            var body = await Body.ReadAsync(ctx);
            var text = body.Str("text")?.Trim() ?? "";
            var clientId = body.Str("client_id") is { Length: > 0 } given ? given : null;
            var me = ctx.Me();
            lock (s.Gate)
            {
                var group = Member(s, me, id);
                if (group.Messages.FirstOrDefault(m => clientId is not null && m.ClientId == clientId && m.SenderId == me.Id) is { } first)
                    return MessageJson(s, first, me);
                if (text.Length is < 1 or > 4000) throw new ApiError(400, "Сообщение: от 1 до 4000 символов");
                var message = new GroupMessage(Wire.NewId(), me.Id, text, clientId);
                group.Messages.Add(message);
                foreach (var member in group.Members.Where(m => m != me.Id)) s.Hub.Push(member, new { type = "group_event", group_id = group.Id });
                return MessageJson(s, message, me);
            }
        });
    }

    static Group Member(State s, User me, string id)
    {
        var group = s.Groups.GetValueOrDefault(id) ?? throw new ApiError(404, "Группа не найдена");
        return group.Members.Contains(me.Id) ? group : throw new ApiError(403, "Ты не участник этой группы");
    }

    static object GroupJson(Group g, User me)
        => new { id = g.Id, title = g.Title, members = g.Members.Count, my_role = g.OwnerId == me.Id ? "владелец" : "участник" };

    static object MessageJson(State s, GroupMessage m, User me)
        => new { id = m.Id, sender_name = s.Users[m.SenderId].Name, mine = m.SenderId == me.Id, text = m.Text, reaction_summary = "" };
}
