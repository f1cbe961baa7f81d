/*
 * Support code for a voice-chat overlay shared with the game through files. VoiceIconAssets draws
 * a speaker icon once and computes a name-label offset. VoiceActivity gathers recent speakers
 * through Pulse, and Publish writes a throttled snapshot of them through Snapshot, which drops
 * expired or distant entries. VoiceState is a plain property bag. VoiceQueue is a locked,
 * three-item buffer of byte packets that drops stale items when read.
 */
#pragma warning disable 0067,0169,0649

using System;
using System.Linq;

internal static class VoiceIconAssets {
    /// <summary>
    /// Returns a left offset in units of 512: a 200 px name gives (-100 - 44) / 512 ≈ -0.281, and a
    /// width over 502 is capped, giving (-251 - 44) / 512 ≈ -0.576.
    /// </summary>
    internal static float NameOffset(System.Drawing.Graphics g, string name) {
        const float maxWidth = 512 - 10;
        using (var font = new System.Drawing.Font("Microsoft YaHei UI", 44, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel)) {
            var size = g.MeasureString(name, font, 4096, System.Drawing.StringFormat.GenericTypographic);
            const float gapPixels = 44;
            return (-Math.Min(maxWidth, size.Width) / 2 - gapPixels) / 512;
        }
    }
    /// <summary>
    /// The icon is drawn to a .pending file and then moved into place. If the final file appeared
    /// in the meantime, the temp file is deleted, and an existing icon is never redrawn.
    /// </summary>
    internal static void Ensure(string directory) {
        var p = System.IO.Path.Combine(directory, "voice-speaking-icon.png");
        if (System.IO.File.Exists(p)) {
            return;
        }
        var t = p + ".pending";
        using (var b = new System.Drawing.Bitmap(96, 96, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        using (var g = System.Drawing.Graphics.FromImage(b))
        using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, 14, 53, 66)))
        using (var arrow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(92, 240, 198)))
        using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(92, 240, 198), 5f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }) {
            g.Clear(System.Drawing.Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(bg, 2, 2, 92, 92);
            g.FillPolygon(arrow, new[] { new System.Drawing.Point(20, 38), new System.Drawing.Point(32, 38),
                new System.Drawing.Point(47, 25), new System.Drawing.Point(47, 71), new System.Drawing.Point(32, 58),
                new System.Drawing.Point(20, 58) });
            // Two arcs spanning -60 to +60 degrees, drawn right of the speaker shape as sound
            // waves.
            g.DrawArc(pen, 39, 32, 26, 32, -60, 120);
            g.DrawArc(pen, 37, 20, 42, 56, -60, 120);
            b.Save(t, System.Drawing.Imaging.ImageFormat.Png);
        }
        if (System.IO.File.Exists(p)) {
            System.IO.File.Delete(t);
        } else {
            System.IO.File.Move(t, p);
        }
    }
}

internal sealed class VoiceSpeaker {
    internal long Uid;
    internal float[] Position;
}

internal sealed class VoiceActivity {
    /// <summary>
    /// Each pulse keeps a speaker listed for this many milliseconds past the pulse time.
    /// </summary>
    internal const ulong HoldMs = 200;
    private readonly System.Collections.Generic.Dictionary<long, Entry> speakers =
        new System.Collections.Generic.Dictionary<long, Entry>();
    private string scene = "offline";
    /// <summary>
    /// Publish skips writing before this time unless forced; setting it to 0 makes the next Publish
    /// write.
    /// </summary>
    private ulong nextWrite;
    private bool emptyWritten;

    /// <summary>
    /// A scene change drops every entry. Speakers with a uid of 0 or less, or a position that is
    /// not three numbers, are ignored.
    /// </summary>
    internal void Pulse(string current, System.Collections.Generic.IEnumerable<VoiceSpeaker> active, ulong now) {
        if (scene != current) {
            speakers.Clear();
            scene = current;
        }
        foreach (var speaker in active) {
            if (speaker.Uid <= 0 || speaker.Position == null || speaker.Position.Length != 3) {
                continue;
            }
            if (!speakers.ContainsKey(speaker.Uid)) {
                // A newly visible speaker is useful immediately even while the
                // listener is between periodic snapshot writes.
                nextWrite = 0;
            }
            // At the cap of 8, the entry that expires soonest is evicted, with ties going to the
            // smaller uid.
            if (!speakers.ContainsKey(speaker.Uid) && speakers.Count >= 8) {
                var dropped = System.Linq.Enumerable.OrderBy(speakers, x => x.Value.Until)
                    .ThenBy(x => x.Key).First();
                speakers.Remove(dropped.Key);
            }
            speakers[speaker.Uid] = new Entry { Speaker = speaker, Until = now + HoldMs };
        }
    }

