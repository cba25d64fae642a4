// Stand-in for Google's consent page (outside code that can't be had here), part of the in-memory Syribex server stand-in:
// auth/google/start redirects at once to redirect_uri?code=…&state=…; each code is good once and for 5 minutes.
// A code stands for a new Google identity, or for the identity of an account that Google sign-in created, when
// auth/google/complete is given that account's username.
namespace SyribexServer;

sealed class GoogleStandIn
{
    readonly Dictionary<string, DateTimeOffset> _codes = [];
    // The ids of the accounts that Google sign-in created, under State.Gate.
    public readonly HashSet<string> Accounts = [];

    public string Consent(string? redirectUri, string? state)
    {
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttp || !target.IsLoopback)
            throw new ApiError(400, "Адрес возврата должен быть http-адресом на этом компьютере");
        if (string.IsNullOrEmpty(state)) throw new ApiError(400, "Не указан state");
        var code = Wire.Token();
        lock (_codes) _codes[code] = DateTimeOffset.UtcNow.AddMinutes(5);
        var query = $"code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}";
        return new UriBuilder(target) { Query = (target.Query.Length > 1 ? target.Query[1..] + "&" : "") + query }.Uri.AbsoluteUri;
    }

    public bool IsValid(string code)
    {
        lock (_codes) return _codes.TryGetValue(code, out var until) && until > DateTimeOffset.UtcNow;
    }

    public void Consume(string code)
    {
        lock (_codes) _codes.Remove(code);
    }
}
