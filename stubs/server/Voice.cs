// Stands in for the launcher's server (see Program.cs): the voice relay of nearby speech.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;

/// <summary>
/// The voice relay: a WebSocket (subprotocol rf4-voice-v1, bearer token) per worker. Text messages
/// are the client's VoiceState, binary ones its speech (1, sequence, a 164-byte block). Every 20 ms
/// each listener gets one mixed packet (1, epoch, stamp, count, then per speaker uid, 4 zero bytes,
/// x/y/z and the block) of the others in its scene within 15 units, in its current epoch; an empty
/// one each second keeps the client's 10 s receive timeout from firing.
/// </summary>
static class Voice {
    const int Block = 164, Entry = 12 + 12 + Block;

    sealed class Connection {
        internal Account Account;
        internal WebSocket Socket;
        internal string Scene = "offline";
        internal float[] P = new float[3];
        internal ulong Epoch, Stamp;
        internal bool Receive, Mic;
        internal readonly Stopwatch SinceState = Stopwatch.StartNew();
        /// <summary>Blocks waiting for this listener, per speaker, oldest first (at most 3 each).</summary>
        internal readonly Dictionary<Connection, Queue<byte[]>> Pending = new Dictionary<Connection, Queue<byte[]>>();
    }

    internal static void Map(WebApplication app, StandIn state) {
        var connections = new List<Connection>();
        app.Map("/launcher/api/voice", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains("rf4-voice-v1"))
                return StandIn.Error(400, "需要语音通道");
            using var socket = await context.WebSockets.AcceptWebSocketAsync("rf4-voice-v1");
            var me = new Connection { Account = account, Socket = socket };
            lock (connections) connections.Add(me);
            using var stop = new CancellationTokenSource();
            var mixing = Mix(me, connections, stop.Token);
            try { await Read(me, connections); }
            // A dropped socket or a malformed state ends the connection.
            catch (Exception e) { Console.WriteLine("voice " + account.Username + ": " + e.Message); }
            finally {
                lock (connections) connections.Remove(me);
                stop.Cancel();
                try { await mixing; } catch (Exception) { }
            }
            if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return Results.Empty;
        });
    }

    /// <summary>Takes states and speech until the client closes.</summary>
    static async Task Read(Connection me, List<Connection> connections) {
        var buffer = new byte[4096];
        while (true) {
            int used = 0;
            WebSocketReceiveResult result;
            do {
                result = await me.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, used, buffer.Length - used), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return;
                used += result.Count;
                if (used == buffer.Length && !result.EndOfMessage) return;
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Text) {
                using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(buffer, 0, used));
                var s = document.RootElement;
                var p = s.GetProperty("p");
                lock (connections) {
                    string scene = s.GetProperty("scene").GetString();
                    ulong epoch = s.GetProperty("epoch").GetUInt64();
                    bool receive = s.GetProperty("receive").GetBoolean(), mic = s.GetProperty("mic").GetBoolean();
                    // A new state drops what was queued for the old one.
                    if (epoch != me.Epoch || scene != me.Scene || receive != me.Receive || mic != me.Mic) me.Pending.Clear();
                    me.Scene = scene; me.Epoch = epoch; me.Receive = receive; me.Mic = mic;
                    me.Stamp = s.GetProperty("stamp").GetUInt64(); me.SinceState.Restart();
                    me.P = new[] { p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle() };
                }
            } else if (used == 5 + Block && buffer[0] == 1) {
                var block = buffer.AsSpan(5, Block).ToArray();
                lock (connections) {
                    if (!me.Mic) continue;
                    foreach (var listener in connections) {
                        if (!Hears(listener, me)) continue;
                        if (!listener.Pending.TryGetValue(me, out var queue)) listener.Pending[me] = queue = new Queue<byte[]>();
                        while (queue.Count >= 3) queue.Dequeue();
                        queue.Enqueue(block);
                    }
                }
            }
        }
    }

    /// <summary>Another player, listening, in the speaker's scene (a level) within 15 units.</summary>
    static bool Hears(Connection listener, Connection speaker) {
        if (listener.Account.Uid == speaker.Account.Uid || !listener.Receive || !speaker.Mic
            || listener.Scene != speaker.Scene || !speaker.Scene.StartsWith("level_")) return false;
        return Distance(listener, speaker) <= 15 * 15;
    }

    /// <summary>Every 20 ms: one block of each speaker still heard (the nearest 8) in one packet.</summary>
    static async Task Mix(Connection me, List<Connection> connections, CancellationToken stop) {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        var idle = Stopwatch.StartNew();
        while (await timer.WaitForNextTickAsync(stop)) {
            byte[] packet;
            lock (connections) {
                var heard = new List<(Connection speaker, byte[] block)>();
                foreach (var (speaker, queue) in me.Pending) {
                    // Speakers who left, moved away or closed the mic since are not sent.
                    if (!connections.Contains(speaker) || !Hears(me, speaker)) queue.Clear();
                    else if (queue.Count > 0) heard.Add((speaker, queue.Dequeue()));
                }
                if (heard.Count == 0 && idle.ElapsedMilliseconds < 1000) continue;
                heard = heard.OrderBy(h => Distance(me, h.speaker)).Take(8).ToList();
                packet = new byte[18 + heard.Count * Entry];
                packet[0] = 1;
                BitConverter.TryWriteBytes(packet.AsSpan(1), me.Epoch);
                // In the listener's clock: its last stamp plus the time since it came.
                BitConverter.TryWriteBytes(packet.AsSpan(9), me.Stamp + (ulong)me.SinceState.ElapsedMilliseconds);
                packet[17] = (byte)heard.Count;
                for (int i = 0; i < heard.Count; i++) {
                    int o = 18 + i * Entry;
                    BitConverter.TryWriteBytes(packet.AsSpan(o), heard[i].speaker.Account.Uid);
                    for (int j = 0; j < 3; j++) BitConverter.TryWriteBytes(packet.AsSpan(o + 12 + j * 4), heard[i].speaker.P[j]);
                    heard[i].block.CopyTo(packet, o + 24);
                }
            }
            idle.Restart();
            await me.Socket.SendAsync(packet, WebSocketMessageType.Binary, true, stop);
        }
    }

    static double Distance(Connection a, Connection b) {
        double distance = 0;
        for (int i = 0; i < 3; i++) { double d = (double)a.P[i] - b.P[i]; distance += d * d; }
        return distance;
    }
}
