// Stands in for the launcher's server (see Program.cs): register, log in and account security.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Register, log in and the four account-security actions of the stand-in.</summary>
static class Accounts {
    internal static void Map(WebApplication app, StandIn state) {
        app.MapPost("/launcher/api/register", async (HttpContext context) => {
            var body = await StandIn.Body(context);
            string username = Text(body, "username"), password = Text(body, "password");
            if (!Regex.IsMatch(username, "^[a-zA-Z0-9_]{3,24}$")) return StandIn.Error(400, "账号需为3–24位字母、数字或下划线");
            if (!PasswordValid(password)) return StandIn.Error(400, "密码需8–72字节");
            var account = new Account { Username = username, Uid = state.NextUid(), Salt = RandomNumberGenerator.GetBytes(16) };
            SetPassword(account, password);
            lock (state.Gate) {
                if (state.Users.ContainsKey(username)) return StandIn.Error(409, "账号已存在");
                state.Users[username] = account;
            }
            return Session(state, account);
        });
        app.MapPost("/launcher/api/login", async (HttpContext context) => {
            var body = await StandIn.Body(context);
            var account = state.Find(Text(body, "username"));
            if (account == null || !Same(account.Salt, account.PasswordHash, Text(body, "password"))) return StandIn.Error(403, "账号或密码错误");
            return Session(state, account);
        });
        app.MapPost("/launcher/api/security/{action}", async (HttpContext context, string action) => {
            var body = await StandIn.Body(context);
            var account = state.Find(Text(body, "username"));
            if (account == null) return StandIn.Error(404, "账号不存在");
            lock (state.Gate) {
                switch (action) {
                    case "question":
                        return account.Question == null ? StandIn.Error(404, "该账号未设置密保") : Results.Json(new { question = account.Question });
                    case "setup":
                        if (!Same(account.Salt, account.PasswordHash, Text(body, "current_password"))) return StandIn.Error(403, "当前密码错误");
                        if (Text(body, "question").Trim().Length == 0) return StandIn.Error(400, "请填写密保问题");
                        account.Question = Text(body, "question").Trim(); account.AnswerHash = Hash(account.Salt, Text(body, "answer"));
                        return Results.Json(new { ok = true });
                    case "change":
                    case "recover":
                        bool proven = action == "change" ? Same(account.Salt, account.PasswordHash, Text(body, "current_password"))
                            : account.AnswerHash != null && Same(account.Salt, account.AnswerHash, Text(body, "answer"));
                        if (!proven) return StandIn.Error(403, action == "change" ? "当前密码错误" : "密保答案错误");
                        if (!PasswordValid(Text(body, "new_password"))) return StandIn.Error(400, "密码需8–72字节");
                        SetPassword(account, Text(body, "new_password"));
                        // Old logins end with the old password.
                        foreach (var token in state.Tokens.Where(t => t.Value == account).Select(t => t.Key).ToList()) state.Tokens.Remove(token);
                        return Results.Json(new { ok = true });
                }
            }
            return StandIn.Error(404, "未知操作");
        });
    }
    static IResult Session(StandIn state, Account account) {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        lock (state.Gate) state.Tokens[token] = account;
        // The game's logon document names the game server the launcher's route relays to.
        string logon = "<logon success=\"true\"><host>203.0.113.5</host><port>9341</port><user>" + account.Username + "</user><uid>" + account.Uid + "</uid></logon>";
        return Results.Json(new { token, username = account.Username, uid = account.Uid, logon });
    }
    static bool PasswordValid(string password) { int length = Encoding.UTF8.GetByteCount(password); return length >= 8 && length <= 72; }
    static void SetPassword(Account account, string password) { account.PasswordHash = Hash(account.Salt, password); }
    static byte[] Hash(byte[] salt, string secret) { return Rfc2898DeriveBytes.Pbkdf2(secret, salt, 10000, HashAlgorithmName.SHA256, 32); }
    static bool Same(byte[] salt, byte[] hash, string secret) { return CryptographicOperations.FixedTimeEquals(hash, Hash(salt, secret)); }
    internal static string Text(JsonElement body, string name) {
        return body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";
    }
}
