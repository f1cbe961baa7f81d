/*
 * Runs the in-game worker clients against the server. The test writes request files into a
 * presence directory, the way the mod would, and reads the result files the workers write. Game
 * owns a sleeping process attached through GameLaunch.AttachPeer, a newly registered user, and the
 * tasks of every client passed to Run. Disposing it kills the process, which ends the clients'
 * loops, and then requires all runs to finish within 15 seconds. Results are polled with WaitFor
 * because the workers write them on their own schedule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>The worker's in-game jobs against the server stand-in, with files written as the game's mod would.</summary>
public class JobsTests {
    /// <summary>
    /// Mono posts every WinForms continuation to the thread that made the first control; this
    /// makes that the test thread rather than a dialog thread that ends.
    /// </summary>
    static JobsTests() { WindowsFormsSynchronizationContext.AutoInstall.GetHashCode(); }

    /// <summary>A stand-in game (sleep) with its presence directory; killing it ends the clients' loops.</summary>
    sealed class Game : IDisposable {
        readonly Process process = Process.Start("sleep", "600");
        internal readonly GameLaunch Launch;
        internal readonly Dictionary<string, object> User = StandInClient.Register("j");
        readonly List<Task> runs = new List<Task>();
        internal Game() {
            // A new bridge id and directory for each Game keep its request and result files apart
            // from every other game's.
            string bridge = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Program.Data, "presence", bridge));
            Launch = GameLaunch.AttachPeer(process, Path.Combine(Program.Data, "presence", bridge), bridge, 0);
        }
        internal string Token { get { return Program.Str(User, "token"); } }
        internal void Run(Task run) { runs.Add(run); }
        internal void Operator(string path, object body) { StandInClient.Operator(path, body); }
        internal void Write(string name, string text) { File.WriteAllText(Path.Combine(Launch.PresenceDirectory, name), text); }
        /// <summary>Waits until the file the worker writes has the expected text.</summary>
        internal string WaitFor(string name, Func<string, bool> ok) {
            string path = Path.Combine(Launch.PresenceDirectory, name), text = null;
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(100))
                try { if (File.Exists(path) && ok(text = File.ReadAllText(path))) return text; } catch (IOException) { }
            throw new Xunit.Sdk.XunitException(name + " never matched; last: " + text);
        }
        /// <summary>
        /// WaitForExit after Kill makes sure the process has really ended before Dispose waits on
        /// the clients.
        /// </summary>
        internal void Kill() { if (!process.HasExited) process.Kill(); process.WaitForExit(); }
        public void Dispose() { Kill(); Assert.True(Task.WhenAll(runs).Wait(15000)); }
    }

    [Fact]
    public void MembershipIsChargedOnceWithFinalRefusalAndPendingReceiptMismatch() {
        using (var game = new Game()) {
            game.Run(new MembershipClient(game.Launch, game.Token).Run());
            game.Write("membership.request", "member-0001\n30\n");
            // A newly registered user cannot pay, so the request ends in a final ERROR. The
            // predicate waits past any PENDING result.
            Assert.Equal("member-0001\nERROR\n余额不足\n", game.WaitFor("membership.result", t => !t.Contains("PENDING")));
            // Sets the gold to 3000, which the 30-day purchase below spends.
            game.Operator("balance", new { username = Program.Str(game.User, "username"), gold = 3000 });
            game.Write("membership.request", "member-0002\n30\n");
            game.WaitFor("membership.result", t => t == "member-0002\nOK\n购买成功，增加 30 天\n");
            // A restarted worker sends the same id again: a receipt for another plan stays
            // pending, the same plan gets the first receipt without a second charge (the balance
            // is 0 now).
            game.Write("membership.request", "member-0002\n7\n");
            // A second MembershipClient on the same launch acts as the restarted worker and picks
            // up the rewritten request.
            game.Run(new MembershipClient(game.Launch, game.Token).Run());
            game.WaitFor("membership.result", t => t.StartsWith("member-0002\nPENDING\n"));
            // The receipt mismatch goes to a separate error file, while the result file stays
            // PENDING for the same id.
            Assert.Equal("购买回执不匹配", game.WaitFor("membership-error.txt", t => t.Length > 0));
            game.Write("membership.request", "member-0002\n30\n");
            game.WaitFor("membership.result", t => t == "member-0002\nOK\n购买成功，增加 30 天\n");
        }
    }

    [Fact]
    public void GoldExchangeRefusesFinallyRetriesUnreachableServerAndAsksForSelect() {
        using (var game = new Game()) {
            string name = Program.Str(game.User, "username");
            game.Run(new GoldExchangeClient(game.Launch, game.Token).Run());
            game.Write("gold.request", "gold-0001\n5\n");
            // Refused for balance before the operator adds any silver.
            Assert.Equal("gold-0001\nERROR\n余额不足\n", game.WaitFor("gold.result", t => !t.Contains("PENDING")));
            game.Write("gold.request", "gold-0002\n0\n");
            // An amount of 0 is refused as out of range.
            Assert.Equal("gold-0002\nERROR\n金币数量超出范围\n", game.WaitFor("gold.result", t => t.StartsWith("gold-0002")));
            // Gives enough silver for the 5-gold exchange below.
            game.Operator("balance", new { username = name, silver = 5000000 });
            string pin = EndpointSettings.Current.api_pin;
            try {
                // No answer at all (another certificate) is not final: PENDING, then retried.
                EndpointSettings.Current.api_pin = new string('0', 64);
                // Closing the pooled connections forces a new handshake, so the changed pin is
                // actually checked.
                ServicePointManager.FindServicePoint(new Uri("https://" + EndpointSettings.Current.hosts[0] + ":8445/")).CloseConnectionGroup("");
                game.Write("gold.request", "gold-0003\n5\n");
                game.WaitFor("gold.result", t => t.StartsWith("gold-0003\nPENDING\n"));
            } finally { EndpointSettings.Current.api_pin = pin; }
            game.WaitFor("gold.result", t => t == "gold-0003\nOK\n兑换成功，获得 5 金币\n");
            // SELECT asks for the amount; the chosen amount replaces SELECT in the request.
            game.Operator("balance", new { username = name, silver = 3000000 });
            game.Write("gold.request", "gold-0004\nSELECT\n");
            Form dialog = Dialog();
            // The dialog belongs to the UI thread, so its text box and button are used through
            // Invoke.
            dialog.Invoke((Action)(() => { dialog.Controls.OfType<TextBox>().Single().Text = "3"; dialog.Controls.OfType<Button>().Single(b => b.Text == "确认兑换").PerformClick(); }));
            game.WaitFor("gold.result", t => t == "gold-0004\nOK\n兑换成功，获得 3 金币\n");
            // The request file now holds the chosen amount where SELECT was.
            Assert.Equal("gold-0004\n3\n", File.ReadAllText(Path.Combine(game.Launch.PresenceDirectory, "gold.request")));
            // The game closing closes the dialog: a cancel, final for that id.
            game.Write("gold.request", "gold-0005\nSELECT\n");
            Dialog();
            game.Kill();
            game.WaitFor("gold.result", t => t == "gold-0005\nERROR\n已取消兑换\n");
        }
    }

    /// <summary>
    /// Polls Application.OpenForms for up to 20 seconds for a visible form with the amount dialog's
    /// title.
    /// </summary>
    static Form Dialog() {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 20; Thread.Sleep(100)) {
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "自选金币兑换" && f.Visible);
            if (form != null) return form;
        }
        throw new Xunit.Sdk.XunitException("no amount dialog");
    }

    [Fact]
    public void RegistrationWritesUidAndTimes() {
        using (var game = new Game()) {
            game.Run(new RegistrationClient(game.Launch, game.Token).Run());
            // Waits for the trailing newline so a half-written line is not parsed. The line holds
            // the uid and two times.
            long[] line = game.WaitFor("registration.txt", t => t.EndsWith("\n")).Trim().Split(' ').Select(long.Parse).ToArray();
            Assert.Equal(Convert.ToInt64(game.User["uid"]), line[0]);
            // The two times must lie 0 to 60 apart.
            Assert.InRange(line[2] - line[1], 0, 60);
        }
    }

    [Fact]
    public void PondReturnIsWrittenOnlyWhenTheServerAsksInLevelBan() {
        using (var game = new Game()) {
            game.Run(new PondScheduleClient(game.Launch, game.Token, () => "level_ban").Run());
            // An empty file means the server has not asked for a return.
            game.WaitFor("pond-return.txt", t => t == "");
            game.Operator("pond-return", new { username = Program.Str(game.User, "username") });
            // After the operator asks, the directive names level_ban and then the lake scene.
            game.WaitFor("pond-return.txt", t => t == "level_ban level_001_lake\n");
        }
        // A level_ban reply while the game is in the lake gives an empty directive. A reply naming
        // the lake while the game is in level_ban is refused.
        Assert.Equal("", PondScheduleClient.Directive(new PondScheduleReply { scene = "level_ban", return_to_lake = true }, "level_001_lake"));
        Assert.Throws<InvalidDataException>(() => PondScheduleClient.Directive(new PondScheduleReply { scene = "level_001_lake", return_to_lake = true }, "level_ban"));
    }

    [Fact]
    public void WalkSpeedBoostIsCappedTenSecondsAheadAndBadRepliesRefused() {
        using (var game = new Game()) {
            game.Run(new WalkSpeedClient(game.Launch, game.Token).Run());
            // With no boost the file holds a deadline of 0 and a multiplier of 1.
            game.WaitFor("walk-speed.txt", t => t == "0 1\n");
            game.Operator("walk-speed", new { username = Program.Str(game.User, "username"), ms = 60000 });
            // The operator asks for 60000 ms, but the written deadline may be at most 10000 ms
            // past the current tick count, with a multiplier of 10.
            ulong deadline = ulong.Parse(game.WaitFor("walk-speed.txt", t => t.EndsWith(" 10\n")).Split(' ')[0]);
            Assert.InRange(deadline - WalkSpeedClient.GetTickCount64(), 1UL, 10000UL);
        }
        Assert.Equal("0 1\n", WalkSpeedClient.Directive(new WalkSpeedReply { multiplier = 10, remaining_ms = 500 }, 1000, 1600));
        // A remaining time of 1800001 ms, or a multiplier of 5, is refused.
        foreach (var bad in new[] { new WalkSpeedReply { multiplier = 10, remaining_ms = 1800001 }, new WalkSpeedReply { multiplier = 5, remaining_ms = 1000 } })
            Assert.Throws<InvalidDataException>(() => WalkSpeedClient.Directive(bad, 0, 0));
    }

    [Fact]
    public void AnnouncementIsShownAcknowledgedWhenQueuedAndCursorSaved() {
        using (var game = new Game()) {
            game.Run(new AnnouncementClient(game.Launch, game.Token, () => "level_001_lake").Run());
            // A non-empty cursor shows the client has caught up before a new announcement is
            // posted.
            game.WaitFor("announcement-cursor.txt", t => t.Length > 0);
            // The announcement is posted through a server route, so its id comes from the server.
            string id = Program.Str(Program.Object(Api.Request("/standin/announcement", "POST", Program.Json.Serialize(new { text = "今晚维护", seconds = 60 }), null, null, false).GetAwaiter().GetResult()), "id");
            game.WaitFor("announcement.txt", t => t == id + "\n今晚维护");
            // Writing the id to the queued file acknowledges it. The client then stores it as the
            // cursor and clears announcement.txt.
            game.Write("announcement-queued.txt", id);
            game.WaitFor("announcement-cursor.txt", t => t == id);
            Assert.Equal("", File.ReadAllText(Path.Combine(game.Launch.PresenceDirectory, "announcement.txt")));
        }
        // Text with a line break is refused, since the file puts the id and the text on separate
        // lines.
        Assert.Throws<InvalidDataException>(() => AnnouncementClient.Directive(new AnnouncementEvent { id = 1, text = "两行\n公告" }));
    }

    [Fact]
    public void LootTicketIsClaimedIntoAChosenSkillOnceAndRefusalsAreFinal() {
        var user = StandInClient.Register("l");
        string token = Program.Str(user, "token");
        StandInClient.Operator("loot", new { username = Program.Str(user, "username"), remaining = 150 });
        UiThread.Run(async () => {
            using (var controller = new LootRewardsController(() => token)) {
                await controller.Open();
                // The window field is private, so reflection is used to reach the form the
                // controller opened.
                var form = (LootRewardsForm)typeof(LootRewardsController).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
                form.skills.SelectedIndex = 0;
                await form.Claim();
                // 100% went to the skill, 50% stays on the ticket.
                Assert.Equal(50, ((LootTicket)form.tickets.Items[0]).remaining);
                Assert.Equal(100, ((LootSkill)form.skills.Items[0]).points);
                long ticket = ((LootTicket)form.tickets.Items[0]).id;
                // The private Request method is called directly, to send claims with a chosen
                // skill and request id.
                var request = typeof(LootRewardsController).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<long, string, Task<string>> claim = (skill, id) => (Task<string>)request.Invoke(controller, new object[] { token, "/launcher/api/loot/claim", "POST",
                    Program.Json.Serialize(new { loot_id = ticket, skill_id = skill, request_id = id }) });
                // Skill 1 is full; the server's refusal arrives as a LootChoiceException with its
                // message.
                Assert.Equal("该技能熟练度已满", (await Assert.ThrowsAsync<LootChoiceException>(() => claim(1, "claim-full-1"))).Message);
                // The same request answered again gives the first answer; the ticket is used once.
                Assert.Equal(await claim(11, "claim-rest-1"), await claim(11, "claim-rest-1"));
                // A new request id for the same ticket is refused, because claim-rest-1 already
                // used the ticket.
                Assert.Equal("奖励不存在或已领取", (await Assert.ThrowsAsync<LootChoiceException>(() => claim(11, "claim-rest-2"))).Message);
            }
        });
    }

    [Fact]
    public void LootRewardsOwnUiSelfTestPasses() {
        // The self-test writes its verdict to loot-ui-tests.txt beside the test binaries. Deleting
        // the file first keeps an old PASS from counting.
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loot-ui-tests.txt");
        File.Delete(report);
        // Main is private and static, so it is found by reflection and run on its own STA thread,
        // which WinForms needs.
        var thread = new Thread(() => typeof(LootRewardsTests).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        Assert.True(thread.Join(60000));
        Assert.StartsWith("PASS", File.ReadAllText(report));
        // Environment.ExitCode must still be 0, so the self-test set no failure code.
        Assert.Equal(0, Environment.ExitCode);
    }
}
