// Stands in for the launcher's server (see Program.cs): the update record, assets and releases.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>The update record, hashed assets and launcher releases, with HTTP ranges.</summary>
static class Downloads {
    internal static void Map(WebApplication app, StandIn state) {
        string release = state.Options.GetValueOrDefault("release"), build = state.Options.GetValueOrDefault("build", "114");
        string assets = state.Options.GetValueOrDefault("assets", "assets");
        app.MapGet("/launcher/latest.json", () => {
            if (release == null || !File.Exists(release)) return StandIn.Error(404, "没有发布版本");
            using var file = File.OpenRead(release);
            return Results.Json(new { build = int.Parse(build), size = file.Length, sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() });
        });
        app.MapGet("/launcher/assets/{name}", (string name) => {
            string path = Path.Combine(assets, name);
            return Regex.IsMatch(name, "^[a-f0-9]{64}\\.gz$") && File.Exists(path)
                ? Results.File(Path.GetFullPath(path), "application/octet-stream", enableRangeProcessing: true) : StandIn.Error(404, "资源不存在");
        });
        app.MapGet("/launcher/releases/{number}/RF4Launcher.exe", (string number) =>
            number == build && release != null && File.Exists(release)
                ? Results.File(Path.GetFullPath(release), "application/octet-stream", enableRangeProcessing: true) : StandIn.Error(404, "版本不存在"));
    }
}
