/*
 * Describes one recognised APK build. Its fields hold sizes, hashes, names and a download URL, and
 * its properties derive the installer use, subdirectory and manifest name from the two flags.
 * Is341 takes precedence when both flags are set.
 */
namespace Asphalt5Setup {
    /// <summary>Profilo APK riconosciuto.</summary>
    internal sealed class ApkProfile {
        public bool Is337;
        public bool Is341;
        public long DataBytes;
        public long DataUncompressed;
        public string Label = "";
        public string SoEntry = "";
        public string ExpectedSha = "";
        public string DataName = "GloftA5HD";
        public string DataUrl = "";
        public string DataSha = "";

        public bool UsesInstaller { get { return Is337 || Is341; } }

        public string ApkSubdir {
            get { return Is341 ? "apk341" : (Is337 ? "apk337" : "apk"); }
        }

        public string ManifestName {
            // Whenever Is341 is false the 337 manifest is returned, even if Is337 is also false.
            get { return Is341 ? "GloftA5HD341.manifest" : "GloftA5HD337.manifest"; }
        }
    }
}
