/*
 * Polls the presence directory while the game runs and turns each membership.request file (a
 * request id and a day count) into one purchase call, writing the id, an OK, ERROR or PENDING
 * state and a message to membership.result. Only the last completed id is remembered, in memory,
 * so a PENDING request is posted again on the next pass with the same requestID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class MembershipClient
{
    private readonly GameLaunch game;
    private readonly string token;
    private string completed;
    public MembershipClient(GameLaunch launch, string session) { game = launch; token = session; }
    public static int ParseDays(string value)
    {
        int days;
        // Only the listed plan lengths are accepted; any other value throws, and Run's outer catch
        // then reports the request as PENDING.
        if (!int.TryParse(value, out days) || Array.IndexOf(new[] { 3, 7, 30, 90, 180, 360 }, days) < 0) throw new InvalidDataException("会员套餐无效");
        return days;
    }
    private static string Message(WebException e)
    {
        var response = e.Response;
        if (response == null) return "网络连接失败";
        using (response)
        using (var stream = new StreamReader(response.GetResponseStream())) { var body = Program.Object(stream.ReadToEnd()); var text = Program.Str(body, "error"); return string.IsNullOrEmpty(text) ? "购买失败" : text; }
    }
    private void Result(string id, string state, string message)
    {
        // Line breaks in the message become spaces so the file stays exactly three lines.
        Program.Save(Path.Combine(game.PresenceDirectory, "membership.result"), id + "\n" + state + "\n" + message.Replace("\n", " ").Replace("\r", " ") + "\n");
    }
    public async Task Run()
    {
        while (!game.Process.HasExited)
        {
            string id = null;
            try
            {
                string path = Path.Combine(game.PresenceDirectory, "membership.request");
                if (File.Exists(path))
                {
                    string[] parts = File.ReadAllText(path).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 || !Regex.IsMatch(parts[0], "^[a-zA-Z0-9._:-]{8,79}$")) throw new InvalidDataException("会员请求无效");
                    id = parts[0];
                    int days = ParseDays(parts[1]);
                    if (id != completed)
                    {
                        try
                        {
                            var body = Program.Object(await Api.Request("/launcher/api/membership/purchase", "POST", Program.Json.Serialize(new { planID = "premium_" + days + "d", requestID = id }), token, null, true));
                            var purchase = body["purchase"] as Dictionary<string, object>;
                            // For 30 days the receipt must show planID premium_30d and chargedGold
                            // 3000; a mismatch reaches the outer catch and leaves the request
                            // PENDING.
                            if (purchase == null || Program.Str(purchase, "requestID") != id || Program.Str(purchase, "planID") != "premium_" + days + "d" || Convert.ToInt64(purchase["chargedGold"]) != (long)days * 100) throw new InvalidDataException("购买回执不匹配");
                            Result(id, "OK", "购买成功，增加 " + days + " 天"); completed = id;
                        }
                        catch (WebException error)
                        {
                            var response = error.Response as HttpWebResponse;
                            int code = (int)(response == null ? 0 : response.StatusCode);
                            // Client errors other than 408 and 429 are final; no response, 408,
                            // 429 and server errors are written as PENDING and retried after a 2 s
                            // pause.
                            if (code >= 400 && code < 500 && code != 408 && code != 429) { Result(id, "ERROR", Message(error)); completed = id; }
                            else { if (response != null) response.Dispose(); Result(id, "PENDING", "正在确认购买，请稍候"); await Task.Delay(2000); }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                if (id != null) Result(id, "PENDING", "正在确认购买，请稍候");
                Program.Save(Path.Combine(game.PresenceDirectory, "membership-error.txt"), error.Message); await Task.Delay(1000);
            }
            await Task.Delay(200); id = null;
        }
    }
}
