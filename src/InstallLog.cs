using System;
using System.IO;

namespace Asphalt5Setup {
    /// <summary>File di log dell'installazione, riscritto da capo a ogni esecuzione.</summary>
    internal sealed class InstallLog {
        public readonly string Path;
        readonly object gate = new object();
        bool started;

        /// <summary>
        /// The --log path wins; otherwise install.log goes in the install folder. With neither there
        /// is no file, and lines are dropped.
        /// </summary>
        public InstallLog(string logOption, string dir) {
            if (!string.IsNullOrWhiteSpace(logOption)) Path = logOption;
            else Path = string.IsNullOrWhiteSpace(dir) ? "" : System.IO.Path.Combine(dir, "install.log");
        }

        /// <summary>
        /// Installer calls this from the threads that read the translator's and the compiler's
        /// output too, so one line is written at a time.
        /// </summary>
        public void Write(string line) {
            if (Path == "") return;
            lock (gate) {
                if (!started) {
                    // The first line creates the folder and empties an older log.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
                    File.WriteAllText(Path, "");
                    started = true;
                }
                File.AppendAllText(Path, line + Environment.NewLine);
            }
        }
    }
}
