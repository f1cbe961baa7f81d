// A stand-in for the launcher's server, not the real one: the worker's in-game jobs (membership and
// gold purchases, registration time, pond status, walk speed, announcements, loot rewards) with the
// operator calls that set a balance, grant a pond return, a walk-speed boost or a loot ticket and
// post an announcement.
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Purchases, registration, pond status, walk speed, announcements and loot.</summary>
static class Jobs {
    /// <summary>One player's state for these jobs (Account.Extra["jobs"]); Account.Gold is the gold balance.</summary>
    sealed class Player {
        public long Silver;
        public bool ReturnToLake;
        public DateTime BoostUntil;
        public readonly Dictionary<string, object> Receipts = new Dictionary<string, object>();
        public readonly HashSet<long> Acknowledged = new HashSet<long>();
        public readonly List<Ticket> Tickets = new List<Ticket>();
        public readonly SortedDictionary<long, Skill> Skills = new SortedDictionary<long, Skill> {
            [1] = new Skill { Name = "浮子钓鱼" }, [11] = new Skill { Name = "海钓" } };
        public readonly Dictionary<string, object> Claims = new Dictionary<string, object>();
    }
    sealed class Ticket { public long Id; public double Remaining; }
    sealed class Skill { public string Name; public double Points; }
    sealed class Announcement { public long Id; public string Text; public long ExpiresAt; }
    static readonly List<Announcement> announcements = new List<Announcement>();
    static long lastTicket;

