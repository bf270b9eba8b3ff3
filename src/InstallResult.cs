/*
 * Plain data carrier for an installation's outcome: build flags, target directory, game
 * executable, file locations, data name and log path.
 */
namespace Asphalt5Setup {
    /// <summary>Risultato dell'installazione.</summary>
    internal sealed class InstallResult {
        public bool Is337;
        public bool Is341;
        public string InstallDir = "";
        public string GameExe = "";
        public string GameFiles = "";
        public string DataName = "GloftA5HD";
        public string LogPath = "";
    }
}
