/*
 * End-to-end installs of synthetic APKs from TestApk, all using the same engine folder. One test
 * drives the window's buttons, and one runs silent Program.Main with the build folder kept. A
 * third checks that refused APKs make Main return 1 with their message in the log. The tests read
 * the installed exe's trailers back and inspect the generated C and the game's log.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Asphalt5Setup.Tests {
    public class InstallTests {
        [Fact]
        public void WindowInstallsAndPlaysA337Build() {
            string dir = TestApk.NewFolder(), inst = Path.Combine(dir, "game");
            string apk = TestApk.Write(dir, "lib/armeabi/libasphalt5.so", TestApk.Functions337());
            using (var form = new MainForm(Options.Parse(new[] { "--force", "--apk", apk, "--dir", inst }))) {
                form.Show();
                // PerformClick runs Install synchronously here; the log box text is the
                // assertion's failure message.
                form.InstallButton.PerformClick();
                Assert.True(form.PlayButton.Enabled && form.FolderButton.Enabled, form.LogBox.Text);

                byte[] exe = File.ReadAllBytes(Path.Combine(inst, Paths.GameExe));
                long soLength = TestApk.Elf(TestApk.Functions337()).Length;
                // The exe ends with a 16-byte trailer: the tag A5SO at -16 and the library length
                // as a 64-bit value at -8. The library bytes sit just before it, and the A5UI
                // block with the same trailer shape ends where the library starts.
                Assert.Equal("A5SO", Encoding.ASCII.GetString(exe, exe.Length - 16, 4));
                Assert.Equal(soLength, BitConverter.ToInt64(exe, exe.Length - 8));
                int uiEnd = exe.Length - 16 - (int)soLength;
                Assert.Equal("A5UI", Encoding.ASCII.GetString(exe, uiEnd - 16, 4));
                // at is the start of the UI block: a count at +8 (7 entries), then entries of a
                // 16-bit name length, the name, a 32-bit data length and the data, e.g. 6 + 21 +
                // data length bytes for the manifest entry.
                int at = uiEnd - 16 - (int)BitConverter.ToInt64(exe, uiEnd - 8);
                Assert.Equal(7u, BitConverter.ToUInt32(exe, at + 8));
                string name = "", data = "";
                at += 12;
                for (int i = 0; i < 7; i++) {
                    int nameLength = BitConverter.ToUInt16(exe, at);
                    name = Encoding.ASCII.GetString(exe, at + 2, nameLength);
                    int dataLength = (int)BitConverter.ToUInt32(exe, at + 2 + nameLength);
                    data = Encoding.ASCII.GetString(exe, at + 6 + nameLength, dataLength);
                    at += 6 + nameLength + dataLength;
                }
                // The loop keeps only the last entry, so the manifest must be the seventh.
                Assert.Equal("GloftA5HD337.manifest", name);
                Assert.StartsWith("A5DATA1\nurl=" + DataManifest337.Url + "\n", data);
                Assert.True(Directory.Exists(Path.Combine(inst, "gamefiles", "GloftA5HD337")));

                form.PlayButton.PerformClick();
                string gameLog = Path.Combine(inst, "game.log");
                // Play starts the game without waiting; this polls up to 100 times 100 ms, about
                // ten seconds, for A5UI to appear in game.log.
                for (int i = 0; i < 100 && !(File.Exists(gameLog) && File.ReadAllText(gameLog).Contains("A5UI")); i++)
                    Thread.Sleep(100);
                Assert.StartsWith("A5SO " + soLength + "\nA5UI ", File.ReadAllText(gameLog));
            }
        }

        [Fact]
        public void SilentInstallKeepsThePatched324Build() {
            string dir = TestApk.NewFolder(), inst = Path.Combine(dir, "game"), log = Path.Combine(dir, "setup.log");
            string apk = TestApk.Write(dir, "lib/armeabi-v7a/libasphalt5.so", TestApk.Functions324());
            Assert.Equal(0, Program.Main(new[] { "--silent", "--force", "--keep-build", "--apk", apk, "--dir", inst, "--log", log }));

            byte[] exe = File.ReadAllBytes(Path.Combine(inst, Paths.GameExe));
            long soLength = BitConverter.ToInt64(exe, exe.Length - 8);
            Assert.Equal("A5SO", Encoding.ASCII.GetString(exe, exe.Length - 16, 4));
            // exe.Length - 32 - soLength is where an A5UI tag would sit if a UI block preceded the
            // library; for this 3.2.4 build there must be none.
            Assert.NotEqual("A5UI", Encoding.ASCII.GetString(exe, exe.Length - 32 - (int)soLength, 4));
            string c = File.ReadAllText(Path.Combine(inst, "build", "generated", "functions_0.c"));
            // Kept by --keep-build: the hook label gets a camera_note_cam call, and the tail
            // branch to fn_00151be0 becomes a call followed by camera_filter_last and return.
            Assert.Contains("L_00151c7c:;\n    camera_note_cam(cpu->r[4]);\n", c);
            Assert.Contains("        fn_00151be0(cpu);\n        camera_filter_last();\n        return;\n", c);
            Assert.Contains("guest_cmatrix_mul(cpu, 0); return;", c);
            Assert.Contains("Installed " + Path.Combine(inst, Paths.GameExe), File.ReadAllText(log));
        }

        [Fact]
        public void RefusedApksExitWithTheirMessage() {
            var missingExit = TestApk.Functions324();
            // Removes one of the eight leaf addresses, so the expected message reports 7/8.
            missingExit.Remove(0x97a04);
            // Without --force the 3.2.4 APK is refused; the other cases pass --force so they reach
            // the later checks.
            Fails(TestApk.Write(TestApk.NewFolder(), "lib/armeabi-v7a/libasphalt5.so", TestApk.Functions324()), false, "not a supported");
            Fails(TestApk.Write(TestApk.NewFolder(), null, null), true, "does not contain libasphalt5.so");
            Fails(TestApk.Write(TestApk.NewFolder(), "lib/armeabi-v7a/libasphalt5.so", TestApk.Functions324(), "../x"), true, "Unsafe path in APK: ../x");
            Fails(TestApk.Write(TestApk.NewFolder(), "lib/armeabi-v7a/libasphalt5.so", missingExit), true, "Runtime patch targets missing (7/8)");
        }

        static void Fails(string apk, bool force, string message) {
            string dir = Path.GetDirectoryName(apk), log = Path.Combine(dir, "setup.log");
            // Without force an empty argument is passed, which Options.Parse skips like any
            // unknown argument.
            string[] args = { "--silent", force ? "--force" : "", "--apk", apk, "--dir", Path.Combine(dir, "game"), "--log", log };
            Assert.Equal(1, Program.Main(args));
            Assert.Contains(message, File.ReadAllText(log));
        }
    }
}
