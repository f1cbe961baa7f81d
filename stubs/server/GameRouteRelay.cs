// Stands in for the launcher's server (see Program.cs): the game route relay, echoing the game's bytes.
using Microsoft.AspNetCore.Http.Features;

/// <summary>
/// Stands in for the launcher's server on the game route: the rf4-stream-v1 upgrade of
/// ResumableGameStream, echoing the game's bytes back as a stand-in for the game server. A route
/// (X-RF4-Route) outlives its links, so a dropped link resumes from the offsets both sides report.
/// </summary>
static class GameRouteRelay {
    const int Block = 16 * 1024;
    /// <summary>One route. The echo is the bytes received, kept from the launcher's last ack on.</summary>
    sealed class Route {
        internal long Acked, Received;
        internal readonly List<byte> Kept = new List<byte>();
        internal readonly SemaphoreSlim Wake = new SemaphoreSlim(0, 1);
    }

    internal static void Map(WebApplication app, StandIn state) {
        var live = new HashSet<CancellationTokenSource>();
        app.MapGet("/launcher/api/game-route", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var upgrade = context.Features.Get<IHttpUpgradeFeature>();
            var headers = context.Request.Headers;
            if (upgrade == null || !upgrade.IsUpgradableRequest || headers.Upgrade != "rf4-stream-v1") return StandIn.Error(400, "需要 rf4-stream-v1 升级");
            string id = headers["X-RF4-Route"];
            long.TryParse(headers["X-RF4-Received"], out long cursor);
            Route route;
            lock (state.Gate) {
                if (!account.Extra.TryGetValue("game-route", out object value)) account.Extra["game-route"] = value = new Dictionary<string, Route>();
                var routes = (Dictionary<string, Route>)value;
                // A new route starts at zero; a resumed one must be known to this account.
                if (headers["X-RF4-New"] == "1") routes[id] = new Route();
                if (!routes.TryGetValue(id, out route)) return StandIn.Error(404, "游戏连接不存在");
            }
            lock (route) context.Response.Headers["X-RF4-Received"] = route.Received.ToString();
            context.Response.Headers.Upgrade = "rf4-stream-v1";
            using var stream = await upgrade.UpgradeAsync();
            using var link = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            lock (state.Gate) live.Add(link);
            Task send = Send(stream, route, cursor, link.Token), receive = Receive(stream, route, link.Token);
            await Task.WhenAny(send, receive);
            link.Cancel(); context.Abort();
            await Task.WhenAll(Drain(send), Drain(receive));
            lock (state.Gate) live.Remove(link);
            return Results.Empty;
        });
        // Operator: closes every live route link (the routes stay, so the launcher resumes them).
        app.MapPost("/standin/drop-routes", (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            CancellationTokenSource[] links;
            lock (state.Gate) links = live.ToArray();
            foreach (var link in links) link.Cancel();
            return Results.Json(new { dropped = links.Length });
        });
    }

    static async Task Drain(Task task) { try { await task; } catch (Exception) { } }

    /// <summary>Frames as ResumableGameStream reads them: type (1 data, 2 heartbeat), offset, ack, length, payload.</summary>
    static async Task Send(Stream stream, Route route, long cursor, CancellationToken stop) {
        byte[] frame = new byte[21 + Block];
        while (true) {
            int n; long ack;
            lock (route) {
                n = (int)Math.Max(0, Math.Min(Block, route.Received - cursor)); ack = route.Received;
                route.Kept.CopyTo((int)(cursor - route.Acked), frame, 21, n);
            }
            frame[0] = (byte)(n > 0 ? 1 : 2);
            BitConverter.TryWriteBytes(frame.AsSpan(1), cursor); BitConverter.TryWriteBytes(frame.AsSpan(9), ack);
            BitConverter.TryWriteBytes(frame.AsSpan(17), n);
            await stream.WriteAsync(frame.AsMemory(0, 21 + n), stop); await stream.FlushAsync(stop);
            cursor += n;
            // Idle links carry a heartbeat at least every half second (the launcher cuts one silent for 3.2 s).
            if (n == 0) await route.Wake.WaitAsync(500, stop);
        }
    }

    static async Task Receive(Stream stream, Route route, CancellationToken stop) {
        byte[] header = new byte[21], body = new byte[Block];
        while (true) {
            await stream.ReadExactlyAsync(header, stop);
            long offset = BitConverter.ToInt64(header, 1), ack = BitConverter.ToInt64(header, 9);
            int size = BitConverter.ToInt32(header, 17);
            if (size < 0 || size > Block) throw new InvalidDataException("bad frame");
            await stream.ReadExactlyAsync(body, 0, size, stop);
            lock (route) {
                if (offset > route.Received) throw new InvalidDataException("gap in the game's bytes");
                // What the launcher acknowledges is no longer kept for a resend.
                if (ack > route.Acked && ack <= route.Received) { route.Kept.RemoveRange(0, (int)(ack - route.Acked)); route.Acked = ack; }
                // A frame resent after a resume is echoed only past what was already received.
                if (offset + size > route.Received) {
                    int start = (int)(route.Received - offset);
                    route.Kept.AddRange(new ArraySegment<byte>(body, start, size - start)); route.Received += size - start;
                }
            }
            if (route.Wake.CurrentCount == 0) try { route.Wake.Release(); } catch (SemaphoreFullException) { }
        }
    }
}
