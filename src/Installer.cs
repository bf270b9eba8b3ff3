/*
 * Builds a native Windows executable of the game from a user-supplied Android APK and installs it
 * into a chosen folder. Run checks the inputs, identifies the build by hashing the libasphalt5.so
 * entries, and extracts the APK under Paths.EngineRoot. It then unpacks a builder (external zip or
 * embedded resource) into dir\build, translates the library to C, patches the generated sources in
 * place, compiles them with the bundled gcc, and appends trailer-framed payloads to the exe. The
 * detected ApkProfile drives every later step: function names, compiler defines, data folder name
 * and whether a UI payload is embedded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Asphalt5Setup
{
    internal static class Installer
    {
        /// <summary>
        /// Runs the whole install synchronously on the caller's thread and reports progress
        /// percentages that move forward from 1 to 100. Any failed step throws, and partial output
        /// is left in place, so the caller is expected to catch and show the message.
        /// </summary>
        public static InstallResult Run(string apk, string dir, bool shortcut, bool force, bool keepBuild,
                                        Action<string, int> progress, Action<string> log)
        {
            // All validation happens before anything is created on disk, so a bad APK path or
            // empty folder leaves the system untouched.
            if (string.IsNullOrWhiteSpace(apk) || !File.Exists(apk))
                throw new FileNotFoundException("Select the original Asphalt 5 APK first.", apk);
            if (string.IsNullOrWhiteSpace(dir))
                throw new ArgumentException("Choose an install folder.");
            // Either builder source passes this check; ExtractBuilder later prefers the external
            // file when both exist.
            if (!File.Exists(Paths.BuilderZip) && !Paths.HasEmbeddedBuilder)
                throw new FileNotFoundException(
                    "The installer is missing its builder payload.\n\n" +
                    "Download the full " + Paths.SetupExe + " from the release page.");

            // Normalised to an absolute path so the log, the returned InstallDir and the shortcut
            // working directory never depend on the current directory.
            dir = Path.GetFullPath(dir);
            log("Install dir: " + dir);
            progress("Creating install folder...", 1);
            Directory.CreateDirectory(dir);

            // ---- 1. Detect the APK ----
            progress("Checking the APK...", 3);
            // Throws for an unrecognised library unless force is set; see DetectProfile for the
            // fallback rules.
            var prof = DetectProfile(apk, force, log);
            log("Detected " + prof.Label + " (libasphalt5.so " + prof.ExpectedSha.Substring(0, 12) + "...)");

            var gameFiles = Path.Combine(dir, "gamefiles");
            var eng = Paths.EngineRoot;
            var engApk = Path.Combine(eng, prof.ApkSubdir);

            // ---- 2. Extract the whole APK ----
            try { if (Directory.Exists(eng)) Directory.Delete(eng, true); } catch { }
            // The previous line wipes the engine root and ignores any failure, so leftovers from
            // an earlier run can remain if that delete fails.
            Directory.CreateDirectory(engApk);
            using (var z = ZipFile.OpenRead(apk))
            {
                progress("Extracting the APK...", 5);
                // total is clamped to 1 so an empty archive cannot divide by zero. With 200
                // entries, entry 100 reports 5 + 15*100/200 = 5 + 7 = 12 percent, so extraction
                // spans 5 to 20.
                long i = 0, total = Math.Max(1, z.Entries.Count);
                string root = Path.GetFullPath(engApk) + Path.DirectorySeparatorChar;
                foreach (var e in z.Entries)
                {
                    i++;
                    progress("Extracting " + e.FullName, 5 + (int)(15 * i / total));
                    // Directory entries have an empty Name and are skipped; their folders are
                    // created on demand from file paths instead.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string o = Path.GetFullPath(Path.Combine(engApk, e.FullName));
                    // root ends with a separator, so a sibling folder whose name merely starts
                    // with the same text does not pass. The comparison ignores case to match
                    // Windows paths.
                    if (!o.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe path in APK: " + e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(o));
                    e.ExtractToFile(o, true);
                }
            }

            // Zip entry names always use '/', so the entry is mapped to the local separator to
            // find the extracted file.
            string soDisk = Path.Combine(engApk, prof.SoEntry.Replace('/', Path.DirectorySeparatorChar));

            // ---- 3. Unpack the builder ----
            string build = Path.Combine(dir, "build");
            // The build folder is recreated from scratch because BuildArgs compiles every *.c it
            // finds there, and stale sources would end up in the executable.
            if (Directory.Exists(build)) Directory.Delete(build, true);
            Directory.CreateDirectory(build);
            progress("Unpacking the builder...", 22);
            ExtractBuilder(build, log);

            string translator = Path.Combine(build, "armrecomp.exe");
            string tcbin = Path.Combine(build, "toolchain", "bin");
            string src = Path.Combine(build, "src");
            string gen = Path.Combine(build, "generated");
            // Only the minimal layout is checked here; a missing sub-folder such as core or gl
            // surfaces later as an exception from Directory.GetFiles in BuildArgs.
            if (!File.Exists(translator) || !Directory.Exists(tcbin) || !Directory.Exists(src))
                throw new InvalidDataException("builder.zip is incomplete (translator/toolchain/src).");

            // ---- 4. Translate ----
            progress("Translating ARM code to C...", 30);
            log("Translator: " + translator);
            // The band 30..38 keeps the elapsed-time progress at 37 or below, because Run caps the
            // value at pct1 - 1.
            int rc = Run(translator, "--so \"" + soDisk + "\" --out \"" + gen + "\"", build, null, log,
                         true, 30, 38, progress, "Translating");
            // Success needs both a zero exit code and at least one functions_*.c file, since a
            // translator can exit cleanly yet write nothing.
            string[] gens = Directory.Exists(gen) ? Directory.GetFiles(gen, "functions_*.c") : new string[0];
            if (rc != 0 || gens.Length == 0)
                throw new InvalidOperationException("Translation failed (exit code " + rc + ").");

            progress("Applying runtime patches...", 39);
            int targets = 0, rewritten = 0;
            foreach (string g in gens)
            {
                // Each generated file contributes the targets it contains; rewritten counts only
                // those patched now, not those found already patched.
                targets += PatchGenerated(g, prof, out int ch);
                rewritten += ch;
            }
            // Eight targets are 4 CMatrix functions, the camera update, nitro, rotation and exit.
            // A function found in two files would also push the sum past 8 and fail.
            if (targets != 8)
                throw new InvalidOperationException(
                    "Runtime patch targets missing (" + targets + "/8).");
            log("Applied CMatrix/quaternion/camera/nitro/rotation/exit patches (" + targets + "/8, " + rewritten + " rewritten)");

            // ---- 5. Compile (long step) ----
            progress("Compiling the game (this can take 10-20 minutes)...", 40);
            string gcc = Path.Combine(tcbin, "gcc.exe");
            string outExe = Path.Combine(build, Paths.GameExe);
            string args = BuildArgs(src, gen, outExe, prof);
            log("gcc " + args);
            // Passing tcbin puts the toolchain first on the child's PATH so gcc's helper programs
            // resolve from the bundled toolchain.
            rc = Run(gcc, args, build, tcbin, log, true, 40, 92, progress, "Compiling");
            if (rc != 0 || !File.Exists(outExe))
                throw new InvalidOperationException("Compilation failed (exit code " + rc + ").\n\nSee install.log for details.");

            // ---- 6. Embed the fixed APK_Installer UI and the library ----
            progress("Embedding the installer UI and game library...", 94);
            // Payload order matters. Each block is followed by a 16-byte trailer (8-byte tag,
            // 8-byte length), so the .so trailer is always the file's last 16 bytes, and the UI
            // block, when present, sits directly before the .so data.
            if (prof.UsesInstaller) AppendEmbeddedUi(outExe, engApk, prof, log);
            AppendEmbeddedSo(outExe, soDisk, log);

            // ---- 7. Install ----
            progress("Installing the game...", 95);
            string gameExe = Path.Combine(dir, Paths.GameExe);
            // Overwrites any previous install of the executable.
            File.Copy(outExe, gameExe, true);
            log("Installed " + gameExe);

            progress("Cleaning up temporary files...", 96);
            // The extracted APK is no longer needed because both the library and the UI files were
            // copied into the exe above; a failed delete is ignored.
            TryDelete(Paths.EngineRoot);   // libasphalt5.so + the EXTRACTED APK_Installer are all embedded now
            log("Removed the extracted APK (library and installer UI are embedded)");

            progress("Preparing the game data folder...", 97);
            // The data folder is created in both cases; only the log message differs depending on
            // whether the profile downloads its data.
            string dataFld = Path.Combine(gameFiles, prof.DataName);
            Directory.CreateDirectory(dataFld);
            if (prof.UsesInstaller)
                log("The game will download its data on first launch.");
            else
                log("Place your GloftA5HD files in " + dataFld);

            // Desktop and Start menu shortcuts share the same target and working directory;
            // CreateShortcut swallows its own failures.
            if (shortcut)
            {
                progress("Creating shortcuts...", 99);
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                               "Asphalt 5.lnk"), gameExe, dir);
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                               "Asphalt 5.lnk"), gameExe, dir);
            }

            // A failed cleanup is logged rather than thrown, so the install still counts as
            // complete.
            if (!keepBuild)
            {
                try { Directory.Delete(build, true); } catch (Exception ex) { log("Could not remove build folder: " + ex.Message); }
            }
            progress("Done", 100);

            return new InstallResult
            {
                InstallDir = dir,
                GameExe = gameExe,
                GameFiles = gameFiles,
                DataName = prof.DataName,
                Is337 = prof.Is337,
                Is341 = prof.Is341,
            };
        }

        // ---------- builder unpack ----------

        static void ExtractBuilder(string build, Action<string> log)
        {
            // Prefers an external zip next to the setup; otherwise it reads the embedded resource,
            // trying builder.dat first and then builder.zip.
            string ext = Paths.BuilderZip;
            if (File.Exists(ext))
            {
                log("Using external builder: " + ext);
                ZipFile.ExtractToDirectory(ext, build);
                return;
            }
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            Stream res = asm.GetManifestResourceStream("builder.dat");
            string kind = "builder.dat";
            if (res == null) { res = asm.GetManifestResourceStream("builder.zip"); kind = "builder.zip"; }
            if (res == null) throw new FileNotFoundException("Embedded builder payload not found.");
            byte[] blob;
            // The whole resource is read into memory because the XOR pass below must finish before
            // ZipArchive can parse the bytes.
            using (res) using (MemoryStream ms = new MemoryStream()) { res.CopyTo(ms); blob = ms.ToArray(); }
            if (kind == "builder.dat")
            {
                // payload is XOR-encrypted in the .exe; decrypt so the source/toolchain is not plain in it
                byte[] key = Encoding.ASCII.GetBytes("A5BuilderPayloadKey-2026-10-29");
                // Each byte at index t is XORed with key[t % key.Length], so the key repeats
                // across the blob. Applying the same pass twice restores the input.
                for (int t = 0; t < blob.Length; t++) blob[t] ^= key[t % key.Length];
            }
            log("Extracting embedded builder");
            // Uses the same containment rule as the APK extraction: any entry resolving outside
            // build aborts the unpack with an exception.
            string root = Path.GetFullPath(build) + Path.DirectorySeparatorChar;
            using (ZipArchive zr = new ZipArchive(new MemoryStream(blob), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zr.Entries)
                {
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string o = Path.GetFullPath(Path.Combine(build, e.FullName));
                    if (!o.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe path in builder: " + e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(o));
                    e.ExtractToFile(o, true);
                }
        }

        /// <summary>
        /// Best-effort delete of a folder or a single file; every error is swallowed, so callers
        /// cannot tell whether it worked.
        /// </summary>
        static void TryDelete(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Profile for the armeabi library that carries Is337 and the download manifest values
        /// consumed by BuildManifest.
        /// </summary>
        static ApkProfile Profile337(string label)
        {
            return new ApkProfile
            {
                Is337 = true,
                Label = label,
                SoEntry = "lib/armeabi/libasphalt5.so",
                ExpectedSha = Paths.ExpectedSha337,
                DataName = "GloftA5HD337",
                DataUrl = DataManifest337.Url,
                DataBytes = DataManifest337.CompressedBytes,
                DataSha = DataManifest337.Sha256,
                DataUncompressed = DataManifest337.UncompressedBytes,
            };
        }

        /// <summary>
        /// Same shape as Profile337 but with Is341 set and the 341 hash, data folder and download
        /// manifest values.
        /// </summary>
        static ApkProfile Profile341(string label)
        {
            return new ApkProfile
            {
                Is341 = true,
                Label = label,
                SoEntry = "lib/armeabi/libasphalt5.so",
                ExpectedSha = Paths.ExpectedSha341,
                DataName = "GloftA5HD341",
                DataUrl = DataManifest341.Url,
                DataBytes = DataManifest341.CompressedBytes,
                DataSha = DataManifest341.Sha256,
                DataUncompressed = DataManifest341.UncompressedBytes,
            };
        }

        /// <summary>
        /// The v7a profile sets neither Is337 nor Is341 and no download fields, so PatchGenerated
        /// and BuildArgs take their default branches for it.
        /// </summary>
        static ApkProfile Profile324(string label)
        {
            return new ApkProfile
            {
                Label = label,
                SoEntry = "lib/armeabi-v7a/libasphalt5.so",
                ExpectedSha = Paths.ExpectedSha324,
                DataName = "GloftA5HD",
            };
        }

        /// <summary>
        /// Hashes whichever of the two library entries exist, then matches exact hashes in the
        /// order 341, 337, 324. Comparison ignores case, although Hash itself produces lowercase
        /// hex.
        /// </summary>
        static ApkProfile DetectProfile(string apk, bool force, Action<string> log)
        {
            string shaV7A = null, shaArmeabi = null;
            bool hasArmeabi = false, hasV7A = false;
            using (var z = ZipFile.OpenRead(apk))
            {
                var ea = z.GetEntry("lib/armeabi/libasphalt5.so");
                if (ea != null)
                {
                    hasArmeabi = true;
                    using (var s = ea.Open()) shaArmeabi = Hash(s);
                    log("lib/armeabi/libasphalt5.so sha256 = " + shaArmeabi);
                }
                var e7 = z.GetEntry("lib/armeabi-v7a/libasphalt5.so");
                if (e7 != null)
                {
                    hasV7A = true;
                    using (var s = e7.Open()) shaV7A = Hash(s);
                    log("lib/armeabi-v7a/libasphalt5.so sha256 = " + shaV7A);
                }
            }

            if (hasArmeabi && string.Equals(shaArmeabi, Paths.ExpectedSha341, StringComparison.OrdinalIgnoreCase))
                return Profile341("Asphalt 5 HD 3.4.1");
            if (hasArmeabi && string.Equals(shaArmeabi, Paths.ExpectedSha337, StringComparison.OrdinalIgnoreCase))
                return Profile337("Asphalt 5 HD 3.3.7");
            if (hasV7A && string.Equals(shaV7A, Paths.ExpectedSha324, StringComparison.OrdinalIgnoreCase))
                return Profile324("Asphalt 5 HD 3.2.4");

            // Without force, any mismatch fails and lists every hash found so the user can see
            // which build they supplied.
            if (!force)
                throw new InvalidDataException(
                    "This APK is not a supported Asphalt 5 build.\n\nFound:\n" +
                    (hasArmeabi ? "  lib/armeabi/libasphalt5.so  " + shaArmeabi + "\n" : "") +
                    (hasV7A ? "  lib/armeabi-v7a/libasphalt5.so  " + shaV7A + "\n" : "") +
                    "\nSupported: 3.2.4 (SE), 3.3.7 (Galaxy Tab) and 3.4.1 (Android Market).");

            // forced: pick the closest match
            if (hasArmeabi)
            {
                // When forced, an armeabi library that is not the 341 build always falls back to
                // the 337 profile, whatever its hash is.
                if (string.Equals(shaArmeabi, Paths.ExpectedSha341, StringComparison.OrdinalIgnoreCase))
                    return Profile341("Asphalt 5 HD 3.4.1 (forced)");
                return Profile337("Asphalt 5 HD 3.3.7 (forced)");
            }
            if (hasV7A)
                return Profile324("Asphalt 5 HD 3.2.4 (forced)");
            // Even with force, an APK lacking both library entries cannot be installed.
            throw new InvalidDataException("This APK does not contain libasphalt5.so.");
        }

        // The games' APK_Installer manifest: download source, sizes, checksum and the per-file list.
        static string BuildManifest(ApkProfile profile)
        {
            // Names and sizes are parallel arrays read by the same index. Any profile without
            // Is341 takes the 337 lists.
            string[] names = profile.Is341 ? DataManifest341.Names : DataManifest337.Names;
            long[] sizes = profile.Is341 ? DataManifest341.Sizes : DataManifest337.Sizes;
            StringBuilder sb = new StringBuilder();
            // The text layout is a magic first line, four key=value lines, then one
            // "size<TAB>name" line per file, each ending in a bare '\n'.
            sb.Append("A5DATA1\n");
            sb.Append("url=" + profile.DataUrl + "\n");
            sb.Append("compressed=" + profile.DataBytes + "\n");
            sb.Append("sha256=" + profile.DataSha + "\n");
            sb.Append("uncompressed=" + profile.DataUncompressed + "\n");
            for (int i = 0; i < names.Length; i++)
                sb.Append(sizes[i] + "\t" + names[i] + "\n");
            return sb.ToString();
        }

        static void AppendEmbeddedUi(string exePath, string apkDir, ApkProfile profile, Action<string> log)
        {
            // These six res/raw files must all exist in the extracted APK; the first one missing
            // aborts the install.
            string[] uiRaws = { "interface_menu.bsprite", "interface_menu_01.png",
                                "font_menu.bsprite", "font_menu_01.png",
                                "gameloft_logo_01.png", "installer_000.ogg" };
            string rawDir = Path.Combine(apkDir, "res", "raw");

            var entries = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>>();
            long total = 0;
            foreach (string name in uiRaws)
            {
                string path = Path.Combine(rawDir, name);
                if (!File.Exists(path))
                    throw new InvalidDataException("APK is missing res/raw/" + name);
                byte[] data = File.ReadAllBytes(path);
                entries.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(name, data));
                total += data.Length;
            }
            // UTF-8 without a byte-order mark, so the manifest bytes begin directly with its magic
            // line.
            byte[] manifest = new UTF8Encoding(false).GetBytes(BuildManifest(profile));
            // The manifest is stored as a seventh entry under profile.ManifestName, after the six
            // raw files.
            entries.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(profile.ManifestName, manifest));
            // total counts payload bytes only; the name and length headers are excluded, so the
            // logged size is smaller than the appended block.
            total += manifest.Length;

            byte[] blob;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Block layout: 8-byte magic, uint32 entry count, then per entry a ushort name
                // length, the ASCII name, a uint32 data length and the data. BinaryWriter writes
                // these integers little-endian.
                bw.Write(new byte[] { (byte)'A', (byte)'5', (byte)'U', (byte)'I', (byte)'1', 0, 0, 0 });
                bw.Write((uint)entries.Count);
                foreach (var kv in entries)
                {
                    byte[] nb = Encoding.ASCII.GetBytes(kv.Key);
                    bw.Write((ushort)nb.Length);
                    bw.Write(nb);
                    bw.Write((uint)kv.Value.Length);
                    bw.Write(kv.Value);
                }
                // Flushed before ToArray so every buffered write is in the copied array.
                bw.Flush();
                blob = ms.ToArray();
            }

            using (var fs = new FileStream(exePath, FileMode.Append, FileAccess.Write))
            {
                fs.Write(blob, 0, blob.Length);
                // The trailer tag differs from the block's leading magic; the int64 after it is
                // the block length, so the block starts that many bytes before the trailer.
                fs.Write(new byte[] { (byte)'A', (byte)'5', (byte)'U', (byte)'I', 0, 0, 0, 0 }, 0, 8);
                fs.Write(BitConverter.GetBytes((long)blob.Length), 0, 8);
            }
            log("Embedded installer UI and manifest (" + total + " bytes)");
        }

        static void AppendEmbeddedSo(string exePath, string soPath, Action<string> log)
        {
            // The library is appended raw, unlike the UI block, with only the trailer giving its
            // length.
            byte[] soBytes = File.ReadAllBytes(soPath);
            using (var fs = new FileStream(exePath, FileMode.Append, FileAccess.Write))
            {
                fs.Write(soBytes, 0, soBytes.Length);
                fs.Write(new byte[] { (byte)'A', (byte)'5', (byte)'S', (byte)'O', 0, 0, 0, 0 }, 0, 8);
                // BitConverter uses the machine's byte order, which is little-endian on x86 and
                // x64 Windows.
                fs.Write(BitConverter.GetBytes((long)soBytes.Length), 0, 8);
            }
            log("Appended libasphalt5.so (" + soBytes.Length + " bytes) to the executable");
        }

        /// <summary>
        /// Builds one gcc command line that compiles and links everything in a single invocation.
        /// Every path is quoted so folders with spaces survive.
        /// </summary>
        static string BuildArgs(string src, string gen, string outExe, ApkProfile profile)
        {
            var sb = new StringBuilder();
            // -fwrapv makes signed overflow wrap and -fno-strict-aliasing stops gcc assuming
            // pointer types never alias, both matching how translated code treats memory and
            // arithmetic.
            sb.Append("-O1 -fno-strict-aliasing -fwrapv -fno-use-linker-plugin ");
            sb.Append("-DNDEBUG -DRECOMP_GUI -D_CRT_SECURE_NO_WARNINGS ");
            // At most one target define is added; the v7a profile gets neither.
            if (profile.Is337) sb.Append("-DRECOMP_TARGET_337 ");
            if (profile.Is341) sb.Append("-DRECOMP_TARGET_341 ");
            sb.Append("-I\"").Append(src).Append("\" ");
            sb.Append("-I\"").Append(Path.Combine(src, "core")).Append("\" ");
            sb.Append("-I\"").Append(Path.Combine(src, "gl")).Append("\" ");
            sb.Append("-I\"").Append(gen).Append("\" ");
            // GetFiles without a search option lists only the top folder, so each sub-folder is
            // listed explicitly below.
            foreach (string f in Directory.GetFiles(src, "*.c"))
                sb.Append('"').Append(f).Append("\" ");
            string[] sub = { "core", "platform", "gl" };
            foreach (string s in sub)
                foreach (string f in Directory.GetFiles(Path.Combine(src, s), "*.c"))
                    sb.Append('"').Append(f).Append("\" ");
            if (profile.UsesInstaller)
            {
                string miniz = Path.Combine(src, "third_party", "miniz");
                foreach (string f in Directory.GetFiles(miniz, "*.c"))
                    sb.Append('"').Append(f).Append("\" ");
            }
            // Translator output goes last; the build folder was wiped in Run, so only this run's
            // files are here.
            foreach (string f in Directory.GetFiles(gen, "*.c"))
                sb.Append('"').Append(f).Append("\" ");
            sb.Append("-o \"").Append(outExe).Append("\" ");
            sb.Append("-lopengl32 -lgdi32 -luser32 -lwinmm -lws2_32 -lm -lmfreadwrite -lmfplat -lmfuuid -lole32 -luuid ");
            if (profile.UsesInstaller) sb.Append("-lwininet -lbcrypt -lcomctl32 -lcomdlg32 ");
            // -mwindows links a GUI-subsystem program, so no console window opens with the game.
            sb.Append("-mwindows");
            return sb.ToString();
        }

        // Inserts the host calls (CMatrix helpers, camera hooks, nitro latch, buttons mode, exit)
        // into the generated functions of the detected build. Returns the number of targets found.
        static int PatchGenerated(string path, ApkProfile profile, out int changed)
        {
            // Line endings are normalised to '\n' because every marker searched below is built
            // with '\n'. The file is rewritten with '\n' endings only when something changed.
            string src = File.ReadAllText(path).Replace("\r\n", "\n").Replace("\r", "\n");
            changed = 0;
            int targets = 0;

            string[] cmatrixFns;
            string nitroFn, rotateFn, exitFn;
            int cameraPatched;
            // Each build has its own generated function names. The 341 and 337 builds use the
            // parameterised camera patch, while the v7a build uses PatchCamera with its fixed
            // names.
            if (profile.Is341)
            {
                cmatrixFns = new[] { "fn_0013e1ac", "fn_0013e224", "fn_0013e29c", "fn_0013ec24" };
                cameraPatched = PatchCameraHD(ref src, "fn_0013cb18", "fn_0013c9b0");
                nitroFn = "fn_0015688c";
                rotateFn = "fn_0009a118";
                exitFn = "fn_00063bf4";
            }
            else if (profile.Is337)
            {
                cmatrixFns = new[] { "fn_0013ef5c", "fn_0013efd4", "fn_0013f04c", "fn_0013f9d4" };
                cameraPatched = PatchCameraHD(ref src, "fn_0013d8c8", "fn_0013d760");
                nitroFn = "fn_0015704c";
                rotateFn = "fn_000bde00";
                exitFn = "fn_00082b08";
            }
            else
            {
                cmatrixFns = new[] { "fn_00153478", "fn_001534f0", "fn_00153568", "fn_00154e38" };
                cameraPatched = PatchCamera(ref src);
                nitroFn = "fn_0016e384";
                rotateFn = "fn_000d15b8";
                exitFn = "fn_00097a04";
            }
            string[] cmatrixWhy =
            {
                "CMatrix::Mult scalar replacement.",
                "CMatrix::PreMult scalar replacement.",
                "CMatrix::SetMult scalar replacement.",
                "CMatrix::GetQuaternion robust extraction.",
            };
            // Indexes 0 to 2 become guest_cmatrix_mul(cpu, i) with the index as a mode argument,
            // and index 3 becomes the quaternion call. All four use the default "guest_cmatrix"
            // sentinel.
            for (int i = 0; i < cmatrixFns.Length; i++)
            {
                string call = i == 3 ? "guest_cmatrix_get_quaternion(cpu); return;"
                                     : "guest_cmatrix_mul(cpu, " + i + "); return;";
                int r = PatchOne(ref src, cmatrixFns[i], call, cmatrixWhy[i]);
                // A result of 2 means the function was found already patched, so it counts as a
                // target but not as a change. Re-running over patched files still totals 8.
                if (r > 0) { targets++; if (r == 1) changed++; }
            }
            if (cameraPatched > 0) { targets++; if (cameraPatched == 1) changed++; }

            // Each host call uses its own sentinel so the already-patched check looks for that
            // specific call.
            int n = PatchOne(ref src, nitroFn,
                "if (platform_nitro_held_for_car(cpu->r[0])) cpu->r[1] |= 0x20u;",
                "Host nitro tap latch.", "platform_nitro_held_for_car");
            if (n > 0) { targets++; if (n == 1) changed++; }

            int r2 = PatchOne(ref src, rotateFn,
                "if (platform_buttons_mode()) return;",
                "No phone-rotation steering in buttons mode.", "platform_buttons_mode");
            if (r2 > 0) { targets++; if (r2 == 1) changed++; }

            int k = PatchOne(ref src, exitFn,
                "platform_request_exit(); return;",
                "Host exit for the in-game Exit item.", "platform_request_exit");
            if (k > 0) { targets++; if (k == 1) changed++; }

            if (changed > 0) File.WriteAllText(path, src);
            return targets;
        }

        // CCamera::update hook: note the camera at entry and filter it after the build tail.
        static int PatchCameraHD(ref string src, string fn, string tailFn)
        {
            string marker = "void " + fn + "(CPU *cpu)";
            int at = src.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return 0;
            // The search window is capped at 5000 characters after the signature and clipped to
            // the string's end so IndexOf never gets a count past the end.
            if (src.IndexOf("camera_filter_last", at, Math.Min(5000, src.Length - at),
                            StringComparison.Ordinal) >= 0) return 2;
            string protos = "extern void camera_note_cam(uint32_t cam);\n" +
                            "extern void camera_filter_last(void);\n";
            // Prototypes go just before the function so the inserted calls compile; the marker is
            // then found again because the insert shifted it by protos.Length.
            src = src.Insert(at, protos);
            at = src.IndexOf(marker, at + protos.Length, StringComparison.Ordinal);
            if (at < 0) throw new InvalidDataException("CCamera::update marker shifted");

            // Must match the prologue text the translator emits exactly; any difference throws
            // instead of silently skipping the patch.
            string entry = marker + "\n{\n" +
                "    const uint32_t entry_lr = cpu->r[14];\n" +
                "    uint32_t shc = 0; (void)shc; (void)entry_lr;\n";
            int pro = src.IndexOf(entry, at, StringComparison.Ordinal);
            if (pro < 0) throw new InvalidDataException("CCamera::update prologue not found");
            // Records r0 as the camera at entry, right after the two prologue lines.
            src = src.Insert(pro + entry.Length, "    camera_note_cam(cpu->r[0]);\n");

            string buildTail = "        return " + tailFn + "(cpu);\n";
            int tail = src.IndexOf(buildTail, at, StringComparison.Ordinal);
            if (tail < 0) throw new InvalidDataException("CCamera::update build tail not found");
            // Turns "return tail(cpu);" into a call, then camera_filter_last, then return, so
            // filtering runs after the tail function has finished building the camera.
            src = src.Remove(tail, buildTail.Length).Insert(tail,
                "        " + tailFn + "(cpu);\n        camera_filter_last();\n        return;\n");
            return 1;
        }

        static int PatchCamera(ref string src)
        {
            // Fixed names for the v7a build; the camera is noted after a label inside the function
            // rather than at entry.
            const string marker = "void fn_00151c40(CPU *cpu)";
            int at = src.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return 0;
            if (src.IndexOf("camera_filter_last", at, Math.Min(5000, src.Length - at),
                            StringComparison.Ordinal) >= 0) return 2;
            string protos =
                "extern void camera_note_cam(uint32_t cam);\n" +
                "extern void camera_filter_last(void);\n";
            src = src.Insert(at, protos);
            at = src.IndexOf(marker, at + protos.Length, StringComparison.Ordinal);
            if (at < 0) throw new InvalidDataException("CCamera::update marker shifted");

            // Note the camera under construction after the hook label.
            string labelMarker = "L_00151c7c:;\n";
            int lp = src.IndexOf(labelMarker, at, StringComparison.Ordinal);
            if (lp < 0) throw new InvalidDataException("CCamera::update hook label not found");
            // Here the camera value noted is r4, captured right after the label line.
            src = src.Insert(lp + labelMarker.Length, "    camera_note_cam(cpu->r[4]);\n");

            // Call the build tail instead of tail-calling it, then filter the camera.
            at = src.IndexOf(marker, StringComparison.Ordinal);
            // The marker was re-found from the start of the text because the earlier inserts moved
            // it; the tail rewrite then mirrors PatchCameraHD.
            const string buildTail = "        return fn_00151be0(cpu);\n";
            int tail = src.IndexOf(buildTail, at, StringComparison.Ordinal);
            if (tail < 0) throw new InvalidDataException("CCamera::update build tail not found");
            src = src.Remove(tail, buildTail.Length).Insert(tail,
                "        fn_00151be0(cpu);\n        camera_filter_last();\n        return;\n");
            return 1;
        }

        // Insert a leaf call at the very top of the named generated function, right after the
        // standard prologue.
        // Returns 1 when patched, 2 when already patched, 0 when the function is absent.
        static int PatchOne(ref string src, string fn, string call, string why,
                            string sentinel = "guest_cmatrix")
        {
            // Only a 400-character window after the signature is checked for the sentinel, so an
            // occurrence elsewhere in the file does not count as patched. A null sentinel disables
            // the check.
            string marker = "void " + fn + "(CPU *cpu)";
            int at = src.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return 0;
            if (sentinel != null && src.IndexOf(sentinel, at, Math.Min(400, src.Length - at),
                                                StringComparison.Ordinal) >= 0) return 2;
            string sig = marker + "\n{\n" +
                         "    const uint32_t entry_lr = cpu->r[14];\n" +
                         "    uint32_t shc = 0; (void)shc; (void)entry_lr;\n";
            if (src.IndexOf(sig, at, StringComparison.Ordinal) < 0)
                throw new InvalidDataException("Generated prologue not found for " + fn);
            // The inserted comment and call go immediately after the prologue. Replace rewrites
            // every occurrence of the prologue text, which includes the function name.
            src = src.Replace(sig, sig + "    /* " + why + " */\n    " + call + "\n");
            return 1;
        }

        // ---------- process wrapper ----------

        static int Run(string exe, string args, string workDir, string toolchainBin,
                       Action<string> log, bool pumpUi,
                       int pct0, int pct1, Action<string, int> progress, string phase)
        {
            // Runs a child process hidden, streams both output pipes line by line into log, and
            // returns its exit code.
            var psi = new ProcessStartInfo(exe, args);
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The separator is ';', the Windows PATH delimiter; only the child's environment
            // changes.
            if (toolchainBin != null) path = toolchainBin + ";" + path;
            psi.EnvironmentVariables["PATH"] = path;

            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                var t0 = DateTime.UtcNow;
                // Polls every 200 ms and can pump the WinForms message loop so the window stays
                // responsive. Progress gains one percent per 9 seconds, capped at pct1 - 1: for
                // 40..92 it reaches 91 after 459 seconds and stays there.
                while (!p.WaitForExit(200))
                {
                    if (pumpUi) System.Windows.Forms.Application.DoEvents();
                    int sec = (int)(DateTime.UtcNow - t0).TotalSeconds;
                    int span = Math.Max(1, pct1 - pct0);
                    int pct = pct0 + Math.Min(span - 1, sec / 9);
                    progress(phase + "... " + (sec / 60) + "m " + (sec % 60) + "s", pct);
                }
                // The parameterless wait after the timed wait succeeds lets the asynchronous
                // output handlers finish, so the last log lines are not lost.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the stream's remaining bytes as 64 lowercase hex characters, the
        /// form DetectProfile compares against.
        /// </summary>
        public static string Hash(Stream s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(s);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object by late binding, so no interop
        /// assembly is referenced. The ",0" icon location takes the first icon in the exe.
        /// </summary>
        static void CreateShortcut(string path, string exe, string workDir)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { path });
                Type a = sc.GetType();
                a.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
                a.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
                a.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
                a.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Asphalt 5" });
                a.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { /* shortcuts are a convenience only */ }
        }

        /// <summary>
        /// Opens the folder in Explorer, quoting the path for spaces; failures are ignored.
        /// </summary>
        public static void OpenFolder(string path)
        {
            try { Process.Start("explorer.exe", "\"" + path + "\""); } catch { }
        }

        /// <summary>
        /// Starts the installed exe through the shell with the install folder as its current
        /// directory; unlike OpenFolder, any failure propagates to the caller.
        /// </summary>
        public static void Play(InstallResult r)
        {
            Process.Start(new ProcessStartInfo(r.GameExe) { WorkingDirectory = r.InstallDir, UseShellExecute = true });
        }
    }
}
