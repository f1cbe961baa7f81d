using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>Test helper: accounts and operator calls on the server stand-in that test.sh starts.</summary>
static class StandInClient {
    static int counter;
    /// <summary>Registers a fresh account and returns its login reply (token, username, uid, logon).</summary>
    internal static Dictionary<string, object> Register(string prefix = "u") {
        string name = prefix + DateTime.UtcNow.Ticks % 100000000 + Interlocked.Increment(ref counter);
        return Program.Object(Api.Request("/launcher/api/register", "POST", Program.Json.Serialize(new { username = name, password = "password-" + name }), null, null, false).GetAwaiter().GetResult());
    }
    /// <summary>An operator call of the stand-in's own (/standin/...).</summary>
    internal static string Operator(string path, object body) {
        return Api.Request("/standin/" + path, "POST", Program.Json.Serialize(body), null, null, false).GetAwaiter().GetResult();
    }
}
