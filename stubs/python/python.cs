// Stand-in for python.exe in the delta runtime package that DeltaRepair downloads: runs Debian's
// python3 with the same arguments and returns its exit code. The child writes straight to this
// process's standard output and error, which DeltaRepair reads.
using System.Diagnostics;
using System.Linq;

static class Python {
    static int Main(string[] args) {
        // Mono splits the argument string like a shell: inside double quotes only \ and " need a
        // backslash.
        var start = new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))) { UseShellExecute = false };
        using (var p = Process.Start(start)) { p.WaitForExit(); return p.ExitCode; }
    }
}
