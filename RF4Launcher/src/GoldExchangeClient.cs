/*
 * Polls the game's presence directory while the game process runs, turning each gold.request file
 * (a request id plus an amount, or SELECT to ask the player) into one purchase call and reporting
 * the outcome in gold.result. OK and ERROR results are final, so their id is skipped afterwards;
 * PENDING lets a later pass retry with the same id. The completed field remembers the last
 * finished id in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal sealed class GoldExchangeClient
{
    private readonly GameLaunch game;
    private readonly string token;
    private string completed;
    /// <summary>
    /// 9223372036854 times 1000000 stays below long.MaxValue, so the silver check amount * 1000000L
    /// on the receipt cannot overflow.
    /// </summary>
    private const long MaximumAmount = 9223372036854;
    public GoldExchangeClient(GameLaunch launch, string session)
    {
        game = launch;
        token = session;
    }
    public static long ParseAmount(string value)
    {
        long amount;
        // NumberStyles.None accepts digits only, so "0", "-5" and " 5" all throw, as does anything
        // above MaximumAmount.
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > MaximumAmount) throw new InvalidDataException("金币数量超出范围");
        return amount;
    }
    private static string Message(WebException e)
    {
        var response = e.Response;
        if (response == null) return "网络连接失败";
        using (response)
        using (var stream = new StreamReader(response.GetResponseStream()))
        {
            var body = Program.Object(stream.ReadToEnd());
            var message = Program.Str(body, "error");
            return string.IsNullOrEmpty(message) ? "购买失败" : message;
        }
    }
    private string ResultPath { get { return Path.Combine(game.PresenceDirectory, "gold.result"); } }
    private void Result(string id, string state, string message)
    {
        // Line breaks in the message become spaces so the file always splits into exactly the id,
        // state and message lines that IsTerminalResult reads.
        Program.Save(ResultPath, id + "\n" + state + "\n" + message.Replace("\n", " ").Replace("\r", " ") + "\n");
    }
    private static bool IsTerminalResult(string path, string id)
    {
        try
        {
            if (!File.Exists(path)) return false;
            string[] lines = File.ReadAllText(path).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length >= 2 && lines[0] == id && (lines[1] == "OK" || lines[1] == "ERROR");
        }
        catch (FileNotFoundException) { return false; }
    }
    public async Task Run()
    {
        while (!game.Process.HasExited)
        {
            string id = null;
            try
            {
                string path = Path.Combine(game.PresenceDirectory, "gold.request");
                if (File.Exists(path))
                {
                    string[] parts = File.ReadAllText(path).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // A malformed file reaches the outer catch while id is still null, so only
                    // gold-error.txt is written.
                    if (parts.Length != 2 || !Regex.IsMatch(parts[0], "^[a-zA-Z0-9._:-]{8,79}$")) throw new InvalidDataException("金币兑换请求无效");
                    id = parts[0];
                    if (id == completed || IsTerminalResult(ResultPath, id))
                    {
                        completed = id; await Task.Delay(200); continue;
                    }
                    long amount;
                    if (parts[1] == "SELECT")
                    {
                        var selected = await GoldAmountDialog.ShowAsync(() => game.Process.HasExited);
                        if (!selected.HasValue)
                        {
                            Result(id, "ERROR", "已取消兑换"); completed = id; await Task.Delay(200); continue;
                        }
                        amount = ParseAmount(selected.Value.ToString(CultureInfo.InvariantCulture));
                        // The request file is rewritten with the chosen number, so a PENDING retry
                        // resends that amount instead of reopening the dialog.
                        Program.Save(path, id + "\n" + amount.ToString(CultureInfo.InvariantCulture) + "\n");
                    }
                    else
                    {
                        // A bad amount is final for this id: it gets ERROR rather than the PENDING
                        // the outer catch would write.
                        try { amount = ParseAmount(parts[1]); }
                        catch (InvalidDataException error) { Result(id, "ERROR", error.Message); completed = id; continue; }
                    }
                    if (id != completed)
                    {
                        try
                        {
                            var body = Program.Object(await Api.Request("/launcher/api/gold/purchase", "POST", Program.Json.Serialize(new { planID = "gold_" + amount.ToString(CultureInfo.InvariantCulture), requestID = id }), token, null, true));
                            var purchase = body["purchase"] as Dictionary<string, object>;
                            // For amount 5 the receipt must show planID gold_5, chargedSilver
                            // 5000000 and creditedGold 500; a mismatch throws to the outer catch
                            // and leaves the request PENDING.
                            if (purchase == null || Program.Str(purchase, "requestID") != id || Program.Str(purchase, "planID") != "gold_" + amount.ToString(CultureInfo.InvariantCulture) || Convert.ToInt64(purchase["chargedSilver"]) != amount * 1000000L || Convert.ToInt64(purchase["creditedGold"]) != amount * 100L) throw new InvalidDataException("购买回执不匹配");
                            Result(id, "OK", "兑换成功，获得 " + amount.ToString(CultureInfo.InvariantCulture) + " 金币"); completed = id;
                        }
                        catch (WebException error)
                        {
                            var response = error.Response as HttpWebResponse;
                            int code = (int)(response == null ? 0 : response.StatusCode);
                            // Client errors other than 408 and 429 are final; no response (code
                            // 0), 408, 429 and server errors become PENDING and are retried after
                            // 2 s.
                            if (code >= 400 && code < 500 && code != 408 && code != 429) { Result(id, "ERROR", Message(error)); completed = id; }
                            else { if (response != null) response.Dispose(); Result(id, "PENDING", "正在确认购买，请稍候"); await Task.Delay(2000); }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                if (id != null) Result(id, "PENDING", "正在确认购买，请稍候");
                Program.Save(Path.Combine(game.PresenceDirectory, "gold-error.txt"), error.Message);
                await Task.Delay(1000);
            }
            await Task.Delay(200);
            id = null;
        }
    }
}
