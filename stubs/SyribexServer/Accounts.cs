// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// Accounts and sessions: email codes, registration, Google sign-in, the session check and the user search.
using System.Text.RegularExpressions;

namespace SyribexServer;

static partial class Accounts
{
    [GeneratedRegex("^[A-Za-z0-9_]{4,24}$")]
    private static partial Regex UsernamePattern();

    public static void Map(WebApplication app)
    {
        app.MapPost("/auth/email/code", async (HttpContext ctx, State s, MailStandIn mail) =>
        {
            var email = Email((await Body.ReadAsync(ctx)).Str("email"));
            var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            lock (s.Gate) s.EmailCodes[email] = (code, DateTimeOffset.UtcNow.AddMinutes(5));
            mail.Send(email, code);
            return new { };
        });

        app.MapPost("/auth/email/verify", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            var email = Email(body.Str("email"));
            var code = body.Str("code")?.Trim();
            lock (s.Gate)
            {
                if (!s.EmailCodes.TryGetValue(email, out var sent) || sent.Code != code || sent.Until < DateTimeOffset.UtcNow)
                    throw new ApiError(400, "Неверный или устаревший код");
                s.EmailCodes.Remove(email);
                if (s.Users.Values.FirstOrDefault(u => u.Email == email) is { } user) return s.NewSession(user);
                var ticket = Wire.Token();
                s.Tickets[ticket] = (email, DateTimeOffset.UtcNow.AddMinutes(15));
                return new { needs_username = true, ticket };
            }
        });

        app.MapPost("/auth/email/register", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            var email = Email(body.Str("email"));
            var ticket = body.Str("ticket") ?? "";
            lock (s.Gate)
            {
                if (!s.Tickets.TryGetValue(ticket, out var issued) || issued.Email != email || issued.Until < DateTimeOffset.UtcNow)
                    throw new ApiError(400, "Подтверждение email устарело, запроси код заново");
                if (s.Users.Values.Any(u => u.Email == email)) throw new ApiError(409, "Этот email уже зарегистрирован");
                var user = CreateUser(s, email, body.Str("username"), body.Str("display_name"));
                s.Tickets.Remove(ticket);
                return s.NewSession(user);
            }
        });

        app.MapGet("/auth/google/start", (string? redirect_uri, string? state, GoogleStandIn google)
            => Results.Redirect(google.Consent(redirect_uri, state)));

        app.MapPost("/auth/google/complete", async (HttpContext ctx, State s, GoogleStandIn google) =>
        {
            var body = await Body.ReadAsync(ctx);
            var code = body.Str("code") ?? "";
            lock (s.Gate)
            {
                if (!google.IsValid(code)) throw new ApiError(400, "Вход через Google не подтверждён, попробуй ещё раз");
                var username = body.Str("username")?.Trim();
                var user = s.Users.Values.FirstOrDefault(u => google.Accounts.Contains(u.Id)
                               && u.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
                           ?? CreateUser(s, null, username, body.Str("display_name"));
                google.Accounts.Add(user.Id);
                google.Consume(code);
                return s.NewSession(user);
            }
        });

        app.MapGet("/auth/session", (HttpContext ctx) => new { profile_id = ctx.Me().Id });

        app.MapGet("/users/search", (HttpContext ctx, State s) =>
        {
            var q = ctx.QueryText("q");
            var me = ctx.Me();
            lock (s.Gate)
                return new
                {
                    users = q.Length == 0 ? [] : s.Users.Values
                        .Where(u => u.Id != me.Id && u.Username.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).Take(20)
                        .Select(u => new { id = u.Id, name = u.Name, username = u.Username }).ToArray(),
                };
        });
    }

    static string Email(string? email)
    {
        var normalized = MailStandIn.Normalize(email ?? "");
        return normalized.Length is > 2 and <= 254 && normalized.IndexOf('@') is > 0 and var at && at < normalized.Length - 1
            && !normalized.Any(char.IsWhiteSpace)
            ? normalized : throw new ApiError(400, "Неверный email");
    }

    static User CreateUser(State s, string? email, string? username, string? displayName)
    {
        username = username?.Trim() ?? "";
        if (!UsernamePattern().IsMatch(username))
            throw new ApiError(400, "Username: от 4 до 24 латинских букв, цифр или _");
        if (s.Users.Values.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "Этот username уже занят");
        var name = displayName?.Trim() is { Length: > 0 } given ? given[..Math.Min(given.Length, 64)] : username;
        var user = new User(Wire.NewId(), email, username, name);
        s.Users[user.Id] = user;
        return user;
    }
}
