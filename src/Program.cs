/*
 * Entry point: fills an empty APK or folder with defaults, then either runs the window and always
 * returns 0, or installs silently. A silent install prints "percent% text" progress and returns 0
 * on success, or 1 after writing the error to stderr and the log.
 */
using System;
using System.Windows.Forms;

namespace Asphalt5Setup {
    /// <summary>Punto di ingresso: finestra, oppure installazione silenziosa con --silent.</summary>
    internal static class Program {
        [STAThread]
        public static int Main(string[] args) {
            Options o = Options.Parse(args);
            if (o.Apk == "") o.Apk = Paths.FindApkNearby();
            if (o.Dir == "") o.Dir = Paths.DefaultInstallDir;
            if (!o.Silent) {
                Application.EnableVisualStyles();
                Application.Run(new MainForm(o));
                return 0;
            }

            var log = new InstallLog(o.Log, o.Dir);
            try {
                InstallResult result = Installer.Run(o.Apk, o.Dir, o.Shortcut, o.Force, o.KeepBuild,
                    (text, percent) => Console.WriteLine(percent + "% " + text), log.Write);
                result.LogPath = log.Path;
                return 0;
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                log.Write(ex.Message);
                return 1;
            }
        }
    }
}