    internal string Snapshot(string current, float[] listener, ulong now, bool enabled) {
        // Clearing on a bad listener also keeps the distance loop from indexing a null or short
        // array.
        if (!enabled || scene != current || listener == null || listener.Length != 3) {
            speakers.Clear();
            scene = current ?? "offline";
        }
        // Expiry and listener distance are re-evaluated on every snapshot.
        foreach (var uid in System.Linq.Enumerable.ToArray(speakers.Keys)) {
            var item = speakers[uid];
            double distance = 0;
            for (int a = 0; a < 3; ++a) {
                double d = item.Speaker.Position[a] - listener[a];
                distance += d * d;
            }
            // 225 is the squared distance, so speakers more than 15 units from the listener are
            // removed, as are NaN or infinite results.
            if (now >= item.Until || double.IsNaN(distance) || double.IsInfinity(distance) || distance > 225) {
                speakers.Remove(uid);
            }
        }
        var output = new System.Text.StringBuilder();
        // Produces a header "v1 now scene count" followed by "uid until x y z" lines sorted by
        // uid, for example "v1 5000 lake 1\n42 5150 1 2 3\n"; the R format keeps floats
        // round-trippable.
        output.Append("v1 ").Append(now.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(' ').Append(scene).Append(' ')
            .Append(speakers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        foreach (var item in System.Linq.Enumerable.OrderBy(speakers, x => x.Key)) {
            output.Append(item.Key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(' ').Append(item.Value.Until.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (float f in item.Value.Speaker.Position) {
                output.Append(' ').Append(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            output.Append('\n');
        }
        return output.ToString();
    }

    internal void Publish(string directory, string current, float[] listener, bool enabled, bool force = false) {
        var now = PeerMemory.GetTickCount64();
        // Empty frames still go through the throttle.
        if (!force && now < nextWrite) {
            return;
        }
        var text = Snapshot(current, listener, now, enabled);
        bool empty = speakers.Count == 0;
        // With speakers the write interval is 100 ms; with none it is 200 ms.
        nextWrite = now + (ulong)(empty ? 200 : 100);
        // Once an empty frame has been written, further empty frames are
        // skipped unless forced.
        if (!force && empty && emptyWritten) {
            return;
        }
        try {
            Program.Save(System.IO.Path.Combine(directory, "voice-speaking.txt"), text);
            // This is set only after a successful save, so a failed empty write is tried again on
            // the next call.
            emptyWritten = empty;
        } catch (System.IO.IOException) {
        } catch (System.UnauthorizedAccessException) {
        }
    }

    internal void Clear(string directory) {
        speakers.Clear();
        // Forces an empty offline frame even if an empty one was already written.
        Publish(directory, "offline", null, false, true);
    }

    private sealed class Entry {
        internal VoiceSpeaker Speaker;
        internal ulong Until;
    }
}

internal sealed class VoiceState {
    public string instance { get; set; }
    public ulong epoch { get; set; }
    public ulong stamp { get; set; }
    public string scene { get; set; }
    public float[] p { get; set; }
    public bool receive { get; set; }
    public bool mic { get; set; }
}

internal sealed class VoiceQueue {
    private readonly System.Collections.Generic.Queue<Item> queue =
        new System.Collections.Generic.Queue<Item>();
    private readonly object gate = new object();
    internal void Add(byte[] data) {
        lock (gate) {
            while (queue.Count >= 3) queue.Dequeue();
            queue.Enqueue(new Item { data = data, at = System.Diagnostics.Stopwatch.GetTimestamp() });
        }
    }
    internal byte[] Take() {
        lock (gate) {
            while (queue.Count > 0) {
                var next = queue.Dequeue();
                // Packets older than 80 ms are thrown away. The first fresh one is returned, or
                // null if none is fresh.
                if (System.Diagnostics.Stopwatch.GetTimestamp() - next.at < System.Diagnostics.Stopwatch.Frequency * 80 / 1000)
                    return next.data;
            }
            return null;
        }
    }
    internal void Clear() { lock (gate) queue.Clear(); }
    private sealed class Item { internal byte[] data; internal long at; }
}
