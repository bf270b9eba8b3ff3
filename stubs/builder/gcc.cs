// Stand-in for the builder payload's compiler (toolchain/bin/gcc.exe). It hands the call on to
// Debian's gcc, leaving out -mwindows and the Windows-only libraries, passes gcc's output through
// and returns its exit code.
using System;
using System.Diagnostics;
using System.Text;

namespace Asphalt5Setup {
    /// <summary>Compilatore sostitutivo: inoltra la chiamata a gcc.</summary>
    internal static class Gcc {
        static readonly string[] WindowsLibs = { "opengl32", "gdi32", "user32", "winmm", "ws2_32",
            "mfreadwrite", "mfplat", "mfuuid", "ole32", "uuid", "wininet", "bcrypt", "comctl32", "comdlg32" };

        static int Main(string[] args) {
            var line = new StringBuilder();
            foreach (string a in args) {
                if (a == "-mwindows" || (a.StartsWith("-l") && Array.IndexOf(WindowsLibs, a.Substring(2)) >= 0)) continue;
                line.Append('"').Append(a.Replace("\"", "\\\"")).Append("\" ");
            }
            // Output is not redirected, so gcc writes straight to this program's own streams.
            using (Process p = Process.Start(new ProcessStartInfo("gcc", line.ToString()) { UseShellExecute = false })) {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
