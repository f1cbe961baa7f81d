/*
 * Carries one local game TCP connection to a gateway over pinned-certificate TLS links that can
 * drop and be replaced without losing bytes in either direction. Collect copies game bytes into a
 * fixed ring, Send frames them out from a cursor, and Receive writes the peer's frames back to the
 * game. Every frame also carries an acknowledgement that frees ring space through Commit.
 * Transport keeps opening links through the EndpointRing, and on each link Attach exchanges
 * received offsets. Sending then restarts at the first unacknowledged byte and duplicate inbound
 * bytes are skipped. All four offset counters are guarded by one lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;

sealed class ResumableGameStream
{
    /// <summary>
    /// Frames carry at most 16 KiB; the ring holds 512 KiB of game bytes not yet acknowledged by
    /// the gateway.
    /// </summary>
    private const int Block = 16 * 1024, Capacity = 8 * 64 * 1024;
    /// <summary>
    /// Absolute stream offsets: first is the oldest unacknowledged outbound byte, end the total
    /// read from the game, transmitted the highest outbound offset framed so far, and received the
    /// total inbound bytes written to the game; the ring holds end minus first bytes.
    /// </summary>
    long first, end, received, transmitted;
    readonly string ticket, id, pin;
    readonly EndpointRing entries;
    readonly int port;
    readonly byte[] pending = new byte[Capacity];
    readonly object gate = new object();
    /// <summary>
    /// Capped at one count, so repeated signals collapse into a single wake-up of an idle Send.
    /// </summary>
    readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);

    internal ResumableGameStream(EndpointRing entries, int port, string token, string pin)
    {
        this.entries = entries; this.port = port; ticket = token; this.pin = pin;
        byte[] b = new byte[32];
        using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
        // 64 hex characters sent as the route id on every attach, so a later link resumes the same
        // stream.
        id = BitConverter.ToString(b).Replace("-", "");
    }

    sealed class Link : IDisposable
    {
        internal System.Net.Sockets.TcpClient tcp;
        internal SslStream tls;
        internal string host;
        public void Dispose() { tcp.Close(); tls.Dispose(); }
    }

    async Task<Link> Connect(string host, CancellationToken cancel)
    {
        System.Net.Sockets.TcpClient client = await EndpointRoutes.Dial(host, port, cancel).ConfigureAwait(false);
        Link link = new Link{host = host, tcp = client, tls = new SslStream(client.GetStream(), false,
            (s, c, ch, e) => c != null && Program.Hash(c.GetRawCertData()) == pin)};
        try
        {
            // Cancelling closes the socket to break a pending handshake; the check after it
            // catches a cancel that raced a successful handshake.
            using (cancel.Register(client.Close))
            {
                try { await link.tls.AuthenticateAsClientAsync(host, new System.Security.Cryptography.X509Certificates.X509CertificateCollection(), System.Security.Authentication.SslProtocols.Tls12, false).ConfigureAwait(false); }
                catch (System.Security.Authentication.AuthenticationException ex) { throw new System.IO.IOException("网关证书验证失败", ex); }
                cancel.ThrowIfCancellationRequested();
            }
            return link;
        }
        catch { link.Dispose(); throw; }
    }

    void Signal() { try { wake.Release(); } catch (SemaphoreFullException) {} }
    long ReceiveOffset() { lock (gate) return received; }
    void Commit(long ack)
    {
        lock (gate)
        {
            // An acknowledgement may not move backwards or cover bytes never sent; with first 1000
            // and transmitted 5000, ack 3000 frees 2000 ring bytes and ack 6000 is rejected.
            if (ack < first || ack > transmitted) throw new System.IO.InvalidDataException("游戏连接确认位置不一致");
            first = ack;
        }
    }
    static async Task ReadAll(System.IO.Stream s, byte[] data, int n)
    {
        for (int p = 0; p < n;)
        {
            int r = await s.ReadAsync(data, p, n - p).ConfigureAwait(false);
            if (r == 0) throw new System.IO.EndOfStreamException();
            p += r;
        }
    }

    async Task<long> Attach(Link link, bool fresh)
    {
        // X-RF4-New is 1 only until the first successful attach of this stream; X-RF4-Received
        // tells the gateway where inbound data should resume.
        string request = "GET /launcher/api/game-route HTTP/1.1\r\nHost: " + link.host + ":" + port +
                        "\r\nAuthorization: Bearer " + ticket + "\r\nConnection: Upgrade\r\nUpgrade: rf4-stream-v1\r\nX-RF4-Route: " + id +
                        "\r\nX-RF4-New: " + (fresh ? "1" : "0") + "\r\nX-RF4-Received: " + ReceiveOffset() + "\r\n\r\n";
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(request);
        await link.tls.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        var header = new System.Text.StringBuilder(); byte[] one = new byte[1]; uint tail = 0;
        // Reads one byte at a time so nothing past the blank line is consumed; tail holds the last
        // four bytes to spot CRLF CRLF within 4096 characters.
        while (header.Length < 4096)
        {
            await ReadAll(link.tls, one, 1).ConfigureAwait(false);
            tail = (tail << 8) | one[0]; header.Append((char)one[0]);
            if (tail == 0x0D0A0D0A) break;
        }
        string[] lines = header.ToString().Split(new string[]{"\r\n"}, StringSplitOptions.None);
        // 429 and 503 raise IOException, which Transport retries; any other refusal is
        // InvalidDataException, which ends the stream.
        if (lines[0].StartsWith("HTTP/1.1 429") || lines[0].StartsWith("HTTP/1.1 503")) throw new System.IO.IOException("网关连接暂不可用");
        if (tail != 0x0D0A0D0A || !lines[0].StartsWith("HTTP/1.1 101 ")) throw new System.IO.InvalidDataException("网关未接受游戏连接");
        long acknowledgement = -1; bool rf4 = false;
        foreach (string field in lines)
        {
            if (field.Equals("Upgrade: rf4-stream-v1", StringComparison.OrdinalIgnoreCase)) rf4 = true;
            // Substring(15) skips the 15-character field name; an unparsable value leaves the
            // offset at -1 and fails below.
            if (field.StartsWith("X-RF4-Received:", StringComparison.OrdinalIgnoreCase) && !long.TryParse(field.Substring(15).Trim(), out acknowledgement))
                acknowledgement = -1;
        }
        if (!rf4 || acknowledgement < 0) throw new System.IO.InvalidDataException("网关返回的接续位置无效");
        Commit(acknowledgement);
        // The gateway's received offset becomes the send cursor, so outbound bytes from there up
        // to end are framed again.
        return acknowledgement;
    }

    async Task Send(Link link, long cursor, CancellationToken stop)
    {
        // Frame layout: type byte (1 data, 2 heartbeat), offset at 1, acknowledgement at 9 and
        // length at 17, all in BitConverter byte order, then the payload.
        byte[] msg = new byte[21 + Block]; System.Diagnostics.Stopwatch keepAlive = System.Diagnostics.Stopwatch.StartNew();
        long lastHeartbeat = -650;
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            int n; long ack;
            lock (gate) { n = (int)Math.Min(Block, end - cursor); ack = received;
                // transmitted only grows, so resending older bytes after a reattach does not lower
                // the limit Commit checks.
                if (n > 0) { CopyRing(pending, cursor, msg, 21, n, false); transmitted = Math.Max(transmitted, cursor + n); } }
            msg[0] = (byte)(n > 0 ? 1 : 2); Put(msg, 1, cursor); Put(msg, 9, ack);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, msg, 17, 4);
            await link.tls.WriteAsync(msg, 0, 21 + n).ConfigureAwait(false);
            cursor += n; lastHeartbeat = keepAlive.ElapsedMilliseconds;
            // With nothing to send, a heartbeat carrying the current acknowledgement has just gone
            // out; it then waits about 650 ms, or until Collect or Receive signals new data or a
            // new inbound count.
            if (n == 0) await wake.WaitAsync((int)Math.Max(1, 650 - (keepAlive.ElapsedMilliseconds - lastHeartbeat)), stop).ConfigureAwait(false);
        }
    }

    async Task Receive(Link link, System.IO.Stream local, Action beat, CancellationToken stop)
    {
        byte[] header = new byte[21]; byte[] body = new byte[Block];
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            await ReadAll(link.tls, header, header.Length).ConfigureAwait(false);
            long offset = BitConverter.ToInt64(header, 1); int size = BitConverter.ToInt32(header, 17);
            // Data frames must carry 1 to Block bytes and heartbeats none; anything else is a
            // protocol error.
            if (offset < 0 || size < 0 || size > Block || (!(header[0] == 1 && size > 0) && !(header[0] == 2 && size == 0)))
                throw new System.IO.InvalidDataException("游戏连接分段无效");
            Commit(BitConverter.ToInt64(header, 9));
            // Every valid frame, heartbeat included, calls beat so Transport pushes back its idle
            // deadline.
            if (size == 0) { beat(); continue; }
            await ReadAll(link.tls, body, size).ConfigureAwait(false);
            beat(); long want = ReceiveOffset();
            if (offset > want) throw new System.IO.InvalidDataException("网关消息顺序不连续");
            // Bytes already delivered before a reattach are dropped, and a partial overlap writes
            // only the new tail: want 1000, offset 900, size 300 gives start 100, writes 200 bytes
            // and raises received to 1200.
            if (offset + size <= want) continue;
            int start = (int)(want - offset);
            await local.WriteAsync(body, start, size - start).ConfigureAwait(false);
            // The signal lets Send report the new count promptly instead of after its heartbeat
            // wait.
            lock (gate) received += size - start; Signal();
        }
    }

    static void Put(byte[] h, int offset, long value) { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, h, offset, 8); }
    static void CopyRing(byte[] ring, long offset, byte[] block, int p, int count, bool write)
    {
        // Splits a copy that crosses the end of the ring: at offset 524,000 with count 1,000, 288
        // bytes go at index 524,000 and 712 at index 0.
        int index = (int)(offset % Capacity), first = Math.Min(count, Capacity - index);
        if (write) { Buffer.BlockCopy(block, p, ring, index, first); Buffer.BlockCopy(block, p + first, ring, 0, count - first); }
        else { Buffer.BlockCopy(ring, index, block, p, first); Buffer.BlockCopy(ring, 0, block, p + first, count - first); }
    }

    async Task Collect(System.IO.Stream local, CancellationToken stop)
    {
        byte[] buffer = new byte[Block];
        while (true)
        {
            stop.ThrowIfCancellationRequested(); int free;
            // Free space is the ring size minus unacknowledged bytes; when full it polls every 30
            // ms for Commit to release space rather than overwrite bytes that may need resending.
            lock (gate) free = (int)(Capacity - (end - first));
            if (free == 0) { await Task.Delay(30, stop).ConfigureAwait(false); continue; }
            int n = await local.ReadAsync(buffer, 0, Math.Min(buffer.Length, free)).ConfigureAwait(false);
            // End of the game's stream ends Collect, which in turn ends Run.
            if (n == 0) return;
            lock (gate) { CopyRing(pending, end, buffer, 0, n, true); end += n; }
            Signal();
        }
    }

    static async Task Drain(Task t) { try { await t.ConfigureAwait(false); } catch (Exception) {} }

    async Task Transport(System.Net.Sockets.NetworkStream local, CancellationToken stop)
    {
        bool fresh = true; System.Diagnostics.Stopwatch offline = System.Diagnostics.Stopwatch.StartNew();
        int failures = 0;
        // Gives up after 38 s without a completed session; offline is restarted each time a link
        // ends after attaching.
        while (!stop.IsCancellationRequested && offline.Elapsed.TotalSeconds < 38)
        {
            string chosen = null;
            try
            {
                using (Link link = await entries.Open(Connect, stop).ConfigureAwait(false))
                using (CancellationTokenSource phase = CancellationTokenSource.CreateLinkedTokenSource(stop))
                using (phase.Token.Register(link.tcp.Close))
                {
                    chosen = link.host;
                    // Attach gets 3.5 s; afterwards the link is torn down if 3.2 s pass without
                    // any inbound frame, since beat renews the deadline.
                    phase.CancelAfter(3500);
                    long cursor = await Attach(link, fresh).ConfigureAwait(false); fresh = false; failures = 0;
                    phase.CancelAfter(3200);
                    Task send = Send(link, cursor, phase.Token);
                    Task receive = Receive(link, local, delegate { phase.CancelAfter(3200); }, phase.Token);
                    Task ended = await Task.WhenAny(send, receive).ConfigureAwait(false);
                    // Whichever loop ends first stops the other by cancelling the phase and
                    // closing the socket; awaiting ended then rethrows its exception into the
                    // handlers below.
                    phase.Cancel(); link.tcp.Close();
                    await Task.WhenAll(Drain(send), Drain(receive)).ConfigureAwait(false);
                    offline.Restart(); await ended.ConfigureAwait(false);
                }
            }
            catch (System.IO.InvalidDataException) { throw; }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.Net.Sockets.SocketException ||
                ex is ObjectDisposedException || ex is OperationCanceledException || ex is InvalidOperationException)
            {
                stop.ThrowIfCancellationRequested();
                // Only a host that Open returned is reported to the ring. From the third failure
                // in a row it backs off 300 ms, rising by 100 ms each time up to 1200 ms, until an
                // attach succeeds.
                if (chosen != null) entries.Failed(chosen);
                if (++failures >= 3) await Task.Delay(Math.Min(1200, 100 * failures), stop).ConfigureAwait(false);
            }
            chosen = null;
        }
    }

    internal async Task Run(System.Net.Sockets.TcpClient game, CancellationToken stop)
    {
        using (CancellationTokenSource life = CancellationTokenSource.CreateLinkedTokenSource(stop))
        using (life.Token.Register(game.Close))
        {
            System.Net.Sockets.NetworkStream local = game.GetStream();
            Task collect = Collect(local, life.Token), route = Transport(local, life.Token);
            Task ended = await Task.WhenAny(collect, route).ConfigureAwait(false);
            // Either the game side or the route finishing stops both; ended is awaited last so its
            // exception, if any, reaches the caller.
            life.Cancel(); game.Close(); await Task.WhenAll(Drain(collect), Drain(route)).ConfigureAwait(false); await ended.ConfigureAwait(false);
        }
    }
}
