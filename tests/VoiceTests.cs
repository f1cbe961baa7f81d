/*
 * Tests the voice chat parts in three ways: two VoiceClient runs exchanging speech through
 * StandInClient accounts, each attached to a sleep process as its game and given FakeAudio
 * devices; a VoiceActivity snapshot; and a VoiceCodec round trip and mix on a hand-built packet.
 * In the first test a timer rewrites each player's files every 200 ms, and the test edits a player
 * only under that player's lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class VoiceTests {
    /// <summary>
    /// One codec frame of a sine at hz, sampled as if at 16000 Hz.
    /// </summary>
    static short[] Tone(double hz, double amplitude) {
        return Enumerable.Range(0, VoiceCodec.Samples).Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * hz * i / 16000))).ToArray();
    }

    /// <summary>A wave device of the test: captures one tone frame per 20 ms, keeps what is played.</summary>
    sealed class FakeAudio : IVoiceAudio {
        readonly short[] frame; readonly Stopwatch clock = Stopwatch.StartNew(); long next;
        internal readonly List<short[]> Played = new List<short[]>();
        internal FakeAudio(short[] capture) { frame = capture; }
        /// <summary>
        /// Paces capture at one frame per 20 ms or more: at 0 ms it returns the frame and sets next
        /// to 20, at 15 ms null, at 21 ms the frame again; the listener, built with null, never
        /// yields audio.
        /// </summary>
        public short[] Capture() { if (clock.ElapsedMilliseconds < next) return null; next = clock.ElapsedMilliseconds + 20; return frame; }
        /// <summary>
        /// Locked because the test reads and clears the list under the same lock.
        /// </summary>
        public bool Play(short[] pcm) { lock (Played) Played.Add(pcm); return true; }
        public void Clear() { }
        public void Dispose() { }
    }

    sealed class Player {
        internal string Directory, Scene = "level_lake", Controls = "v2 1 1 1 1 0";
        internal float X;
        internal long Uid;
        internal Process Game = Process.Start("sleep", "600");
        internal FakeAudio Speaker = new FakeAudio(Tone(440, 6000)), Listener = new FakeAudio(null);
        internal Task Run;
        /// <summary>What the game's mod keeps fresh: its position and the controls.</summary>
        internal void Write() {
            // X goes out in invariant culture, so 10.5 is written with a dot whatever the locale.
            Program.Save(Path.Combine(Directory, "self.txt"), "0 " + Scene + " idle " + X.ToString(CultureInfo.InvariantCulture) + " 0 0 0 0 0 1\n");
            Program.Save(Path.Combine(Directory, "presence-controls.txt"), Controls);
        }
        internal string Read(string name) { try { return File.ReadAllText(Path.Combine(Directory, name)); } catch (IOException) { return ""; } }
    }

    static void Until(Func<bool> condition, string what) {
        var clock = Stopwatch.StartNew();
        // Checks every 50 ms and fails the test with the given text after 15 s.
        while (!condition()) { Assert.True(clock.ElapsedMilliseconds < 15000, "timed out: " + what); Thread.Sleep(50); }
    }

    [Fact]
    public void ListenerHearsASpeakerOnlyInTheSameSceneWithinRange() {
        string root = Path.Combine(Path.GetTempPath(), "voice-" + Guid.NewGuid().ToString("N"));
        var players = new[] { new Player(), new Player { X = 10 } };
        // Made with no due time, so it begins rewriting files only when Change is called once
        // every client is running.
        using (var writing = new Timer(_ => { foreach (var p in players) lock (p) p.Write(); }))
        try {
            foreach (var p in players) {
                var login = StandInClient.Register("voice");
                p.Uid = Convert.ToInt64(login["uid"]);
                p.Directory = Path.Combine(root, p.Uid.ToString());
                System.IO.Directory.CreateDirectory(p.Directory); p.Write();
                var game = GameLaunch.AttachPeer(p.Game, p.Directory, Guid.NewGuid().ToString("N"), 0);
                p.Run = new VoiceClient(game, Program.Str(login, "token"), game.BridgeId,
                    capture => capture ? p.Speaker : p.Listener).Run();
            }
            writing.Change(0, 200);
            Player a = players[0], b = players[1];
            Until(() => a.Read("voice-status.txt").StartsWith("2 "), "A connected");
            // The mic counts only after the client has seen it off once.
            lock (a) a.Controls = "v2 2 1 1 1 1";
            Until(() => b.Listener.Played.Count >= 10, "B hears A");
            // One speaker is played as its block decodes.
            short[] expected = VoiceCodec.Decode(VoiceCodec.Encode(Tone(440, 6000)));
            lock (b.Listener.Played) Assert.All(b.Listener.Played, pcm => Assert.Equal(expected, pcm));
            Until(() => b.Read("voice-speaking.txt").Contains("\n" + a.Uid + " "), "B shows A speaking");
            Assert.StartsWith("3 ", a.Read("voice-status.txt"));
            Assert.StartsWith("2 ", b.Read("voice-status.txt"));
            // B's controls never change, so its mic never counts and A plays nothing.
            Assert.Empty(a.Listener.Played);

            // B moves from X 10 to 20, then back to 10 but into level_river; after each move 500
            // ms let the change reach the clients, then a full second must pass with nothing
            // played.
            foreach (var move in new Action[] { () => b.X = 20, () => { b.X = 10; b.Scene = "level_river"; } }) {
                lock (b) move();
                Thread.Sleep(500);
                lock (b.Listener.Played) b.Listener.Played.Clear();
                Thread.Sleep(1000);
                Assert.Empty(b.Listener.Played);
            }
            // Back in the scene, in a new epoch.
            lock (b) b.Scene = "level_lake";
            Until(() => b.Listener.Played.Count >= 10, "B hears A again");
        } finally {
            foreach (var p in players) { p.Game.Kill(); }
            Task.WaitAll(players.Where(p => p.Run != null).Select(p => p.Run).ToArray(), 10000);
            writing.Change(Timeout.Infinite, Timeout.Infinite);
            // Change does not wait for a callback already running, so the pause lets a last write
            // finish before the folder is deleted.
            Thread.Sleep(300);
            System.IO.Directory.Delete(root, true);
        }
    }

    [Fact]
    public void ActivitySnapshotDropsExpiredAndDistantSpeakers() {
        var activity = new VoiceActivity();
        activity.Pulse("level_lake", new[] {
            new VoiceSpeaker { Uid = 7, Position = new float[] { 3, 4, 0 } },
            new VoiceSpeaker { Uid = 5, Position = new float[] { 0, 16, 0 } } }, 1000);
        // Speaker 7 is 5 units from the origin and is listed; speaker 5 is 16 away and is dropped.
        Assert.Equal("v1 1100 level_lake 1\n7 1200 3 4 0\n", activity.Snapshot("level_lake", new float[] { 0, 0, 0 }, 1100, true));
        // By 1200 speaker 7 has expired, so the count is 0.
        Assert.Equal("v1 1200 level_lake 0\n", activity.Snapshot("level_lake", new float[] { 0, 0, 0 }, 1200, true));
        activity.Pulse("level_lake", new[] { new VoiceSpeaker { Uid = 7, Position = new float[] { 3, 4, 0 } } }, 2000);
        Assert.Equal("v1 2000 level_river 0\n", activity.Snapshot("level_river", new float[] { 0, 0, 0 }, 2000, true));
    }

    [Fact]
    public void CodecRoundTripsAndMixKeepsOnlySpeakersInRangeAndEpoch() {
        short[] tone = Tone(440, 8000);
        short[] decoded = VoiceCodec.Decode(VoiceCodec.Encode(tone));
        // No sample may be off by 800 or more, a tenth of the amplitude.
        Assert.True(tone.Zip(decoded, (x, y) => Math.Abs(x - y)).Max() < 800);

        // Byte 0 is 1, bytes 1 to 8 hold 5, bytes 9 to 16 hold 1000, byte 17 is the speaker count
        // 3, then 188-byte speaker blocks follow.
        byte[] packet = new byte[18 + 3 * 188]; packet[0] = 1; packet[17] = 3;
        BitConverter.GetBytes(5UL).CopyTo(packet, 1); BitConverter.GetBytes(1000UL).CopyTo(packet, 9);
        float[] xs = { 10, -10, 16 };
        for (int i = 0; i < 3; i++) {
            // Each block holds the uid at its start, X as a float at 12 and the encoded frame from
            // 24.
            int o = 18 + i * 188;
            BitConverter.GetBytes(100L + i).CopyTo(packet, o);
            BitConverter.GetBytes(xs[i]).CopyTo(packet, o + 12);
            VoiceCodec.Encode(Tone(300 + 100 * i, 4000)).CopyTo(packet, o + 24);
        }
        var active = new List<VoiceSpeaker>();
        short[] mixed = VoiceCodec.MixPacket(packet, 5, new float[] { 0, 0, 0 }, 1200, active);
        short[] first = VoiceCodec.Decode(packet, 18 + 24), second = VoiceCodec.Decode(packet, 18 + 188 + 24);
        // Speakers at X 10 and -10 are kept and the one at 16 dropped; the two kept frames are
        // summed and scaled by 1/√2, so a sum of 1000 becomes 707.
        Assert.Equal(Enumerable.Range(0, 320).Select(i => (short)(int)((first[i] + second[i]) * (1 / Math.Sqrt(2)))), mixed);
        Assert.Equal(new long[] { 100, 101 }, active.Select(s => s.Uid));
        // A listener value other than the packet's 5 gives null, and so does 1501 where 1200
        // mixed.
        Assert.Null(VoiceCodec.MixPacket(packet, 6, new float[] { 0, 0, 0 }, 1200));
        Assert.Null(VoiceCodec.MixPacket(packet, 5, new float[] { 0, 0, 0 }, 1501));
    }
}