    internal static void Map(WebApplication app, StandIn state) {
        app.MapPost("/launcher/api/membership/purchase", (Func<HttpContext, Task<IResult>>)(context => Purchase(state, context, "^premium_(3|7|30|90|180|360)d$", (account, player, plan, id, days) => {
            long charge = days * 100;
            if (account.Gold < charge) return null;
            account.Gold -= charge;
            account.PremiumUntil = (account.PremiumUntil > DateTime.UtcNow ? account.PremiumUntil : DateTime.UtcNow).AddDays(days);
            return new { requestID = id, planID = plan, chargedGold = charge };
        })));
        app.MapPost("/launcher/api/gold/purchase", (Func<HttpContext, Task<IResult>>)(context => Purchase(state, context, "^gold_([1-9][0-9]{0,12})$", (account, player, plan, id, amount) => {
            if (player.Silver < amount * 1000000) return null;
            player.Silver -= amount * 1000000; account.Gold += amount * 100;
            return new { requestID = id, planID = plan, chargedSilver = amount * 1000000, creditedGold = amount * 100 };
        })));
        app.MapGet("/launcher/api/registration", (HttpContext context) => {
            var account = state.Auth(context);
            return account == null ? StandIn.Unauthorized() : Results.Json(new { uid = account.Uid, createdAt = Unix(account.Created), serverNow = Unix(DateTime.UtcNow) });
        });
        app.MapGet("/launcher/api/pond-status", (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            lock (state.Gate) return Results.Json(new { scene = "level_ban", return_to_lake = Of(account).ReturnToLake });
        });
        app.MapGet("/launcher/api/walk-speed", (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            long remaining;
            lock (state.Gate) remaining = (long)Math.Clamp((Of(account).BoostUntil - DateTime.UtcNow).TotalMilliseconds, 0, 1800000);
            return Results.Json(new { multiplier = remaining > 0 ? 10 : 1, remaining_ms = remaining });
        });
        // The first announcement after the cursor that is neither expired nor acknowledged; without
        // one the cursor moves to the newest announcement (never back).
        app.MapGet("/launcher/api/announcements", (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            if (!long.TryParse(context.Request.Query["after"], out long after)) return StandIn.Error(400, "公告游标无效");
            long now = Unix(DateTime.UtcNow);
            lock (state.Gate) {
                var next = announcements.FirstOrDefault(a => a.Id > after && a.ExpiresAt > now && !Of(account).Acknowledged.Contains(a.Id));
                if (next != null) return Results.Json(new { cursor = next.Id, server_time = now, @event = new { id = next.Id, text = next.Text, expires_at = next.ExpiresAt } });
                return Results.Json(new { cursor = Math.Max(Math.Max(after, 0), announcements.Count == 0 ? 0 : announcements[^1].Id), server_time = now, @event = (object)null });
            }
        });
        app.MapPost("/launcher/api/announcements", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            long id = Number(await StandIn.Body(context), "id");
            lock (state.Gate) {
                if (!announcements.Any(a => a.Id == id)) return StandIn.Error(404, "公告不存在");
                Of(account).Acknowledged.Add(id);
            }
            return Results.Json(new { ok = true });
        });
        app.MapGet("/launcher/api/loot", (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            lock (state.Gate) {
                var player = Of(account);
                return Results.Json(new {
                    tickets = player.Tickets.Select(t => new { id = t.Id, remaining = t.Remaining }).ToArray(),
                    skills = player.Skills.Select(s => new { skill_id = s.Key, name = s.Value.Name, points = s.Value.Points }).ToArray() });
            }
        });
        // A ticket's remaining proficiency goes to the chosen skill up to 100%; the rest stays on
        // the ticket. A repeated request id gets the first answer again.
        app.MapPost("/launcher/api/loot/claim", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            string id = Accounts.Text(body, "request_id");
            if (!Regex.IsMatch(id, "^[a-zA-Z0-9._:-]{8,79}$")) return StandIn.Error(400, "领取请求无效");
            lock (state.Gate) {
                var player = Of(account);
                if (player.Claims.TryGetValue(id, out var done)) return Results.Json(done);
                var ticket = player.Tickets.FirstOrDefault(t => t.Id == Number(body, "loot_id"));
                if (ticket == null) return StandIn.Error(409, "奖励不存在或已领取");
                if (!player.Skills.TryGetValue(Number(body, "skill_id"), out var skill)) return StandIn.Error(400, "技能不存在");
                if (skill.Points >= 100) return StandIn.Error(409, "该技能熟练度已满");
                double gain = Math.Min(ticket.Remaining, 100 - skill.Points);
                skill.Points += gain; ticket.Remaining -= gain;
                if (ticket.Remaining <= 0) player.Tickets.Remove(ticket);
                var reply = new { gain, remaining = ticket.Remaining };
                player.Claims[id] = reply;
                return Results.Json(reply);
            }
        });

        // Operator calls: {"username", "gold", "silver"} sets balances; {"username"} grants a pond
        // return; {"username", "ms"} a walk-speed boost; {"username", "remaining"} a loot ticket;
        // {"text", "seconds"} posts an announcement to everyone.
        Operator(app, state, "balance", (body, account, player) => {
            if (body.TryGetProperty("gold", out _)) account.Gold = Number(body, "gold");
            if (body.TryGetProperty("silver", out _)) player.Silver = Number(body, "silver");
            return new { gold = account.Gold, silver = player.Silver };
        });
        Operator(app, state, "pond-return", (body, account, player) => { player.ReturnToLake = true; return new { ok = true }; });
        Operator(app, state, "walk-speed", (body, account, player) => { player.BoostUntil = DateTime.UtcNow.AddMilliseconds(Number(body, "ms")); return new { ok = true }; });
        Operator(app, state, "loot", (body, account, player) => {
            var ticket = new Ticket { Id = ++lastTicket, Remaining = body.GetProperty("remaining").GetDouble() };
            player.Tickets.Add(ticket);
            return new { id = ticket.Id };
        });
        app.MapPost("/standin/announcement", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            long seconds = body.TryGetProperty("seconds", out _) ? Number(body, "seconds") : 60;
            lock (state.Gate) {
                var announcement = new Announcement { Id = announcements.Count + 1, Text = Accounts.Text(body, "text"), ExpiresAt = Unix(DateTime.UtcNow) + seconds };
                announcements.Add(announcement);
                return Results.Json(new { id = announcement.Id });
            }
        });
    }

    /// <summary>
    /// A purchase: the plan's number goes to charge, which returns the receipt or null when the
    /// balance is too low. A request id seen before gets its first receipt and no new charge.
    /// </summary>
    static async Task<IResult> Purchase(StandIn state, HttpContext context, string plans, Func<Account, Player, string, string, long, object> charge) {
        var account = state.Auth(context);
        if (account == null) return StandIn.Unauthorized();
        var body = await StandIn.Body(context);
        string plan = Accounts.Text(body, "planID"), id = Accounts.Text(body, "requestID");
        var match = Regex.Match(plan, plans);
        if (!match.Success || !Regex.IsMatch(id, "^[a-zA-Z0-9._:-]{8,79}$")) return StandIn.Error(400, "购买请求无效");
        lock (state.Gate) {
            var player = Of(account);
            string key = context.Request.Path + " " + id;
            if (!player.Receipts.TryGetValue(key, out var receipt)) {
                receipt = charge(account, player, plan, id, long.Parse(match.Groups[1].Value));
                if (receipt == null) return StandIn.Error(409, "余额不足");
                player.Receipts[key] = receipt;
            }
            return Results.Json(new { purchase = receipt });
        }
    }

    static void Operator(WebApplication app, StandIn state, string name, Func<JsonElement, Account, Player, object> action) {
        app.MapPost("/standin/" + name, async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            var account = state.Find(Accounts.Text(body, "username"));
            if (account == null) return StandIn.Error(404, "账号不存在");
            lock (state.Gate) return Results.Json(action(body, account, Of(account)));
        });
    }

    /// <summary>The player's state; callers hold state.Gate.</summary>
    static Player Of(Account account) {
        if (!account.Extra.TryGetValue("jobs", out var player)) account.Extra["jobs"] = player = new Player();
        return (Player)player;
    }
    static long Number(JsonElement body, string name) {
        return body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) ? number : 0;
    }
    static long Unix(DateTime time) { return new DateTimeOffset(time).ToUnixTimeSeconds(); }
}
