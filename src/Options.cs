/*
 * Turns command-line arguments into an Options instance in one left-to-right pass. Unrecognised
 * arguments are skipped, and a later switch overrides an earlier one, so "--shortcut
 * --no-shortcut" leaves Shortcut false.
 */
namespace Asphalt5Setup {
    /// <summary>Parametri da riga di comando, tutti opzionali.</summary>
    internal sealed class Options {
        public bool Silent;
        public bool Shortcut;
        public bool Force;
        public bool KeepBuild;
        public string Apk = "";
        public string Dir = "";
        public string Log = "";

        public static Options Parse(string[] args) {
            var o = new Options();
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    case "--silent": o.Silent = true; break;
                    case "--shortcut": o.Shortcut = true; break;
                    case "--no-shortcut": o.Shortcut = false; break;
                    case "--force": o.Force = true; break;
                    case "--keep-build": o.KeepBuild = true; break;
                    // A value switch consumes the next argument. If it is the last argument,
                    // nothing is read and the field keeps its empty default.
                    case "--apk": if (i + 1 < args.Length) o.Apk = args[++i]; break;
                    case "--dir": if (i + 1 < args.Length) o.Dir = args[++i]; break;
                    case "--log": if (i + 1 < args.Length) o.Log = args[++i]; break;
                }
            }
            return o;
        }
    }
}
