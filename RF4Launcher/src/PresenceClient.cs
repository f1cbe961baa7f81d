/*
 * Polls the game's own pose text, either from shared peer memory or a recently written self.txt,
 * parses it, and exchanges it with the server through the peer transport about every 50
 * milliseconds while the game process runs. Replies are cut down to players within 35 units
 * horizontally and validated. They then become per-player label PNGs, a population badge and a
 * peer packet, which goes to shared memory or peers.bin, alongside status JSON files. Pausing
 * sync, losing the self feed or being outside a "level_" scene clears or leaves, and a leave
 * request is sent only once something was published. RunWorker runs this loop alongside the other
 * launcher clients, sharing the current scene through a volatile field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class PresenceClient {
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Indexes line up with Phrases and Cards: the emote at position i shows Phrases[i] and caches
    /// its card in Cards[i], so all three must keep the same length and order.
    /// </summary>
    private static readonly string[] EmoteKeys = { "paid_bigfish", "paid_skunk", "paid_snag", "paid_escape", "paid_nap" };
    private static readonly string[] Phrases = { "大货！就这？", "空军也是军！", "收竿！是地球！", "鱼：下次一定", "等口，勿扰。" };
    /// <summary>
    /// Process-wide cache of emote card bitmaps, filled lazily by DrawEmote and shared by every
    /// instance.
    /// </summary>
    private static readonly Bitmap[] Cards = new Bitmap[EmoteKeys.Length];
    private readonly PeerSettings settings;
    private readonly PeerTransport transport;
    private readonly PresenceWire wire = new PresenceWire();
    private readonly PresenceControls controls;
    /// <summary>
    /// Maps a peer uid to the hash key of the label last rendered for it; SavePeers skips
    /// re-rendering while the key is unchanged and prunes uids missing from the latest reply.
    /// </summary>
    private readonly Dictionary<long, string> labels = new Dictionary<long, string>();
    /// <summary>
    /// sequence numbers outgoing states, selfSequence is the read cursor handed to ReadSelf by
    /// reference, peerSequence stamps each local peer packet and map-count line, and selfAt and
    /// lastMetrics hold Stopwatch timestamps of the last new self packet and last network.json
    /// write.
    /// </summary>
    private long sequence, selfSequence, peerSequence, selfAt, lastMetrics;
    private string populationScene;
    private long lastPopulationAt;
    /// <summary>
    /// Starts at -2, a value SavePopulation never computes (it yields -1 or 1 to 4096), so the
    /// first call is never throttled.
    /// </summary>
    private int lastPopulation = -2;
    private string lastScene, latestSelf;
    /// <summary>
    /// Volatile because the pond schedule and announcement clients read it through lambdas while
    /// Exchange writes it each cycle.
    /// </summary>
    private volatile string gameplayScene;
    private readonly NearbyTitles nearbyTitles;
    private readonly NearbyBoatClient nearbyBoats;
    private readonly int selectedAvatar;
    private readonly GameLaunch game;
    private readonly string token, instance;
    /// <summary>
    /// Set just before a state is handed to the transport and cleared only after a leave request
    /// completes, so Leave sends a request only once something was published and repeats it if the
    /// previous one threw.
    /// </summary>
    private bool published;

    public PresenceClient(GameLaunch launch, string session)
        : this(launch, session, new PeerSettings()) { }

    public PresenceClient(GameLaunch launch, string session, PeerSettings options) {
        game = launch; token = session;
        settings = options ?? new PeerSettings();
        // Falls back to a fresh 32-hex-digit GUID when the launch carries no bridge id; the same
        // identity goes into every request and into the titles and transport helpers.
        instance = launch.BridgeId ?? Guid.NewGuid().ToString("N");
        nearbyTitles = new NearbyTitles(token, instance);
        // Seeded with the current UTC ticks, so a later run starts counting from a larger value
        // than an earlier one did.
        sequence = DateTime.UtcNow.Ticks;
        transport = new PeerTransport(wire, token, instance, settings);
        nearbyBoats = new NearbyBoatClient(launch, session);
        controls = new PresenceControls(launch.PresenceDirectory, true);
        // Pre-renders the -1 badge that reads as still syncing, unless that file already exists.
        selectedAvatar = launch.AvatarId; RenderPopulation(-1);
    }
    /// <summary>
    /// max_avatar is not copied, so every request built here keeps its default.
    /// </summary>
    private static PresenceDeltaRequest ToRequest(PresenceState state, PresenceKnown[] known) {
        return new PresenceDeltaRequest {
            instance = state.instance, seq = state.seq, scene = state.scene,
            p = state.p, q = state.q, action = state.action, avatar = state.avatar,
            bones = state.bones, leave = state.leave, known = known
        };
    }

    /// <summary>
    /// Parses count fields from offset with the invariant culture; a malformed number throws
    /// FormatException, and fewer remaining fields than count yields a shorter array.
    /// </summary>
    private static float[] Numbers(string[] fields, int offset, int count) {
        return fields.Skip(offset).Take(count).Select(x => float.Parse(x, Invariant)).ToArray();
    }

    /// <summary>
    /// Expects a header of ten space-separated fields: index 1 is the scene, 2 the action, 3 to 5
    /// the position and 6 to 9 the rotation, with field 0 ignored. It is followed by at most 192
    /// bone lines, each a name plus three position and four rotation numbers. Empty lines are
    /// dropped before counting.
    /// </summary>
    public static PresenceState Parse(string value) {
        string[] lines = value.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || lines.Length > 193) {
            throw new InvalidDataException("人物数据格式错误");
        }
        string[] head = lines[0].Split(' ');
        if (head.Length != 10) {
            throw new InvalidDataException("人物数据头错误");
        }
        // A bone line of the wrong width aborts the whole parse, so a partial skeleton is never
        // returned.
        PresenceBone[] bones = lines.Skip(1).Select(line => {
            string[] f = line.Split(' ');
            if (f.Length != 8) {
                throw new InvalidDataException("骨骼数据错误");
            }
            return new PresenceBone { name = f[0], p = Numbers(f, 1, 3), q = Numbers(f, 4, 4) };
        }).ToArray();
        return new PresenceState { scene = head[1], action = head[2], p = Numbers(head, 3, 3), q = Numbers(head, 6, 4), bones = bones };
    }

    /// <summary>
    /// Emote keys map by index to their phrase; other known actions get a fixed status text, and
    /// null or unknown values fall to the resting text.
    /// </summary>
    public static string ActionText(string value) {
        int index = Array.IndexOf(EmoteKeys, value);
        if (index >= 0) {
            return Phrases[index];
        }
        switch (value) {
            case "moving": return "走动中";
            case "running": return "跑动中";
            case "ready": return "持竿 / 持物";
            case "casting": return "抛竿中";
            case "fishing": return "钓鱼中";
            case "boat": return "乘船中";
            case "equipment": return "切换装备";
            case "boxing": return "挥拳中";
            default: return "休息中";
        }
    }

    /// <summary>
    /// Builds the text as a path, strokes it with a 3.5-pixel dark round-joined pen and then fills
    /// it, so the fill covers the inner half of the stroke and leaves a dark outline; text is
    /// centred in box and trimmed with an ellipsis.
    /// </summary>
    private static void DrawOutlined(Graphics g, string text, float size, RectangleF box, Color color, FontStyle style) {
        using (FontFamily family = new FontFamily("Microsoft YaHei UI"))
        using (StringFormat format = new StringFormat {
            Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter })
        using (GraphicsPath path = new GraphicsPath())
        using (Pen pen = new Pen(Color.FromArgb(230, 10, 20, 24), 3.5f) { LineJoin = LineJoin.Round })
        using (SolidBrush fill = new SolidBrush(color)) {
            path.AddString(text, family, (int)style, size, box, format);
            g.DrawPath(pen, path);
            g.FillPath(fill, path);
        }
    }

    /// <summary>
    /// Renders one badge per count and reuses it: an existing population-N.png returns early, so
    /// each value is drawn at most once per presence directory.
    /// </summary>
    private void RenderPopulation(int count) {
        string target = Path.Combine(game.PresenceDirectory, "population-" + count.ToString(Invariant) + ".png");
        if (File.Exists(target)) {
            return;
        }
        // The image is saved to a .tmp file and moved into place, so the final name appears only
        // after the PNG is fully written.
        string temp = target + ".tmp";
        using (Bitmap image = new Bitmap(440, 76, PixelFormat.Format32bppArgb))
        using (Graphics g = Graphics.FromImage(image))
        using (SolidBrush cardBrush = new SolidBrush(Color.FromArgb(155, 13, 26, 32)))
        using (SolidBrush dotBrush = new SolidBrush(count < 0 ? Color.FromArgb(240, 193, 111) : Color.FromArgb(116, 224, 188)))
        using (GraphicsPath card = new GraphicsPath()) {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Four 24-pixel arcs at the corners of the 440 by 76 canvas form a rounded rectangle
            // with a 12-pixel corner radius.
            card.AddArc(0, 0, 24, 24, 180, 90); card.AddArc(415, 0, 24, 24, 270, 90);
            card.AddArc(415, 51, 24, 24, 0, 90); card.AddArc(0, 51, 24, 24, 90, 90); card.CloseFigure();
            // The dot is amber while count is negative and green once a real count is known.
            g.FillPath(cardBrush, card); g.FillEllipse(dotBrush, 24, 30, 14, 14);
            DrawOutlined(g, "地图人数：" + (count < 0 ? "同步中" : count.ToString(Invariant)),
                32, new RectangleF(48, 0, 375, 76), Color.White, FontStyle.Regular);
            image.Save(temp, ImageFormat.Png);
        }
        File.Move(temp, target);
    }

    private void SavePopulation(PresenceReply reply, string scene) {
        // A count is used only when the reply is for the same scene and map_count is between 1 and
        // 4096; for example, 7 for the current scene gives 7, while 0 or a reply for another scene
        // gives -1 and the syncing badge.
        int count = reply.scene == scene && reply.map_count.HasValue &&
            reply.map_count.Value >= 1 && reply.map_count.Value <= 4096 ? reply.map_count.Value : -1;
        long now = Stopwatch.GetTimestamp();
        // Skips rewriting when neither count nor scene changed and less than half a second has
        // passed, so an unchanged count is still refreshed about twice a second.
        if (count == lastPopulation && scene == populationScene &&
            now - lastPopulationAt < Stopwatch.Frequency / 2) {
            return;
        }
        RenderPopulation(count);
        // One line of peer sequence, scene and count, e.g. peer sequence 42 and count 7 write "42
        // " + scene + " 7".
        Program.Save(Path.Combine(game.PresenceDirectory, "map-count.txt"),
            peerSequence.ToString(Invariant) + " " + scene + " " + count.ToString(Invariant) + "\n");
        lastPopulation = count;
        populationScene = scene;
        lastPopulationAt = now;
    }

    /// <summary>
    /// id must be a valid index into EmoteKeys.
    /// </summary>
    internal static void DrawEmote(Graphics g, string name, int id) {
        Bitmap card = Cards[id];
        if (card == null) {
            // The resource bitmap is copied so the cached card no longer depends on the stream,
            // which is disposed here; GDI+ bitmaps built from a stream need that stream open for
            // their lifetime.
            using (Stream stream = typeof(PresenceClient).Assembly.GetManifestResourceStream(EmoteKeys[id] + ".png"))
            using (Bitmap image = new Bitmap(stream)) {
                card = Cards[id] = new Bitmap(image);
            }
        }
        g.Clear(Color.Transparent);
        g.DrawImageUnscaled(card, 0, 0);
        DrawOutlined(g, name ?? "钓友", 27f, new RectangleF(0, 88, 512, 37),
            Color.White, FontStyle.Bold);
    }

    /// <summary>
    /// Laid out for the 512 by 128 canvas RenderLabel creates: ordinary players get a full-size
    /// emote card or a 44-point name over a 33-point action line, while sea lords get the same
    /// content shrunk into the lower part with the sea-lord drawing added last.
    /// </summary>
    internal static void DrawPlayerLabel(Graphics g, string name, string action, bool seaLord) {
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int emote = Array.IndexOf(EmoteKeys, action);
        if (!seaLord) {
            if (emote >= 0) {
                DrawEmote(g, name, emote);
                return;
            }
            DrawOutlined(g, name, 44f, new RectangleF(5, 0, 502, 65), Color.White, FontStyle.Bold);
            DrawOutlined(g, ActionText(action), 33f, new RectangleF(5, 65, 502, 50),
                Color.FromArgb(170, 245, 225), FontStyle.Regular);
            return;
        }
        if (emote >= 0) {
            // The emote goes on a separate plate because DrawEmote clears whatever Graphics it
            // gets; the plate is then scaled to 300 by 75 at (106, 53), the same 0.586 factor on
            // both axes.
            using (Bitmap plate = new Bitmap(512, 128, PixelFormat.Format32bppArgb)) {
                using (Graphics overlay = Graphics.FromImage(plate)) {
                    DrawEmote(overlay, name, emote);
                }
                g.DrawImage(plate, new Rectangle(106, 53, 300, 75));
            }
        } else {
            DrawOutlined(g, name, 34f, new RectangleF(5, 54, 502, 39), Color.White, FontStyle.Bold);
            DrawOutlined(g, ActionText(action), 26f, new RectangleF(5, 94, 502, 32),
                Color.FromArgb(170, 245, 225), FontStyle.Regular);
        }
        // Called last so it paints over the name or emote.
        GildedArrival.DrawSeaLord(g, 256f);
    }

    /// <summary>
    /// Records key only after the PNG and voice file are written, so a throw leaves the uid
    /// unrecorded and the label is retried on the next reply.
    /// </summary>
    private void RenderLabel(PresencePlayer player, string key, bool seaLord) {
        string target = Path.Combine(game.PresenceDirectory, "label-" + player.uid + ".png");
        string temp = target + ".tmp";
        // ?? binds looser than +, so a null name becomes the default prefix followed by the uid,
        // e.g. uid 12 gives "钓友 12".
        string displayed = player.name ?? "钓友 " + player.uid;
        float voiceOffset;
        using (Bitmap image = new Bitmap(512, 128, PixelFormat.Format32bppArgb))
        using (Graphics g = Graphics.FromImage(image)) {
            voiceOffset = VoiceIconAssets.NameOffset(g, displayed);
            if (seaLord) {
                // Sea lords cap the offset at -0.34: a measured -0.1 becomes -0.34, while -0.5
                // stays.
                voiceOffset = Math.Min(voiceOffset, -0.34f);
            }
            DrawPlayerLabel(g, displayed, player.action, seaLord);
            image.Save(temp, ImageFormat.Png);
        }
        if (File.Exists(target)) {
            // An existing label is swapped with File.Replace, and a new one is moved, since
            // File.Move throws when the target exists.
            File.Replace(temp, target, null);
        } else {
            File.Move(temp, target);
        }
        // The round-trip format lets the reader parse back exactly the float computed here.
        Program.Save(Path.Combine(game.PresenceDirectory,
            "label-" + player.uid + "-voice.txt"),
            voiceOffset.ToString("R", Invariant));
        labels[player.uid] = key;
    }

    /// <summary>
    /// Throws unless numbers has exactly expected finite values, then joins them with spaces in
    /// round-trip form, e.g. {1.5, -2} with expected 2 gives "1.5 -2".
    /// </summary>
    private static string Floats(float[] numbers, int expected) {
        if (numbers == null || numbers.Length != expected || numbers.Any(x =>
                float.IsNaN(x) || float.IsInfinity(x))) {
            throw new InvalidDataException("同步坐标无效");
        }
        return String.Join(" ", numbers.Select(x => x.ToString("R", Invariant)).ToArray());
    }

    /// <summary>
    /// Any invalid reply throws before the packet is written: wrong scene, missing list, over 64
    /// players, a player with our own uid or another scene, or a duplicate uid. Labels already
    /// rendered for earlier players in the loop remain.
    /// </summary>
    private void SavePeers(PresenceReply reply, string scene) {
        if (reply.scene != scene || reply.players == null || reply.players.Length > 64) {
            throw new InvalidDataException("同步列表无效");
        }
        HashSet<long> ids = new HashSet<long>();
        // Titles are updated from the list before the per-player checks, so the sea-lord lookups
        // below already see this reply.
        nearbyTitles.Update(scene, reply.players);
        foreach (PresencePlayer player in reply.players) {
            player.avatar = CharacterChoices.Normalize(player.avatar);
            if (player.uid == reply.uid || player.scene != scene || !ids.Add(player.uid)) {
                throw new InvalidDataException("同步身份错误");
            }
            string action = player.action;
            bool sovereign = nearbyTitles.Contains(player.uid);
            // The key hashes the name, the displayed action text and the sea-lord flag, so actions
            // mapping to the same text share a key and do not force a redraw.
            string key = Program.Hash(Encoding.UTF8.GetBytes(player.name + "\n" + ActionText(action) + (sovereign ? "\nsea-lord" : "")));
            string old;
            if (!labels.TryGetValue(player.uid, out old) || old != key) {
                PresencePlayer labelled = new PresencePlayer { uid = player.uid, name = player.name, action = action };
                RenderLabel(labelled, key, sovereign);
            }
        }
        // Incremented once per accepted reply; the same value stamps the packet and map-count.txt.
        peerSequence++;
        SavePopulation(reply, scene);
        // The labels map is passed before stale uids are pruned at the end.
        byte[] packet = PresenceWire.LocalPacket(reply, peerSequence, labels);
        if (game.PeerMemory != null) {
            game.PeerMemory.WritePeers(packet);
        } else {
            PresenceWire.SaveBytes(Path.Combine(game.PresenceDirectory, "peers.bin"), packet);
        }
        // network.json is rewritten at most once per second of Stopwatch time; a lastMetrics of
        // zero forces the first write.
        if (lastMetrics == 0 || Stopwatch.GetTimestamp() - lastMetrics > Stopwatch.Frequency) {
            lastMetrics = Stopwatch.GetTimestamp();
            Program.Save(Path.Combine(game.PresenceDirectory, "network.json"), Program.Json.Serialize(new {
                status = "connected", uid = reply.uid, neighbors = reply.players.Length, map_count = reply.map_count, scene, mode = transport.Mode,
                effective_hz = transport.EffectiveHz, send_hz = settings.send_hz, delta_mode = true, send_detail = settings.send_detail, receive_detail = settings.receive_detail,
                bytes_sent = transport.BytesSent, bytes_received = transport.BytesReceived, timeouts = transport.Timeouts,
                sends = transport.SendCount, max_send_interval_ms = transport.MaxSendIntervalMs, missed_deadlines = transport.MissedDeadlines,
                updated_at = DateTime.UtcNow.ToString("o")
            }));
        }
        // Snapshot with ToArray because removing from the dictionary while enumerating its keys
        // would throw.
        foreach (long stale in labels.Keys.Where(id => !ids.Contains(id)).ToArray()) {
            labels.Remove(stale);
        }
    }

    /// <summary>
    /// Called every cycle while paused, without self data or outside a level; once a leave request
    /// has completed, published is false, so later calls only drain the transport and clear the
    /// boat scene.
    /// </summary>
    private async Task Leave() {
        lastScene = null;
        await transport.SuspendAndDrain();
        // Moves the counter past anything the transport sent, e.g. sequence 100 and LastSequence
        // 105 give 106, and the leave request then uses 107.
        sequence = Math.Max(sequence, transport.LastSequence) + 1;
        nearbyBoats.SetScene(null);
        if (!published) {
            return;
        }
        PresenceState leaving = new PresenceState { instance = instance };
        leaving.seq = ++sequence;
        leaving.leave = true;
        await PresenceWire.Request(Program.Json.Serialize(ToRequest(leaving, new PresenceKnown[0])), token, "/launcher/api/presence-v2");
        published = false;
    }

    /// <summary>
    /// Writes an empty peer list under a new peer sequence, then forgets all rendered labels so
    /// each peer is redrawn once sync resumes.
    /// </summary>
    private void ClearLocalPeers(string scene) {
        nearbyTitles.Update(scene, new PresencePlayer[0]);
        PresenceReply empty = new PresenceReply();
        empty.scene = scene;
        empty.players = new PresencePlayer[0];
        byte[] packet = PresenceWire.LocalPacket(empty, ++peerSequence, labels);
        if (game.PeerMemory != null) {
            game.PeerMemory.WritePeers(packet);
        } else {
            PresenceWire.SaveBytes(Path.Combine(game.PresenceDirectory, "peers.bin"), packet);
        }
        labels.Clear();
    }

    /// <summary>
    /// Pads each cycle to about 50 ms: 12.7 ms elapsed waits 37 ms, while 60 ms elapsed still waits
    /// the 1 ms minimum.
    /// </summary>
    internal static int ExchangeDelay(double elapsedMs, bool nearby) {
        return Math.Max(1, (int)(50 - elapsedMs));
    }

    /// <summary>
    /// Returns the self text only while it is at most two seconds old; null stands for no current
    /// presence from the game.
    /// </summary>
    private string Self() {
        if (game.PeerMemory == null) {
            string selfPath = Path.Combine(game.PresenceDirectory, "self.txt");
            return File.Exists(selfPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(selfPath) < TimeSpan.FromSeconds(2)
                ? File.ReadAllText(selfPath) : null;
        }
        // ReadSelf advances selfSequence and returns null when nothing new arrived; the last text
        // is then reused until two seconds pass without a new packet.
        byte[] packet = game.PeerMemory.ReadSelf(ref selfSequence);
        if (packet != null) {
            latestSelf = Encoding.UTF8.GetString(packet);
            selfAt = Stopwatch.GetTimestamp();
        }
        return Stopwatch.GetTimestamp() - selfAt < 2L * Stopwatch.Frequency ? latestSelf : null;
    }

    /// <summary>
    /// Each pass reads self state and leaves if sync is paused or the state is unavailable.
    /// Otherwise it sends the state, rechecks that sync is still on and the scene unchanged, then
    /// filters and stores peers and waits out the rest of 50 ms.
    /// </summary>
    private async Task Exchange() {
        try {
            while (!game.Process.HasExited) {
                Stopwatch cycle = Stopwatch.StartNew();
                bool nearby = false;
                try {
                    controls.Refresh();
                    string local = Self();
                    // Parse errors here throw into the catch, which reports retrying and waits 800
                    // ms.
                    gameplayScene = local == null ? null : Parse(local).scene;
                    if (!controls.SyncEnabled) {
                        ClearLocalPeers(gameplayScene ?? "offline");
                        await Leave();
                        Program.Save(Path.Combine(game.PresenceDirectory, "network.json"),
                            Program.Json.Serialize(new { status = "paused", show = controls.ShowPlayers,
                                announce = false, scene = gameplayScene, sent = transport.BytesSent,
                                received = transport.BytesReceived, updated_at = DateTime.UtcNow.ToString("o") }));
                        // These branches bypass the pacing delay at the bottom through continue,
                        // so each waits on its own.
                        await Task.Delay(100);
                        continue;
                    }
                    if (local == null) {
                        await Leave();
                        await Task.Delay(200);
                        continue;
                    }
                    PresenceState state = Parse(local);
                    // Only scenes whose names start with "level_" are shared; any other scene
                    // leaves.
                    if (!state.scene.StartsWith("level_", StringComparison.Ordinal)) {
                        await Leave();
                        await Task.Delay(200);
                        continue;
                    }
                    if (lastScene != state.scene) { lastScene = state.scene; }
                    state.avatar = selectedAvatar;
                    state.instance = instance;
                    state.seq = ++sequence;
                    Stopwatch total = Stopwatch.StartNew();
                    // Marked before the send so a failed or interrupted exchange still leads to a
                    // leave request later.
                    published = true;
                    PresenceReply reply = await transport.Exchange(state);
                    sequence = Math.Max(sequence, state.seq);
                    double network = total.Elapsed.TotalMilliseconds;
                    total.Restart();
                    double write = 0;
                    controls.Refresh();
                    // If sync was switched off or the scene changed during the round trip, the
                    // reply is dropped; these continues also skip the pacing delay.
                    if (!controls.SyncEnabled) { continue; }
                    string localAfter = Self();
                    // Compares the second space-separated token of the fresh text, the header's
                    // scene field, with the scene that was sent.
                    if (localAfter == null || localAfter.Split(' ').Length < 2 || localAfter.Split(' ')[1] != state.scene) { continue; }
                    nearbyBoats.SetScene(state.scene);
                    total.Restart();
                    // Keeps peers within 35 units on the x/z plane, ignoring height: dx 21 and dz
                    // 28 give 441 + 784 = 1225, exactly 35 squared, so that peer stays. Hiding
                    // players passes an empty list, so labels are pruned and an empty packet is
                    // written.
                    reply.players = controls.ShowPlayers ? reply.players.Where(p => {
                        double dx = p.p[0] - state.p[0];
                        double dz = p.p[2] - state.p[2];
                        return (dx * dx) + (dz * dz) <= 35d * 35d;
                    }).ToArray() : new PresencePlayer[0];
                    nearby = reply.players.Length != 0;
                    SavePeers(reply, state.scene);
                    // Samples performance on sequence values divisible by ten, about every tenth
                    // exchange.
                    if (sequence % 10 == 0) {
                        Program.Save(Path.Combine(game.PresenceDirectory, "sync-performance.json"),
                            Program.Json.Serialize(new { players = reply.players.Length,
                                show = controls.ShowPlayers, announce = controls.SyncEnabled,
                                mode = transport.Mode, received = transport.BytesReceived,
                                network_ms = network, local_write_ms = write,
                                total_ms = total.Elapsed.TotalMilliseconds, updated_at = DateTime.UtcNow.ToString("o") }));
                    }
                } catch (Exception error) {
                    Program.Save(Path.Combine(game.PresenceDirectory, "network.json"),
                        Program.Json.Serialize(new { status = "retrying", error = error.Message,
                            phase = transport.Phase, failure = transport.LastFailure,
                            route = EndpointRoutes.ApiRing.Current, udp = transport.UdpEntry,
                            updated_at = DateTime.UtcNow.ToString("o") }));
                    // Backs off 800 ms on any error, then still takes the normal pacing delay.
                    await Task.Delay(800);
                }
                await Task.Delay(ExchangeDelay(cycle.Elapsed.TotalMilliseconds, nearby));
            }
        } finally {
            // Leave runs when the game exits or the loop throws, and the transport is disposed
            // even if Leave fails.
            try { await Leave(); } finally { transport.Dispose(); }
        }
    }

    public Task Run() {
        return PeerWorker.Supervise(game, token);
    }

    /// <summary>
    /// Awaits all launcher clients together; the task completes only when every one has finished
    /// and faults if any of them faults. The boat client shares nearbyBoats with Exchange, and two
    /// clients read gameplayScene.
    /// </summary>
    public async Task RunWorker() {
        await Task.WhenAll(new SharedTelevisionClient(game, token).Run(), new PeerNetClient(game, token).Run(),
            Exchange(), new VoiceClient(game, token, instance, null).Run(),
            nearbyBoats.Run(instance), new MembershipClient(game, token).Run(),
            new GoldExchangeClient(game, token).Run(), new RegistrationClient(game, token).Run(),
            new PondScheduleClient(game, token, () => gameplayScene).Run(),
            new WalkSpeedClient(game, token).Run(),
            new AnnouncementClient(game, token, () => gameplayScene).Run());
    }
}

/// <summary>
/// One known-peer entry for a delta request; Leave sends an empty array of them.
/// </summary>
internal sealed class PresenceKnown { public long uid { get; set; } public ulong version { get; set; } }
internal sealed class PresenceDeltaRequest {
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
    /// <summary>
    /// Defaults to 7 and is never set by ToRequest, so every request built there sends 7.
    /// </summary>
    public int max_avatar { get; set; } = 7;
}
