/*
 * Exercises the realtime websocket and the call and group endpoints against the shared server. The
 * areas covered are pushed message, typing and sync events, socket close, the call lifecycle, and
 * group membership and messaging. Each awaited event comes through ServerFixture.NextAsync, which
 * skips other event types and fails after ten seconds. The call steps rely on the fixture's
 * one-second call lease and 30-second ring time.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace Syribex.Desktop.Tests;

[Collection("server")]
public sealed class RealtimeTests(ServerFixture server)
{
    [Fact]
    public async Task MessagesTypingAndSyncReachThePeerSocketUntilItCloses()
    {
        var (alice, bob) = await server.PairAsync();
        // Bob's socket is opened before alice sends, so the message event is delivered on it.
        using var socket = await bob.ConnectRealtimeAsync("*", default);
        var sent = await alice.SendAsync(ServerFixture.Chat(bob), "привет", null, Guid.NewGuid());
        var pushed = await ServerFixture.NextAsync(bob, socket, "message");
        // ParseRealtimeMessage turns the pushed JSON into a ChatMessage from bob's side, so IsMine
        // is false.
        var message = bob.ParseRealtimeMessage(pushed.GetProperty("message"));
        Assert.Equal((sent.Id, "привет", false), (message.Id, message.Text, message.IsMine));
        Assert.Equal(alice.ProfileId, pushed.GetProperty("message").GetProperty("sender_id").GetString());

        await alice.SetTypingAsync(bob.ProfileId!, true, default);
        var typing = await ServerFixture.NextAsync(bob, socket, "typing");
        Assert.Equal((alice.ProfileId, true), (typing.GetProperty("peer_id").GetString(), typing.GetProperty("typing").GetBoolean()));
        // An edit reaches the peer as a "sync" event carrying the peer id, not as a new "message"
        // event.
        await alice.HeartbeatAsync(default);
        await alice.EditMessageAsync(sent.Id, "привет!");
        Assert.Equal(alice.ProfileId, (await ServerFixture.NextAsync(bob, socket, "sync")).GetProperty("peer_id").GetString());

        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        // After the output side is closed, receiving yields null instead of an event. The
        // 10-second token makes a hang fail the test.
        Assert.Null(await bob.ReceiveRealtimeEventAsync(socket, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token));
    }

    [Fact]
    public async Task CallsInviteAcceptRelaySignalsDeclineAndEndWhenTheLeaseLapsesOrTheCallerCancels()
    {
        var (alice, bob) = await server.PairAsync();
        using var aliceSocket = await alice.ConnectRealtimeAsync("*", default);
        using var bobSocket = await bob.ConnectRealtimeAsync("*", default);
        using (var config = await alice.CallConfigAsync())
            Assert.Equal(JsonValueKind.Array, config.RootElement.GetProperty("ice_servers").ValueKind);

        // Creating with video true gives an invite in "video" mode, and its expiry lies in the
        // future.
        using var created = await alice.CreateCallAsync(bob.ProfileId!, video: true);
        var callId = created.RootElement.GetProperty("call_id").GetString();
        var invite = await ServerFixture.NextAsync(bob, bobSocket, "call_invite");
        Assert.Equal((callId, alice.ProfileId, "video"), (invite.GetProperty("call_id").GetString(),
            invite.GetProperty("peer_id").GetString(), invite.GetProperty("mode").GetString()));
        Assert.True(invite.GetProperty("expires_at").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // "accept_leased" turns the call to accepted and tells the caller through a call_state
        // event.
        using (var accepted = await bob.UpdateCallAsync(callId!, "accept_leased"))
            Assert.Equal("accepted", accepted.RootElement.GetProperty("state").GetString());
        Assert.Equal("accepted", (await ServerFixture.NextAsync(alice, aliceSocket, "call_state")).GetProperty("state").GetString());
        using var offer = JsonDocument.Parse("""{"type":"offer","sdp":"v=0"}""");
        // The signal reaches bob with its kind and payload unchanged.
        await alice.SignalCallAsync(callId!, "offer", offer.RootElement);
        var signal = await ServerFixture.NextAsync(bob, bobSocket, "call_signal");
        Assert.Equal(("offer", "v=0"), (signal.GetProperty("kind").GetString(), signal.GetProperty("payload").GetProperty("sdp").GetString()));

        // No heartbeat within the one-second lease of this server: the call ends by itself.
        Assert.Equal("ended", (await ServerFixture.NextAsync(alice, aliceSocket, "call_state")).GetProperty("state").GetString());
        // A heartbeat after the lease has lapsed does not bring the call back. It reports ended.
        using (var late = await bob.UpdateCallAsync(callId!, "heartbeat"))
            Assert.Equal("ended", late.RootElement.GetProperty("state").GetString());

        using var second = await alice.CreateCallAsync(bob.ProfileId!, video: false);
        var secondId = second.RootElement.GetProperty("call_id").GetString()!;
        Assert.Equal("audio", (await ServerFixture.NextAsync(bob, bobSocket, "call_invite")).GetProperty("mode").GetString());
        // Once declined, a later accept still leaves the state declined.
        using (await bob.UpdateCallAsync(secondId, "decline")) { }
        Assert.Equal("declined", (await ServerFixture.NextAsync(alice, aliceSocket, "call_state")).GetProperty("state").GetString());
        using (var again = await bob.UpdateCallAsync(secondId, "accept_leased"))
            Assert.Equal("declined", again.RootElement.GetProperty("state").GetString());

        // The caller's page closes before it has seen «accepted»: CallWindow sends cancel, which ends the call.
        using var third = await alice.CreateCallAsync(bob.ProfileId!, video: false);
        var thirdId = third.RootElement.GetProperty("call_id").GetString()!;
        // Cancel still ends the call after bob has accepted it.
        using (await bob.UpdateCallAsync(thirdId, "accept_leased")) { }
        using (var cancelled = await alice.UpdateCallAsync(thirdId, "cancel"))
            Assert.Equal("ended", cancelled.RootElement.GetProperty("state").GetString());
    }

    [Fact]
    public async Task GroupsTakeMembersAndMessagesAndPushAnEvent()
    {
        var (alice, _) = await server.SignUpAsync();
        var (bob, bobName) = await server.SignUpAsync();
        // A new group holds only its creator. Adding an unknown username gives 404, and adding bob
        // raises the count to 2 for him as well.
        await alice.CreateGroupAsync("Друзья", "");
        var group = Assert.Single(await alice.GroupsAsync());
        Assert.Equal(("Друзья", 1), (group.Title, group.Members));
        var unknown = await Assert.ThrowsAsync<HttpRequestException>(() => alice.AddGroupMemberAsync(group.Id, "nobody_here"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        await alice.AddGroupMemberAsync(group.Id, bobName);
        Assert.Equal(2, Assert.Single(await bob.GroupsAsync()).Members);

        using var socket = await bob.ConnectRealtimeAsync("*", default);
        var clientId = Guid.NewGuid().ToString();
        // Resending with the same client id returns the same id. Bob is told through a group_event
        // naming the group, and then reads the message himself.
        var sent = await alice.SendGroupMessageAsync(group.Id, "всем привет", clientId);
        Assert.True(sent.Mine);
        Assert.Equal(sent.Id, (await alice.SendGroupMessageAsync(group.Id, "всем привет", clientId)).Id);
        Assert.Equal(group.Id, (await ServerFixture.NextAsync(bob, socket, "group_event")).GetProperty("group_id").GetString());
        var received = Assert.Single(await bob.GroupMessagesAsync(group.Id, 0, 100));
        Assert.Equal((false, "всем привет"), (received.Mine, received.Text));
        Assert.False(string.IsNullOrEmpty(received.SenderName));
    }
}
