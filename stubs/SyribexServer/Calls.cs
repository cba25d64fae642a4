// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
// Calls: invites that ring for call-ring-seconds, accepted calls kept alive by leases of call-lease-seconds, and signalling.
namespace SyribexServer;

static class Calls
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/calls/config", (ServerOptions options) => new { ice_servers = options.IceServers });

        app.MapPost("/calls", async (HttpContext ctx, State s) =>
        {
            var body = await Body.ReadAsync(ctx);
            var mode = body.Str("mode");
            if (mode is not ("audio" or "video")) throw new ApiError(400, "Звонок бывает только audio или video");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var peer = s.Peer(me, body.Str("peer_id"));
                var call = new Call(Wire.NewId(), me.Id, peer.Id, mode)
                {
                    Deadline = DateTimeOffset.UtcNow.AddSeconds(s.Options.CallRingSeconds),
                };
                s.Calls[call.Id] = call;
                s.Hub.Push(peer.Id, new
                {
                    type = "call_invite", call_id = call.Id, peer_id = me.Id, caller_name = me.Name, mode,
                    expires_at = call.Deadline.ToUnixTimeSeconds(),
                });
                return new { call_id = call.Id };
            }
        });

        app.MapPost("/calls/{id}/signal", async (HttpContext ctx, State s, string id) =>
        {
            var body = await Body.ReadAsync(ctx);
            var kind = body.Str("kind") ?? throw new ApiError(400, "Не указан kind");
            var payload = body.Raw("payload") ?? throw new ApiError(400, "Не указан payload");
            var me = ctx.Me();
            lock (s.Gate)
            {
                var call = Find(s, me, id);
                if (call.State is not ("ringing" or "accepted")) throw new ApiError(409, "Звонок уже завершён");
                s.Hub.Push(me.Id == call.CallerId ? call.CalleeId : call.CallerId,
                    new { type = "call_signal", call_id = call.Id, kind, payload });
            }
            return new { };
        });

        app.MapPost("/calls/{id}/{action}", (HttpContext ctx, State s, string id, string action) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                var call = Find(s, me, id);
                var callee = me.Id == call.CalleeId;
                var lease = DateTimeOffset.UtcNow.AddSeconds(s.Options.CallLeaseSeconds);
                switch (action)
                {
                    case "accept_leased":
                        Require(callee);
                        if (call.State == "ringing") s.SetCallState(call, "accepted", lease);
                        break;
                    case "heartbeat":
                        if (call.State == "accepted") call.Deadline = lease;
                        break;
                    case "decline":
                        Require(callee);
                        if (call.State == "ringing") s.SetCallState(call, "declined");
                        break;
                    case "cancel":
                        Require(!callee);
                        if (call.State is "ringing" or "accepted") s.SetCallState(call, call.State == "ringing" ? "cancelled" : "ended");
                        break;
                    case "end":
                        if (call.State is "ringing" or "accepted") s.SetCallState(call, "ended");
                        break;
                    default:
                        throw new ApiError(404, "Неизвестное действие со звонком");
                }
                return new { state = call.State };
            }
        });
    }

    static Call Find(State s, User me, string id)
    {
        if (!s.Calls.TryGetValue(id, out var call) || (me.Id != call.CallerId && me.Id != call.CalleeId))
            throw new ApiError(404, "Звонок не найден");
        s.ExpireCall(call);
        return call;
    }

    static void Require(bool allowed)
    {
        if (!allowed) throw new ApiError(403, "Это действие недоступно в этом звонке");
    }
}
