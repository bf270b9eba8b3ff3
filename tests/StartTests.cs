using System.IO;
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
    }
}
