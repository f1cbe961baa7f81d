/*
 * Splits a message into signed UDP datagrams and puts them back together, with gzip helpers for
 * payloads and a controller that picks the send rate from the population. Pack writes a 64-byte
 * header per part and signs it with a truncated HMAC-SHA256. The receiver calls Verify on each
 * datagram before passing it to a PeerAssembly, which buffers parts for the newest sequence.
 * Expand caps the decompressed size. PeerRateController lowers its rate at once but raises it only
 * after a steady reading.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

internal sealed class PeerTicketReply {
    public string ticket { get; set; }
    public string key { get; set; }
    public int port { get; set; }
    public int expires_in { get; set; }
}

internal sealed class PeerUDPRequest {
    public string instance { get; set; }
    public long seq { get; set; }
    public string scene { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
    public string action { get; set; }
    public int avatar { get; set; }
    public PresenceBone[] bones { get; set; }
    public bool leave { get; set; }
    public PresenceKnown[] known { get; set; }
    public int send_detail { get; set; }
    public int receive_detail { get; set; }
    /// <summary>
    /// Defaults to 7 when the sender leaves it unset.
    /// </summary>
    public int max_avatar { get; set; } = 7;
}

internal static class PeerDatagram {
    /// <summary>
    /// Part is the payload bytes per datagram, so one message can hold at most 64 * 1136 bytes.
    /// </summary>
    internal const int Header = 64, Part = 1136, MaxParts = 64;

    internal static byte[] Compress(byte[] raw) {
        using (MemoryStream output = new MemoryStream()) {
            // The gzip stream is disposed before ToArray so its final block is flushed, and
            // leaveOpen keeps the output stream usable.
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true))
                gzip.Write(raw, 0, raw.Length);
            return output.ToArray();
        }
    }
    internal static byte[] Expand(byte[] raw, int max) {
        using (MemoryStream input = new MemoryStream(raw))
        using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream()) {
            byte[] chunk = new byte[8192]; int read;
            while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0) {
                // Checked before each write, so the output never grows past max.
                if (output.Length + read > max) throw new InvalidDataException("UDP 解压上限");
                output.Write(chunk, 0, read);
            }
            return output.ToArray();
        }
    }
    internal static byte[][] Pack(byte kind, byte[] id, byte[] key, ulong seq, long subject, byte[] raw) {
        // Rounds up and gives at least one part, so empty input still yields one header-only
        // packet; 2500 bytes gives 3 parts of 1136, 1136 and 228.
        int total = Math.Max(1, (raw.Length + Part - 1) / Part);
        if (total > MaxParts || id.Length != 16 || key.Length != 32) throw new InvalidDataException("UDP 消息上限");
        byte[][] packets = new byte[total][];
        for (int i = 0; i < total; i++) {
            int length = Math.Min(Part, raw.Length - i * Part);
            byte[] p = new byte[Header + length];
            using (MemoryStream s = new MemoryStream(p))
            using (BinaryWriter w = new BinaryWriter(s)) {
                // Header layout: tag at 0, kind at 4, three zero bytes, id at 8, seq at 24,
                // subject at 32, then part index, total and length as ushorts at 40, 42 and 44,
                // and two zero bytes.
                w.Write(System.Text.Encoding.ASCII.GetBytes("RFU1")); w.Write(kind);
                w.Write(new byte[3]); w.Write(id); w.Write(seq); w.Write(subject);
                w.Write((ushort)i); w.Write((ushort)total); w.Write((ushort)length);
                w.Write((ushort)0);
            }
            Buffer.BlockCopy(raw, i * Part, p, Header, length);
            // Bytes 48 to 63 hold the first 16 bytes of the MAC; the MAC runs over the first 48
            // header bytes and the payload, skipping its own slot.
            Buffer.BlockCopy(Mac(p, key), 0, p, 48, 16); packets[i] = p;
        }
        return packets;
    }
    private static byte[] Mac(byte[] p, byte[] key) {
        using (HMACSHA256 hmac = new HMACSHA256(key)) {
            hmac.TransformBlock(p, 0, 48, null, 0);
            hmac.TransformFinalBlock(p, Header, p.Length - Header);
            return hmac.Hash;
        }
    }
    internal static bool Verify(byte[] p, byte[] id, byte[] key) {
        // Rejects wrong sizes, a wrong tag, a length field that does not match the packet, and
        // nonzero padding. Index and total are left for PeerAssembly.
        if (p.Length < Header || p.Length > Header + Part
            || System.Text.Encoding.ASCII.GetString(p, 0, 4) != "RFU1"
            || BitConverter.ToUInt16(p, 44) != p.Length - Header
            || p[5] != 0 || p[6] != 0 || p[7] != 0 || p[46] != 0 || p[47] != 0) return false;
        // Differences in id and MAC are OR-ed into one value, so every byte is compared before the
        // result is returned.
        int diff = 0; for (int i = 0; i < 16; i++) diff |= p[8 + i] ^ id[i];
        byte[] expected = Mac(p, key);
        for (int i = 0; i < 16; i++) diff |= expected[i] ^ p[48 + i];
        return diff == 0;
    }
}

internal sealed class PeerAssembly {
    /// <summary>
    /// seq is the newest sequence seen, and stamp is when its buffer was started.
    /// </summary>
    internal ulong seq; internal long stamp; private byte[][] parts; private int size;
    internal byte[] Add(byte[] p) {
        int at = BitConverter.ToUInt16(p, 40), total = BitConverter.ToUInt16(p, 42);
        ulong sequence = BitConverter.ToUInt64(p, 24);
        if (total < 1 || total > PeerDatagram.MaxParts || at >= total || sequence == 0) throw new InvalidDataException("UDP 分片错误");
        // Parts from an older sequence are dropped. A newer one throws away any partial message.
        if (sequence < seq) return null;
        if (sequence > seq || parts == null) { seq = sequence; parts = new byte[total][]; size = 0;
            stamp = System.Diagnostics.Stopwatch.GetTimestamp(); }
        // Every part of one sequence must give the same total.
        if (parts.Length != total) throw new InvalidDataException("UDP 分片变化");
        // A duplicate part is ignored. The same happens for any part that arrives after its
        // message has already been returned.
        if (parts[at] != null) return null;
        parts[at] = p.Skip(PeerDatagram.Header).ToArray(); size += parts[at].Length;
        // Returns null until every slot is filled, then joins the payloads in index order.
        if (Array.Exists(parts, delegate(byte[] x) { return x == null; })) return null;
        byte[] all = new byte[size]; int cursor = 0;
        foreach (byte[] x in parts) { Buffer.BlockCopy(x, 0, all, cursor, x.Length); cursor += x.Length; }
        return all;
    }
}

internal sealed class PeerRateController {
    private readonly int ceiling; private volatile int hz; private int pending; private long pendingAt;
    internal int Hz { get { return hz; } }
    internal PeerRateController(int maxHz) { ceiling = maxHz; Reset(); }
    internal void Reset() { hz = ceiling; pending = 0; pendingAt = 0; }
    internal void Observe(int? population, long nowMs) {
        if (!population.HasValue || population.Value < 1 || population.Value > 4096) { pending = 0; return; }
        // Maps the player count to a rate, capped by the ceiling: up to 10 players gives 10, up to
        // 20 gives 8, up to 35 gives 6, and more gives 4.
        int n = population.Value, wanted = Math.Min(ceiling, n <= 10 ? 10 : n <= 20 ? 8 : n <= 35 ? 6 : 4);
        if (wanted < hz) { hz = wanted; pending = 0; return; }
        if (wanted == hz) { pending = 0; return; }
        // A higher rate is only marked as pending here. It is applied once the same value has been
        // seen for 8000 ms in a row.
        if (pending != wanted) { pending = wanted; pendingAt = nowMs; return; }
        if (nowMs - pendingAt >= 8000) { hz = wanted; pending = 0; }
    }
}
