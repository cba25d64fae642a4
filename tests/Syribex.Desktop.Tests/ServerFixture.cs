/*
 * Starts the server host in-process once for the "server" collection and points the desktop client
 * at it through two environment variables. It offers test helpers for reading the last emailed
 * code, signing up fresh accounts, making a pair, wrapping a peer as a ChatItem, and waiting for a
 * realtime event of one type. ProgressLog captures progress values without posting them to another
 * thread.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SyribexServer;

namespace Syribex.Desktop.Tests;

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

// The server stand-in in this process on a free loopback port; SYRIBEX_SERVER and SYRIBEX_UPDATES point at it.
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xunit runs before any test uses the fixture.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// A temp folder is passed as --updates and deleted when the fixture is disposed.
    /// </summary>
    internal string Updates { get; } = Directory.CreateTempSubdirectory("syribex-updates-").FullName;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, which is read back from _app.Urls after start. A
        // one-second lease lets RealtimeTests see a call end without waiting long.
        _app = SyribexServerHost.Create(["--urls", "http://127.0.0.1:0", "--updates", Updates,
            "--call-lease-seconds", "1", "--call-ring-seconds", "30"]);
        await _app.StartAsync();
        var address = _app.Urls.Single() + "/";
        // Set only after StartAsync, since the bound port is known only then.
        Environment.SetEnvironmentVariable("SYRIBEX_SERVER", address);
        Environment.SetEnvironmentVariable("SYRIBEX_UPDATES", address + "updates/");
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        Directory.Delete(Updates, true);
    }

    /// <summary>
    /// Asks the server's MailStandIn service for the last code it recorded for this email.
    /// </summary>
    internal string? Code(string email) => _app.Services.GetRequiredService<MailStandIn>().LastCode(email);

    // A new account signed in by email as MainWindow does it: code, verify, register, AcceptEmail.
    internal async Task<(DesktopClient Client, string Username)> SignUpAsync()
    {
        // The username is "u" plus 10 hex characters of a new GUID, so each call gets its own
        // account on the shared server.
        var username = "u" + Guid.NewGuid().ToString("N")[..10];
        var email = username + "@example.test";
        var client = new DesktopClient();
        using (await client.EmailAsync("code", new { email })) { }
        using var verified = await client.EmailAsync("verify", new { email, code = Code(email) });
        // A new email must pick a username. The verify response hands over the ticket that
        // register needs.
        Assert.True(verified.RootElement.GetProperty("needs_username").GetBoolean());
        using var done = await client.EmailAsync("register", new
        {
            email,
            ticket = verified.RootElement.GetProperty("ticket").GetString(),
            username,
            display_name = "Имя " + username
        });
        client.AcceptEmail(done);
        return (client, username);
    }

    internal async Task<(DesktopClient A, DesktopClient B)> PairAsync()
        => ((await SignUpAsync()).Client, (await SignUpAsync()).Client);

    /// <summary>
    /// Only the peer's profile id is filled in, and the name fields stay empty.
    /// </summary>
    internal static ChatItem Chat(DesktopClient peer) => new(peer.ProfileId!, "", "", "");

    // The next realtime event of a type, skipping the others (presence and the like).
    internal static async Task<JsonElement> NextAsync(DesktopClient client, ClientWebSocket socket, string type)
    {
        // One 10-second timeout covers every event skipped in the loop, not each event on its own.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            using var document = await client.ReceiveRealtimeEventAsync(socket, timeout.Token);
            // A null document, meaning no further event, fails the test instead of looping.
            Assert.NotNull(document);
            // Cloned so the element outlives the document, which is disposed at the end of this
            // iteration.
            if (document.RootElement.GetProperty("type").GetString() == type) return document.RootElement.Clone();
        }
    }
}

// Records every report at once, where Progress<T> would post it later.
internal sealed class ProgressLog : IProgress<int>
{
    internal List<int> Values { get; } = [];

    public void Report(int value)
    {
        // The lock guards against reports coming from other threads during uploads and downloads.
        lock (Values) Values.Add(value);
    }
}
