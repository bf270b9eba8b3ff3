/*
 * Central naming and location helpers. Install and data folders derive from the user's local
 * application data folder. The builder is looked for as a zip next to the executable or as an
 * embedded resource. Three expected 64-hex-digit hash strings are kept here as constants.
 */
using System;
using System.IO;
using System.Reflection;

namespace Asphalt5Setup {
    /// <summary>Percorsi canonici e convenzioni di denominazione, coerenti tra tutto il progetto.</summary>
    internal static class Paths {
        public const string GameExe = "Asphalt5.exe";
        public const string SetupExe = "Asphalt5Setup.exe";
        public const string ExpectedSha324 = "9889bd964a1a8284901ce6a6c9d08cc4f501a1fba12a04048c782aa8051c6d07";
        public const string ExpectedSha337 = "c4c4a804ccbc827f709c09b998a19b56984f02718f438da2138858fbbfdc5d5d";
        public const string ExpectedSha341 = "2966c986c73e71e7d2fa791a2f3a371749c7db183d7c40ff6641a57f01b78206";

        public static string BaseDir {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string DefaultInstallDir {
            get {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Two-argument Path.Combine calls are nested to build the three-level path.
                return Path.Combine(Path.Combine(local, "Programs"), "Asphalt5");
            }
        }

        public static string DataRoot {
            get {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "Asphalt5");
            }
        }

        public static string EngineRoot { get { return Path.Combine(DataRoot, "engine"); } }

        public static string BuilderZip {
            get { return Path.Combine(Path.Combine(BaseDir, "builder"), "builder.zip"); }
        }

        /// <summary>
        /// True if either resource name, "builder.dat" or "builder.zip", exists in the running
        /// assembly.
        /// </summary>
        public static bool HasEmbeddedBuilder {
            get {
                Assembly a = Assembly.GetExecutingAssembly();
                return a.GetManifestResourceStream("builder.dat") != null
                    || a.GetManifestResourceStream("builder.zip") != null;
            }
        }

        public static bool SamePath(string a, string b) {
            // Both paths are normalised to absolute form first, with relative ones resolved
            // against the current directory. They are then compared ignoring case, so
            // "C:\Games\..\X" equals "c:\x".
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>APK affiancato al setup, se presente.</summary>
        public static string FindApkNearby() {
            // Any failure while listing, such as an unreadable directory, is swallowed and yields
            // "".
            try {
                string[] apks = Directory.GetFiles(BaseDir, "*.apk");
                // A file is returned only when exactly one APK is present; zero or several give
                // "".
                if (apks.Length == 1) return apks[0];
            } catch {
            }
            return "";
        }
    }
}
