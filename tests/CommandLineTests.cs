/*
 * Checks Program.Main's exit codes for command-line misuse and where a refusal result gets
 * written. Each bad argument list must exit 2: a flag with no value, an unknown flag, a repeated
 * flag, or a game root that does not exist. A refusal writes its JSON result only when that path
 * lies outside the game folder.
 */
using System.IO;
using System.Web.Script.Serialization;
using PribeLio;
using Xunit;

// Install and restore walk the process list, and one test starts a process named memoria.exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommandLineTests
{
    [Theory]
    [InlineData("--action", "inspect", "--game-root")]
    [InlineData("--action", "inspect", "--bogus", "x")]
    [InlineData("--action", "inspect", "--action", "verify")]
    [InlineData("--action", "inspect", "--game-root", "/nonexistent")]
    public void BadArgumentsExit2(params string[] args) { Assert.Equal(2, Program.Main(args)); }

    [Fact]
    public void RefusalWritesResultOnlyOutsideGameFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), game = Path.Combine(dir, "game"), outside = Path.Combine(dir, "r.json"), inside = Path.Combine(game, "r.json");
        Directory.CreateDirectory(game);
        try
        {
            // The game root exists, but the result path points inside it, so the run is refused
            // and no file may appear there.
            Assert.Equal(2, Program.Main(new[] { "--action", "inspect", "--game-root", game, "--result", inside }));
            Assert.False(File.Exists(inside));
            // A missing root is refused as well, and this time the result path is outside, so the
            // file is written with status REFUSED.
            Assert.Equal(2, Program.Main(new[] { "--action", "inspect", "--game-root", Path.Combine(dir, "missing"), "--result", outside }));
            Assert.Equal("REFUSED", new JavaScriptSerializer().Deserialize<Result>(File.ReadAllText(outside)).status);
        }
        finally { Directory.Delete(dir, true); }
    }
}
