/*
 * Checks the wave-file audio device end to end. Raw PCM written to the file named by RF4_WAVE_IN
 * is read back through a capturing VoiceAudio as 320-sample frames, and a frame played through a
 * second VoiceAudio must land byte for byte in the file named by RF4_WAVE_OUT. Both variables are
 * set before either device is made and cleared in the finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class VoiceAudioTests {
    [Fact]
    public void WaveDeviceCapturesAndPlaysTwentyMillisecondFrames() {
        string folder = Path.Combine(Program.Data, "wave-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        string input = Path.Combine(folder, "in.raw"), output = Path.Combine(folder, "out.raw");
        // 3200 samples are exactly ten 320-sample frames; sample i is i*7 % 20000 - 10000, so the
        // data starts -10000, -9993.
        short[] speech = Enumerable.Range(0, 3200).Select(i => (short)(i * 7 % 20000 - 10000)).ToArray();
        File.WriteAllBytes(input, speech.SelectMany(BitConverter.GetBytes).ToArray());
        Environment.SetEnvironmentVariable("RF4_WAVE_IN", input); Environment.SetEnvironmentVariable("RF4_WAVE_OUT", output);
        try {
            short[] frame = null;
            using (IVoiceAudio capture = new VoiceAudio(true)) {
                // Polls every 5 ms for up to 2 s and gives null if no frame came in that time.
                Func<short[]> next = () => { short[] got = null; var clock = Stopwatch.StartNew(); while (got == null && clock.ElapsedMilliseconds < 2000) { got = capture.Capture(); Thread.Sleep(5); } return got; };
                frame = next();
                // Clearing drops what is queued and goes on recording.
                capture.Clear();
                Assert.NotNull(next());
            }
            // The device hands back whole 20 ms frames of the input, the latest done one.
            Assert.Contains(Enumerable.Range(0, 10), k => speech.Skip(k * 320).Take(320).SequenceEqual(frame));
            using (IVoiceAudio playback = new VoiceAudio(false)) {
                Assert.True(playback.Play(frame));
                Thread.Sleep(100);
            }
            Assert.Equal(frame.SelectMany(BitConverter.GetBytes), File.ReadAllBytes(output));
        } finally { Environment.SetEnvironmentVariable("RF4_WAVE_IN", null); Environment.SetEnvironmentVariable("RF4_WAVE_OUT", null); }
    }
}
