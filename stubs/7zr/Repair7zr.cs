// Stand-in for repair.7zr, the 7-Zip extractor that ClientRepair writes into the stage and runs on
// the full installer archive. It takes the same command line
// (x -y -aoa -spd -scsUTF-8 -bso0 -bsp0 -o<dir> <archive> @<list>) and extracts with Debian's 7zr
// (package p7zip), which reads "\" in a list as part of a name, so the list goes on with "/".
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Repair7zr {
    static int Main(string[] args) {
        var list = args.Last().Substring(1);
        File.WriteAllText(list + ".p7zip", File.ReadAllText(list).Replace('\\', '/'));
        args[args.Length - 1] = "@" + list + ".p7zip";
        // Mono splits the argument string like a shell: inside double quotes only \ and " need a
        // backslash.
        var start = new ProcessStartInfo("7zr", string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))) { UseShellExecute = false };
        using (var p = Process.Start(start)) { p.WaitForExit(); return p.ExitCode; }
    }
}
