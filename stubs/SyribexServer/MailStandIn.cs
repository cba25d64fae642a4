// Stand-in for the mail service (outside code that can't be had here), part of the in-memory Syribex server stand-in:
// instead of mailing the 6-digit email code it writes it to the console with Console.WriteLine,
// and keeps the last code of each address readable for tests.
using System.Collections.Concurrent;

namespace SyribexServer;

public sealed class MailStandIn
{
    readonly ConcurrentDictionary<string, string> _last = new();

    public static string Normalize(string email) => email.Trim().ToLowerInvariant();

    public string? LastCode(string email) => _last.TryGetValue(Normalize(email), out var code) ? code : null;

    internal void Send(string email, string code)
    {
        _last[Normalize(email)] = code;
        Console.WriteLine($"[почта] Код входа в Салом для {email}: {code}");
    }
}
