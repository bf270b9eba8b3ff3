using System.IO;
using System.Threading.Tasks;
using Xunit;

// Installs share one engine folder (Paths.EngineRoot), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Asphalt5Setup.Tests {
    public class StartTests {
        [Fact]
        public void SilentStartWithMissingApkFailsIntoItsLog() {
            string dir = TestApk.NewFolder();
            string log = Path.Combine(dir, "logs", "setup.log");
            int rc = Program.Main(new[] { "--silent", "--apk", Path.Combine(dir, "none.apk"), "--dir", dir, "--log", log });
            Assert.Equal(1, rc);
            Assert.Contains("Select the original", File.ReadAllText(log));
        }

        [Fact]
        public void InstallLogTakesLinesFromBothOutputThreads() {
            // Installer logs the translator's and the compiler's standard output and error as they come.
            string path = Path.Combine(TestApk.NewFolder(), "install.log");
            var log = new InstallLog(path, "");
            Parallel.For(0, 2000, i => log.Write("line " + i));
            Assert.Equal(2000, File.ReadAllLines(path).Length);
        }
    }
}
