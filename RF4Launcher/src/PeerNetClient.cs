/*
 * Polls a launcher web API once per cycle for as long as the game process runs, and talks to the
 * in-game mod only through small text files in the presence directory. Each cycle checks the mod's
 * status file, sends the sharing state and an event cursor, records removed fish, and rewrites the
 * target and own-fish lists. It then submits any new copy request found in the request file and
 * writes the outcome to the result file. The cursor, the last completed request and the removed
 * set survive restarts: Run loads them from files before its loop and saves them during it. Any
 * failure in a cycle is written to the error file, and the loop continues after a wait.
 */
#pragma warning disable 0067,0169,0649

using System.Linq;

internal sealed class PeerNetClient {
    private readonly GameLaunch game;
    private readonly string token;
    /// <summary>
    /// Server event position, sent as the after parameter; a reply whose cursor is lower than this
    /// one is rejected.
    /// </summary>
    private long cursor;
    /// <summary>
    /// The last request line that was finished, so the same request line is not answered twice; it
    /// is mirrored in the completed file.
    /// </summary>
    private string completed = "";
    /// <summary>
    /// Echo GUIDs of fish reported as taken; this class only ever adds to the set, and the whole
    /// set is rewritten to the removed file each cycle.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> removed = new System.Collections.Generic.HashSet<string>();
    public PeerNetClient(GameLaunch g, string t) {
        game = g;
        token = t;
    }
    /// <summary>
    /// Accepts exactly 32 lowercase hex digits, so uppercase or hyphenated GUID text fails.
    /// </summary>
    private static bool GuidOK(string v) {
        if (v != null && v.Length == 32) {
            return v.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
        }
        return false;
    }
    private string PathFor(string n) {
        return System.IO.Path.Combine(game.PresenceDirectory, "peer-net-" + n + ".txt");
    }
    private static string Read(string p) {
        try {
            return System.IO.File.ReadAllText(p);
        } catch (System.IO.IOException) {
            return "";
        }
    }
    /// <summary>
    /// The result file holds the id on its first line and the text on its second; line breaks in
    /// the text become spaces so it stays on one line.
    /// </summary>
    private void Message(string id, string text) {
        Program.Save(PathFor("result"), id + "\n" + text.Replace('\r', ' ').Replace('\n', ' '));
    }
    /// <summary>
    /// A request line is "id source rod guid". It matches a receipt with a positive id, the same
    /// source, this user as target, and an echo GUID equal to the fourth field; the rod field is
    /// only format-checked.
    /// </summary>
    private static bool Matches(PeerNetReceipt e, long self, string request) {
        var p = request.Split(' ');
        long s;
        return p.Length == 4 && long.TryParse(p[1], out s) && GuidOK(p[2]) && GuidOK(p[3]) && e != null &&
            e.id > 0 && e.source == s && e.target == self && e.fish != null && e.fish.echo_guid == p[3];
    }
    /// <summary>
    /// Both files are saved before the in-memory value changes, so if a save throws, the request is
    /// still not marked completed and can be retried.
    /// </summary>
    private void Complete(string request, string message) {
        Message(request.Split(' ')[0], message);
        Program.Save(PathFor("completed"), request);
        completed = request;
    }
    /// <summary>
    /// Every valid event adds its GUID to the removed set, but a notice goes to the result file
    /// only when this user was the source.
    /// </summary>
    private void Event(PeerNetReceipt e, long self) {
        if (e == null || e.fish == null || !GuidOK(e.fish.echo_guid)) {
            return;
        }
        removed.Add(e.fish.echo_guid);
        if (e.source == self) {
            Message("event-" + e.id, "这条鱼已被附近玩家抄走，请收回钓组或关闭收鱼窗口。");
        }
    }
    // Participation requires a fresh (under two seconds old) status file from
    // the mod that reports both the HUD and sync as enabled.
    internal static bool Participation(string directory) {
        string path = System.IO.Path.Combine(directory, "presence-controls-status.txt");
        try {
            using (var f = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete)) {
                var age = System.DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(path);
                // A negative age, from a write time in the future, fails the check just as a stale
                // file does; a file over 1024 bytes is rejected before it is read.
                if (age < System.TimeSpan.Zero || age >= System.TimeSpan.FromSeconds(2) || f.Length > 1024) {
                    return false;
                }
                using (var r = new System.IO.StreamReader(f)) {
                    var parts = r.ReadToEnd().Trim().Split(' ');
                    // Each key must appear exactly once with the value 1: "hud_enabled=1 sync=1"
                    // passes, but a repeated hud_enabled key fails.
                    return parts.Count(p => p.StartsWith("hud_enabled=", System.StringComparison.Ordinal)) == 1 &&
                        parts.Contains("hud_enabled=1") &&
                        parts.Count(p => p.StartsWith("sync=", System.StringComparison.Ordinal)) == 1 &&
                        parts.Contains("sync=1");
                }
            }
        } catch (System.IO.IOException) {
            return false;
        } catch (System.UnauthorizedAccessException) {
            return false;
        }
    }
    public async System.Threading.Tasks.Task Run() {
        // A missing or unparsable cursor file leaves the cursor at 0.
        long.TryParse(Read(PathFor("cursor")), out cursor);
        completed = Read(PathFor("completed"));
        foreach (var g in Read(PathFor("removed")).Split('\n')) {
            if (GuidOK(g.Trim())) {
                removed.Add(g.Trim());
            }
        }
        while (!game.Process.HasExited) {
            bool sharing = Participation(game.PresenceDirectory);
            bool active = sharing && Read(PathFor("active")).Trim() == "1";
            try {
                var q = "/launcher/api/peer-net?after=" + cursor + "&active=" + (active ? "1" : "0");
                var raw = await Api.Request(q, "PUT", Program.Json.Serialize(new { sharing, at = System.DateTime.UtcNow.Ticks }), token, null, false);
                var r = Program.Json.Deserialize<PeerNetReply>(raw);
                // The thrown exception is caught at the end of the cycle, so the cursor and the
                // files it guards stay unchanged.
                if (r == null || r.cursor < cursor) {
                    throw new System.IO.InvalidDataException("抄鱼状态游标无效");
                }
                // This is read before the events are applied. An earlier POST whose reply was lost
                // can then still be confirmed from the event stream.
                var pending = Read(PathFor("request")).Trim();
                var ev = r.events ?? new PeerNetReceipt[0];
                foreach (var e in ev) {
                    Event(e, r.uid);
                }
                Program.Save(PathFor("removed"), string.Join("\n", removed));
                if (pending.Length > 0 && pending != completed && ev.Any(e => Matches(e, r.uid, pending))) {
                    Complete(pending, "抄鱼成功，已进入你的鱼护。");
                }
                // The file is saved before the field is updated, so a failed save leaves the old
                // cursor in use for the next request.
                Program.Save(PathFor("cursor"), r.cursor.ToString(System.Globalization.CultureInfo.InvariantCulture));
                cursor = r.cursor;
                var all = (r.targets ?? new PeerNetTarget[0]).Where(
                    t => GuidOK(t.guid) && GuidOK(t.rod)).ToArray();
                Program.Save(PathFor("targets"), string.Join("\n", all.Select(t => t.source + " " + t.rod + " " + t.guid)));
                Program.Save(PathFor("own"), string.Join("\n", (r.own ?? new PeerNetTarget[0]).Where(t => GuidOK(t.guid)).Select(t => t.guid)));
                // Re-read because the mod may have written a request during the PUT; a request
                // just completed from events equals completed and is skipped.
                var latestRequest = Read(PathFor("request")).Trim();
                if (latestRequest.Length > 0 && latestRequest != completed) {
                    // Participation is checked again right before the POST. The continue also
                    // skips the wait loop, so the next cycle starts at once.
                    if (!sharing || !Participation(game.PresenceDirectory)) {
                        Complete(latestRequest, "联机已关闭，本次抄鱼已取消。");
                        continue;
                    }
                    var p = latestRequest.Split(' ');
                    long source;
                    // A malformed request stays pending and throws again on every cycle until the
                    // mod replaces it.
                    if (p.Length != 4 || !long.TryParse(p[1], out source) || !GuidOK(p[2]) || !GuidOK(p[3])) {
                        throw new System.IO.InvalidDataException("抄鱼请求格式无效");
                    }
                    try {
                        var receiptJson = await Api.Request("/launcher/api/peer-net", "POST", Program.Json.Serialize(new { source, rod = p[2], guid = p[3] }), token, null, true);
                        var receipt = Program.Json.Deserialize<PeerNetReceipt>(receiptJson);
                        // On a mismatch the request stays pending, so a later event can still
                        // complete it at the earlier check.
                        if (!Matches(receipt, r.uid, latestRequest)) {
                            throw new System.IO.InvalidDataException("抄鱼回执身份不匹配，正在确认原请求");
                        }
                        Event(receipt, r.uid);
                        Program.Save(PathFor("removed"), string.Join("\n", removed));
                        Complete(latestRequest, "抄鱼成功，已进入你的鱼护。");
                    } catch (System.Net.WebException ex) {
                        var response = ex.Response as System.Net.HttpWebResponse;
                        // A 409 or 400 status ends the request, with the body's error field as the
                        // message. Any other failure is rethrown and leaves the request pending.
                        if (response != null && (response.StatusCode == System.Net.HttpStatusCode.Conflict || response.StatusCode == System.Net.HttpStatusCode.BadRequest)) {
                            using (response) {
                                using (var reader = new System.IO.StreamReader(response.GetResponseStream())) {
                                    Complete(latestRequest, Program.Str(Program.Object(await reader.ReadToEndAsync()), "error"));
                                }
                            }
                        } else {
                            if (response != null) {
                                response.Dispose();
                            }
                            throw;
                        }
                    }
                }
            } catch (System.Exception ex) {
                try {
                    Program.Save(PathFor("error"), ex.Message);
                } catch (System.IO.IOException) {
                }
            }
            // Re-read the mod's HUD/sync proof within the idle window so that
            // disabling sync or the HUD takes effect without waiting for the
            // full poll interval.
            for (int w = 0; w < (active ? 500 : 1500); w += 100) {
                await System.Threading.Tasks.Task.Delay(100);
                if (Participation(game.PresenceDirectory) != sharing) {
                    break;
                }
            }
        }
    }
}
