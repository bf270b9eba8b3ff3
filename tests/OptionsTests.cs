using Xunit;

namespace Asphalt5Setup.Tests {
    public class OptionsTests {
        [Fact]
        public void ParseRules() {
            // A value option given last keeps its default.
            Assert.Equal("", Options.Parse(new[] { "--apk" }).Apk);
            // The later of conflicting flags wins.
            Assert.False(Options.Parse(new[] { "--shortcut", "--no-shortcut" }).Shortcut);
            Assert.True(Options.Parse(new[] { "--no-shortcut", "--shortcut" }).Shortcut);
            // Unknown arguments are skipped.
            Options o = Options.Parse(new[] { "--bogus", "--dir", "D", "extra", "--silent" });
            Assert.Equal("D", o.Dir);
            Assert.True(o.Silent);
        }
    }
}
