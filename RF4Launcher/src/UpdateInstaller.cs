/*
 * Replaces the running launcher with a verified newer executable through a detached PowerShell
 * script. ApplyCachedBeforeUi reads a saved update record, rechecks it and calls Schedule, which
 * builds the script with Script and starts it. The script waits for this process to exit, verifies
 * the file, swaps it in and restarts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class UpdateInstaller
{
    /// <summary>
    /// Makes a single-quoted PowerShell literal with embedded quotes doubled, so a'b becomes
    /// 'a''b'.
    /// </summary>
    private static string PS(string value) { return "'" + value.Replace("'", "''") + "'"; }
    /// <summary>
    /// The script checks the source's size and SHA-256, copies it to a unique temporary name beside
    /// target and rechecks the copy. File.Replace then keeps the old file as .previous, with up to
    /// 20 tries 250 ms apart while the old executable may still be locked. On error it writes the
    /// exception to update-install-error.txt and starts the source if it was verified, otherwise
    /// exits 1.
    /// </summary>
    internal static string Script(string source, string target, string hash, long size, int waitPid, string arguments = "", string diagnosticDirectory = null)
    {
        var dir = diagnosticDirectory ?? Program.Data;
        string failure = Path.Combine(dir, "update-install-error.txt");
        return "function Get-UpdateHash([string]$p){$s=[IO.File]::OpenRead($p);$h=[Security.Cryptography.SHA256]::Create();try{return [BitConverter]::ToString($h.ComputeHash($s)).Replace('-','').ToLowerInvariant()}finally{$s.Dispose();$h.Dispose()}}; $ErrorActionPreference='Stop'; $source=" + PS(source) + "; $target=" + PS(target) + "; $hash=" + PS(hash) + "; $verified=$false; $temporary=$null; " +
            (waitPid > 0 ? "Wait-Process -Id " + waitPid + " -ErrorAction SilentlyContinue; " : "") +
            "try { if((Get-Item -LiteralPath $source).Length -ne " + size + " -or (Get-UpdateHash $source) -ne $hash){throw 'Update source verification failed'}; $verified=$true; if($source -ne $target){$temporary=$target+'.updating-'+[Guid]::NewGuid().ToString('N'); [IO.File]::Copy($source,$temporary,$false); if((Get-UpdateHash $temporary) -ne $hash){throw 'Copied update verification failed'}; $backup=$target+'.previous'; for($attempt=0;;$attempt++){try{if([IO.File]::Exists($target)){[IO.File]::Replace($temporary,$target,$backup,$true)}else{[IO.File]::Move($temporary,$target)}; break}catch{if($attempt -ge 19){throw}; Start-Sleep -Milliseconds 250}}}; Start-Process -FilePath $target" + (arguments == "" ? "" : " -ArgumentList " + PS(arguments)) + "; [IO.File]::WriteAllText(" + PS(Path.Combine(dir, "last-update-entry.txt")) + ",$target)}catch{[IO.File]::WriteAllText(" + PS(failure) + ",$_.Exception.ToString()); if($verified){Start-Process -FilePath $source" + (arguments == "" ? "" : " -ArgumentList " + PS(arguments)) + "}else{exit 1}}";
    }
    public static void Schedule(string source, long size, string hash)
    {
        // --launch-saved is passed on to the restarted launcher only if this run had it.
        string args = Environment.GetCommandLineArgs().Contains("--launch-saved") ? "--launch-saved" : "";
        string script = Script(source, Application.ExecutablePath, hash, size, Process.GetCurrentProcess().Id, args, null);
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true });
    }
    public static bool ApplyCachedBeforeUi()
    {
        string record = Path.Combine(Program.Data, "verified-update.json");
        if (!File.Exists(record)) return false;
        // Any failure below is written to cached-update-error.txt and false is returned, so
        // startup carries on without updating.
        try
        {
            var update = Updater.Verify(File.ReadAllText(record));
            int build = Convert.ToInt32(update["build"]);
            // Builds at or below this launcher's own are ignored, so an old record never triggers a
            // downgrade.
            if (build <= Updater.Build) return false;
            // The executable is expected under versions/<build> in Program.Data and is checked
            // against the record's size and hash before scheduling.
            string source = Path.Combine(Program.Data, "versions", build.ToString(), "RF4Launcher.exe");
            long size = Convert.ToInt64(update["size"]); string hash = Program.Str(update, "sha256");
            Updater.VerifyDownload(source, size, hash);
            Schedule(source, size, hash); return true;
        }
        catch (Exception e) { Program.Save(Path.Combine(Program.Data, "cached-update-error.txt"), e.Message); return false; }
    }
}
