/*
 * Keeps the local player's presence exchanged with the server, preferring UDP and falling back to
 * HTTPS. Exchange stores the newest state and starts two loops once: SendLoop paces UDP sends at
 * the rate controller's Hz, and ControlLoop obtains UDP tickets, drops silent channels, runs the
 * HTTPS fallback and fetches periodic snapshots. Each ticket opens a Channel with its own
 * ReceiveLoop, which verifies datagrams, applies rosters and reassembles peer data into wire. All
 * shared state is guarded by gate, and ResetScene bumps generation so async work started for an
 * older scene discards its result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal sealed class PeerTransport : IDisposable
{
    private sealed class Channel
    {
        internal UdpClient socket;
        internal byte[] id, key;
        /// <summary>
        /// renew is the UTC time after which ControlLoop requests a new ticket; opened and
        /// lastRoster are Stopwatch timestamps used to detect a silent channel.
        /// </summary>
        internal DateTime renew;
        internal long opened, lastRoster;
        internal IPEndPoint target;
    }
    private readonly PresenceWire wire; private readonly string token, instance; private readonly PeerSettings settings;
    private readonly EndpointRing udpRing = new EndpointRing(EndpointRoutes.Hosts); private bool udpInitialized;
    /// <summary>
    /// sequence starts from the current UTC ticks and only grows; it numbers UDP and HTTPS requests
    /// alike and is raised by Exchange.
    /// </summary>
    private readonly object gate = new object(); private Channel channel; private PresenceState latest; private long submittedAt, rosterAt, lastReliable, sequence = DateTime.UtcNow.Ticks, lastSent;
    private ulong rosterSeq; private PresenceReply roster; private Task reliableRequest = Task.CompletedTask, ticketTask = Task.CompletedTask; private long retryAt; private long generation; private bool started; private volatile bool stopped;
    private readonly Dictionary<long, ulong> expected = new Dictionary<long, ulong>(); private readonly Dictionary<long, PeerAssembly> assemblies = new Dictionary<long, PeerAssembly>();
    private readonly PeerRateController rate; internal long BytesSent, BytesReceived, SendCount, MissedDeadlines; internal int Timeouts; internal double MaxSendIntervalMs;
    private static long ClockMs { get { return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency); } }
    internal int EffectiveHz { get { return rate.Hz; } }
    internal long LastSequence { get { return Interlocked.Read(ref sequence); } }
    internal string Mode { get; private set; } = "connecting"; internal string Phase { get; private set; } = "starting"; internal string LastFailure { get; private set; } = "";
    internal PeerTransport(PresenceWire w, string token, string gameInstance, PeerSettings s) { wire = w; this.token = token; instance = gameInstance; settings = s; settings.Validate(); rate = new PeerRateController(settings.send_hz); }
    /// <summary>
    /// Reads a UInt16 length-prefixed UTF-8 string, rejecting lengths above max, truncated input
    /// and invalid UTF-8, since the decoder is created to throw.
    /// </summary>
    private static string Text(BinaryReader r, int max) { int n = r.ReadUInt16(); if (n > max) throw new InvalidDataException(); var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return new System.Text.UTF8Encoding(false, true).GetString(b); }
    private void Send(Channel c, byte kind, ulong seq, byte[] raw)
    {
        // Pack can return several datagrams for one payload; each goes to the channel's target and
        // is counted in BytesSent.
        foreach (var d in PeerDatagram.Pack(kind, c.id, c.key, seq, 0, raw)) { c.socket.Send(d, d.Length, c.target); Interlocked.Add(ref BytesSent, d.Length); }
    }
    internal string UdpEntry { get { lock (gate) return channel == null ? udpRing.Current : channel.target.Address.ToString(); } }
    private static string ErrorCode(Exception e)
    {
        var web = e as WebException;
        if (web != null)
        {
            var response = web.Response as HttpWebResponse;
            // The response is closed after its status is read, as nothing else here disposes it.
            if (response != null) { int code = (int)response.StatusCode; response.Close(); return "HTTP " + code.ToString(); }
            return web.Status.ToString();
        }
        return e.GetType().Name;
    }
    private async Task Ticket(long epoch)
    {
        try
        {
            var reply = Program.Json.Deserialize<PeerTicketReply>(await Api.Request("/launcher/api/peer-ticket", "POST", Program.Json.Serialize(new { instance }), token, null, false));
            var ticket = Convert.FromBase64String(reply.ticket); var key = Convert.FromBase64String(reply.key);
            // Rejects a reply unless the ticket is 16 bytes, the key 32, the port valid and the
            // lifetime 10 to 300 s.
            if (ticket.Length != 16 || key.Length != 32 || reply.port <= 0 || reply.port > 65535 || reply.expires_in < 10 || reply.expires_in > 300) throw new InvalidDataException();
            Channel next;
            lock (gate)
            {
                // A scene reset while the request was in flight changes generation, so its ticket
                // is discarded.
                if (stopped || latest == null || epoch != generation) return;
                if (!udpInitialized) { udpRing.Prefer(EndpointRoutes.ApiRing.Current); udpInitialized = true; }
                // renew is 15 s before expiry but at least 5 s ahead: expires_in 60 renews after
                // 45 s, expires_in 12 after 5 s.
                next = new Channel
                {
                    id = ticket,
                    key = key,
                    target = new IPEndPoint(IPAddress.Parse(EndpointRoutes.Enabled ? udpRing.Current : new Uri("https://203.0.113.5:8445").Host), reply.port),
                    socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0)),
                    renew = DateTime.UtcNow.AddSeconds(Math.Max(5, reply.expires_in - 15)),
                    opened = Stopwatch.GetTimestamp()
                };
                // The 500 ms receive timeout makes ReceiveLoop's blocking Receive return regularly
                // so it can notice stopped.
                try { next.socket.Client.ReceiveBufferSize = 4194304; next.socket.Client.SendBufferSize = 1048576; next.socket.Client.ReceiveTimeout = 500; }
                catch { next.socket.Close(); throw; }
                // Closing the old socket ends its ReceiveLoop through ObjectDisposedException or
                // the channel check.
                if (channel != null) channel.socket.Close();
                channel = next;
                assemblies.Clear();
                Phase = "udp-probe";
            }
            Task.Run(() => ReceiveLoop(next));
        }
        catch (Exception error) { lock (gate) { if (epoch == generation) { retryAt = ClockMs + 4000; LastFailure = "ticket " + ErrorCode(error); } } }
    }
    /// <summary>
    /// Called under gate. Layout: "RFR1", own uid, scene text, map count, then up to 64 pairs of
    /// peer uid and nonzero version, with no duplicates and not the own uid.
    /// </summary>
    private void ReadRoster(Channel c, byte[] raw, ulong seq)
    {
        if (seq <= rosterSeq) return;
        using (var stream = new MemoryStream(raw)) using (var r = new BinaryReader(stream))
        {
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "RFR1") throw new InvalidDataException();
            var next = new PresenceReply { uid = r.ReadInt64(), scene = Text(r, 80), map_count = r.ReadUInt16() };
            int count = r.ReadUInt16();
            if (count > 64 || next.uid <= 0 || next.map_count > 4096) throw new InvalidDataException();
            var roster = new Dictionary<long, ulong>();
            for (int index = 0; index < count; index++)
            {
                long uid = r.ReadInt64(); ulong version = r.ReadUInt64();
                if (uid <= 0 || uid == next.uid || version == 0 || roster.ContainsKey(uid)) throw new InvalidDataException();
                roster.Add(uid, version);
            }
            // Trailing bytes or a roster for another scene are ignored silently instead of
            // throwing.
            if (stream.Position != stream.Length || latest == null || next.scene != latest.scene) return;
            if (this.roster != null && this.roster.scene != next.scene) wire.Reset();
            this.roster = next; rate.Observe(next.map_count, ClockMs); rosterSeq = seq; c.lastRoster = rosterAt = Stopwatch.GetTimestamp(); Phase = "udp"; LastFailure = "";
            expected.Clear(); foreach (var entry in roster) expected.Add(entry.Key, entry.Value);
            wire.Retain(expected.Keys);
            // Partial assemblies for uids no longer in the roster are dropped.
            foreach (var uid in assemblies.Keys.Where(uid => !expected.ContainsKey(uid)).ToArray()) assemblies.Remove(uid);
            Mode = "udp";
        }
    }
    private void ReceiveLoop(Channel c)
    {
        while (!stopped)
        {
            try
            {
                IPEndPoint remote = null;
                var data = c.socket.Receive(ref remote);
                Interlocked.Add(ref BytesReceived, data.Length);
                // Accepts only datagrams from the target port, from the target address or a listed
                // route host, that verify against this channel's id and key.
                if (remote == null || remote.Port != c.target.Port || (!remote.Address.Equals(c.target.Address) && (!EndpointRoutes.Enabled || Array.IndexOf(EndpointRoutes.Hosts, remote.Address.ToString()) < 0)) || !PeerDatagram.Verify(data, c.id, c.key)) continue;
                ulong seq = BitConverter.ToUInt64(data, 24);
                // A sequence above the highest one issued locally cannot answer any request sent
                // here, so the datagram is dropped.
                if (seq > (ulong)LastSequence) continue;
                // A kind 4 datagram of 80 bytes has its payload echoed back as kind 5 with the
                // same sequence, without taking gate.
                if (data[4] == 4 && data.Length == 80) { Send(c, 5, seq, data.Skip(PeerDatagram.Header).ToArray()); continue; }
                lock (gate)
                {
                    // The channel was replaced, so this loop ends and leaves the new channel's
                    // loop in charge.
                    if (c != channel) break;
                    if (data[4] == 2)
                    {
                        if (BitConverter.ToUInt16(data, 42) == 1 && BitConverter.ToUInt16(data, 40) == 0) ReadRoster(c, data.Skip(PeerDatagram.Header).ToArray(), seq);
                        continue;
                    }
                    if (data[4] != 3 || roster == null || latest == null || roster.scene != latest.scene) continue;
                    long uid = BitConverter.ToInt64(data, 32);
                    if (!expected.ContainsKey(uid)) continue;
                    PeerAssembly part;
                    // An assembly older than one second (Stopwatch.Frequency ticks) is restarted,
                    // so stale fragments never combine with new ones.
                    if (!assemblies.TryGetValue(uid, out part) || Stopwatch.GetTimestamp() - part.stamp > Stopwatch.Frequency) { part = new PeerAssembly(); assemblies[uid] = part; }
                    var raw = part.Add(data);
                    if (raw == null) continue;
                    // Expanded peer data is capped at 32768 bytes; undecodable data makes wire
                    // forget that peer.
                    try { wire.DecodePeer(PeerDatagram.Expand(raw, 32768), uid, roster.uid, roster.scene, expected[uid]); }
                    catch (InvalidDataException) { wire.Forget(uid); }
                }
            }
            catch (SocketException error) { if (error.SocketErrorCode != SocketError.TimedOut) { lock (gate) if (c != channel) break; Thread.Sleep(10); } }
            catch (ObjectDisposedException) { break; }
            catch (InvalidDataException) { }
            catch (IOException) { }
        }
    }
    private async Task SendLoop()
    {
        // Sends are scheduled against an absolute deadline that advances one frame per send, so a
        // late send does not shift later ones.
        double deadline = Stopwatch.GetTimestamp();
        while (!stopped)
        {
            double frame = Stopwatch.Frequency / (double)EffectiveHz;
            double remaining = (deadline - Stopwatch.GetTimestamp()) * 1000.0 / Stopwatch.Frequency;
            if (remaining > 1) { await Task.Delay(Math.Max(1, (int)remaining)); continue; }
            deadline += frame;
            // When more than a frame behind, the miss is counted and the schedule restarts from
            // now instead of sending a burst: at 20 Hz the frame is 50 ms, so a lag over 100 ms
            // triggers this.
            if (Stopwatch.GetTimestamp() > deadline + frame) { Interlocked.Increment(ref MissedDeadlines); deadline = Stopwatch.GetTimestamp() + frame; }
            PresenceState state; PresenceKnown[] known; Channel c;
            lock (gate)
            {
                state = latest; c = channel; known = wire.Known();
                // A state not resubmitted through Exchange within 2 s is stale and is not sent.
                if (Stopwatch.GetTimestamp() - submittedAt > 2L * Stopwatch.Frequency) state = null;
            }
            // Resetting lastSent keeps the idle gap out of MaxSendIntervalMs.
            if (state == null || c == null) { lastSent = 0; continue; }
            var seq = Interlocked.Increment(ref sequence);
            var request = new PeerUDPRequest { instance = instance, seq = seq, scene = state.scene, p = state.p, q = state.q, action = state.action, avatar = state.avatar, bones = state.bones, known = known, send_detail = settings.send_detail, receive_detail = settings.receive_detail };
            try
            {
                var raw = PeerDatagram.Compress(System.Text.Encoding.UTF8.GetBytes(Program.Json.Serialize(request)));
                lock (gate)
                {
                    // Rechecked under gate because the channel or scene may have changed during
                    // serialization.
                    if (latest == null || c != channel || state.scene != latest.scene) continue;
                    Send(c, 1, (ulong)seq, raw);
                }
                long now = Stopwatch.GetTimestamp();
                if (lastSent > 0) MaxSendIntervalMs = Math.Max(MaxSendIntervalMs, (now - lastSent) * 1000.0 / Stopwatch.Frequency);
                lastSent = now;
                Interlocked.Increment(ref SendCount);
            }
            catch (SocketException) { lock (gate) Timeouts++; }
            catch (ObjectDisposedException) { }
            catch (InvalidDataException) { lock (gate) Timeouts++; }
        }
    }
    /// <summary>
    /// HTTPS fallback used only while no UDP channel exists. The request is stored in
    /// reliableRequest so SuspendAndDrain can await it, and its reply applies only if generation
    /// and scene are unchanged and its sequence is newer than the last roster.
    /// </summary>
    private async Task Reliable(PresenceState state, long epoch)
    {
        Task<byte[]> request;
        long seq;
        lock (gate)
        {
            if (stopped || latest == null || epoch != generation || channel != null) return;
            seq = Interlocked.Increment(ref sequence);
            var body = new PresenceDeltaRequest { instance = instance, seq = seq, scene = state.scene, p = state.p, q = state.q, action = state.action, avatar = state.avatar, bones = state.bones, known = new PresenceKnown[0] };
            Phase = "https-request";
            reliableRequest = request = PresenceWire.Request(Program.Json.Serialize(body), token, "/launcher/api/presence-v2");
        }
        byte[] raw = await request;
        var reply = new PresenceWire().Decode(raw);
        lock (gate)
        {
            if (stopped || epoch != generation || latest == null || reply.scene != latest.scene || (ulong)seq <= rosterSeq) return;
            roster = reply; rosterSeq = (ulong)seq; rosterAt = Stopwatch.GetTimestamp(); rate.Observe(reply.map_count, ClockMs); wire.Merge(reply);
            expected.Clear(); foreach (var player in reply.players) expected[player.uid] = player.version;
            wire.Retain(expected.Keys); Mode = "https-fallback"; Phase = "https"; LastFailure = "";
        }
    }
    private async Task ControlLoop()
    {
        while (!stopped)
        {
            var clock = Stopwatch.StartNew();
            try
            {
                PresenceState state; bool snapshot = false; Channel c; long epoch;
                lock (gate)
                {
                    long now = Stopwatch.GetTimestamp();
                    state = now - submittedAt <= 2L * Stopwatch.Frequency ? latest : null;
                    epoch = generation; c = channel;
                    if (state != null)
                    {
                        // A channel with no roster for 1.25 s since it opened or last delivered
                        // one is dropped, its host marked failed and new tickets held off for 6 s.
                        if (c != null && now - Math.Max(c.opened, c.lastRoster) > Stopwatch.Frequency * 5 / 4)
                        {
                            channel = null; c.socket.Close(); udpRing.Failed(c.target.Address.ToString()); c = null; retryAt = ClockMs + 6000; Timeouts++; Phase = "udp-silent";
                        }
                        // At most one ticket request runs at a time, and only after any backoff
                        // has passed.
                        if ((c == null || DateTime.UtcNow >= c.renew) && ClockMs >= retryAt && ticketTask.IsCompleted) ticketTask = Task.Run(() => Ticket(epoch));
                        // Once UDP has delivered a roster, a full HTTPS snapshot is fetched at
                        // most every 2 s and merged into wire.
                        if (c != null && c.lastRoster > 0 && now - lastReliable > 2L * Stopwatch.Frequency) { snapshot = true; lastReliable = now; }
                    }
                }
                if (state != null && c == null) await Reliable(state, epoch);
                else if (snapshot)
                {
                    var raw = await PresenceWire.Request(Program.Json.Serialize(new { instance }), token, "/launcher/api/peer-snapshot");
                    var reply = new PresenceWire().Decode(raw);
                    lock (gate) if (epoch == generation && c == channel && latest != null && roster != null && reply.scene == latest.scene) { wire.Merge(reply); wire.Retain(expected.Keys); }
                }
            }
            catch (Exception error) { if (!(error is ObjectDisposedException)) { lock (gate) { Timeouts++; LastFailure = Phase + " " + ErrorCode(error); } } }
            // Each pass lasts one frame: at 20 Hz with 15 ms of work the wait is 35 ms, never
            // below 1 ms.
            await Task.Delay(Math.Max(1, (int)(1000.0 / EffectiveHz - clock.Elapsed.TotalMilliseconds)));
        }
    }
    /// <summary>
    /// Stores state as the latest, then waits up to 1.5 s, polling every 10 ms, for a roster of the
    /// same scene younger than 6 s; it throws TimeoutException if none arrives and
    /// ObjectDisposedException once stopped.
    /// </summary>
    internal async Task<PresenceReply> Exchange(PresenceState state)
    {
        // Compare-and-swap loop raising sequence to state.seq; it never lowers it, even with
        // concurrent increments.
        for (long last = LastSequence; last < state.seq; )
        {
            long captured = Interlocked.CompareExchange(ref sequence, state.seq, last);
            if (captured == last) break;
            last = captured;
        }
        lock (gate)
        {
            if (latest != null && latest.scene != state.scene) ResetScene();
            latest = state; submittedAt = Stopwatch.GetTimestamp();
            // The send and control loops start on the first call only and run until Dispose.
            if (!started) { started = true; Task.Run(() => SendLoop()); Task.Run(() => ControlLoop()); }
        }
        var timer = Stopwatch.StartNew();
        while (!stopped)
        {
            lock (gate)
            {
                state.seq = Math.Max(state.seq, LastSequence);
                if (roster != null && roster.scene == state.scene && Stopwatch.GetTimestamp() - rosterAt < 6L * Stopwatch.Frequency)
                    return new PresenceReply { uid = roster.uid, scene = roster.scene, map_count = roster.map_count, players = wire.Players(expected.Keys) };
            }
            if (timer.ElapsedMilliseconds > 1500) throw new TimeoutException("等待联机快照");
            await Task.Delay(10);
        }
        throw new ObjectDisposedException(nameof(PeerTransport));
    }
    /// <summary>
    /// Caller holds gate. Incrementing generation invalidates in-flight ticket, HTTPS and snapshot
    /// work, and setting rosterSeq to the current sequence makes rosters answering older requests
    /// be ignored.
    /// </summary>
    private void ResetScene() { generation++; latest = null; roster = null; rosterAt = 0; rosterSeq = (ulong)LastSequence; rate.Reset(); wire.Reset(); expected.Clear(); assemblies.Clear(); Mode = "connecting"; Phase = "starting"; if (channel != null) channel.socket.Close(); channel = null; }
    internal void Suspend() { lock (gate) { if (latest != null) ResetScene(); } }
    /// <summary>
    /// Awaits the HTTPS request in flight at suspension so it finishes before the caller continues;
    /// its failure is ignored.
    /// </summary>
    internal async Task SuspendAndDrain() { Task request; lock (gate) { Suspend(); request = reliableRequest; } try { await request; } catch {} }
    /// <summary>
    /// Setting stopped ends all loops; closing the socket unblocks the pending Receive.
    /// </summary>
    public void Dispose() { stopped = true; lock (gate) { if (channel != null) channel.socket.Close(); channel = null; } }
}
