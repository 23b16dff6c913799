/*
 * Drives Engine.Run and Program.Main against a fresh copy of a Steam library tree in a temp
 * folder. Each test checks the status an action reports and the SHA-256 of every file in the
 * manifest. Install writes its backup under the game folder. Later steps inspect, verify, restore
 * or reinstall, or they first alter a patched file, the lock, the executable, the app manifest or
 * the process list. Altered cases expect a Refusal whose message contains a given fragment. Main
 * goes through the command line and reads back the JSON result, while the other tests call
 * Engine.Run directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using PribeLio;
using Xunit;

// Each test works on a fresh copy of the stand-in Steam library, since install writes its backup into the game folder.
public class EngineTests : IDisposable
{
    /// <summary>
    /// The dir field is random for each test instance, so copies never collide. game is set in the
    /// constructor once the copy exists.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), game;
    readonly Manifest m = Engine.Load();

    public EngineTests()
    {
        // Climbs from the test binaries' folder, one parent at a time, until a stubs/Steam folder
        // sits beside it.
        string stub = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stub, "stubs", "Steam"))) stub = Path.GetDirectoryName(stub.TrimEnd('/'));
        stub = Path.Combine(stub, "stubs", "Steam");
        // Keeps each file's path relative to the stub root. For example, stub/steamapps/x lands at
        // dir/steamapps/x.
        foreach (string f in Directory.GetFiles(stub, "*", SearchOption.AllDirectories)) { string to = dir + f.Substring(stub.Length); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to); }
        game = Path.Combine(dir, "steamapps", "common", "Memoria");
    }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Backup folder that install creates inside the game folder; it holds backup-manifest.json,
    /// originals/ and operation.lock.
    /// </summary>
    string State { get { return Path.Combine(game, "MELNONEX-Memoria-KO-Backup", "1.0"); } }
    Result Main(string action)
    {
        string result = Path.Combine(dir, "result.json");
        // Any action run through here must exit 0, so refusal cases use Refused instead.
        Assert.Equal(0, Program.Main(new[] { "--action", action, "--game-root", game, "--result", result }));
        return new JavaScriptSerializer().Deserialize<Result>(File.ReadAllText(result));
    }
    /// <summary>
    /// With patched true, every file must hash to its target; with false, every file must still
    /// hash to its source.
    /// </summary>
    void AllPatched(bool patched) { foreach (PatchFile f in m.files) Assert.Equal(patched ? f.target_sha256 : f.source_sha256, Engine.Hash(Path.Combine(game, f.path))); }
    void Refused(string action, string message) { Assert.Contains(message, Assert.Throws<Refusal>(() => Engine.Run(action, game)).Message); }

    [Fact]
    public void InspectFindsOriginal() { Assert.Equal("ORIGINAL", Main("inspect").status); }

    [Fact]
    public void InstallPatchesAllElevenAndBacksUp()
    {
        Assert.Equal("INSTALL_PASS", Main("install").status);
        AllPatched(true);
        Assert.True(File.Exists(Path.Combine(State, "backup-manifest.json")));
    }

    [Fact]
    public void VerifyAfterInstallFindsPatchedWithBackup()
    {
        Engine.Run("install", game);
        Assert.Equal("PATCHED_WITH_BACKUP", Main("verify").status);
    }

    [Fact]
    public void RestoreBringsOriginalBytesBack()
    {
        byte[][] originals = m.files.Select(f => File.ReadAllBytes(Path.Combine(game, f.path))).ToArray();
        Engine.Run("install", game);
        Assert.Equal("RESTORE_PASS", Main("restore").status);
        // Compares byte for byte against the eleven originals read before install.
        for (int i = 0; i < 11; i++) Assert.Equal(originals[i], File.ReadAllBytes(Path.Combine(game, m.files[i].path)));
    }

    [Fact]
    public void InstallAgainIsIdempotent()
    {
        Engine.Run("install", game);
        Assert.Equal("IDEMPOTENT", Engine.Run("install", game).status);
    }

    [Fact]
    public void UnknownFileIsRefused()
    {
        // Appending text gives a hash that matches neither source nor target.
        File.AppendAllText(Path.Combine(game, m.files[4].path), "-- changed\n");
        Refused("inspect", "알 수 없는 변경");
    }

    [Fact]
    public void MixedStateWithBackupInstallsAllEleven()
    {
        Engine.Run("install", game);
        // Copies three originals back from the backup, leaving some files original and others
        // patched.
        foreach (PatchFile f in m.files.Take(3)) File.Copy(Path.Combine(State, "originals", f.path), Path.Combine(game, f.path), true);
        Assert.Equal("KNOWN_MIXED", Engine.Run("inspect", game).status);
        Assert.Equal("INSTALL_PASS", Engine.Run("install", game).status);
        AllPatched(true);
    }

    [Fact]
    public void PatchedWithoutBackupIsNotInstalledOver()
    {
        Engine.Run("install", game);
        // Removes the backup while the files stay patched.
        Directory.Delete(State, true);
        Assert.Equal("ALREADY_PRESENT_NO_PUBLIC_BACKUP", Engine.Run("inspect", game).status);
        Refused("install", "ALREADY_PRESENT_NO_PUBLIC_BACKUP");
    }

    [Theory]
    [InlineData("common/Memoria/memoria.exe", "Stand-in", "실행 파일")]
    [InlineData("appmanifest_243200.acf", "1456990", "빌드")]
    public void UnsupportedGameIsRefused(string file, string text, string message)
    {
        string p = Path.Combine(dir, "steamapps", file);
        // Appending "1" to the matched text changes the file, so inspect no longer accepts it.
        File.WriteAllText(p, File.ReadAllText(p).Replace(text, text + "1"));
        Refused("inspect", message);
    }

    [Fact]
    public void LeftoverLockIsRefused()
    {
        Directory.CreateDirectory(State);
        // A leftover lock must block install before any file is touched, which the
        // AllPatched(false) check below confirms.
        File.WriteAllText(Path.Combine(State, "operation.lock"), "1");
        Refused("install", "OPERATION_LOCK_PRESENT");
        AllPatched(false);
    }

    [Fact]
    public void SymbolicLinkIsRefused()
    {
        string file = Path.Combine(game, m.files[7].path), moved = Path.Combine(dir, "moved.lua");
        File.Move(file, moved);
        // Replaces the manifest file with a symbolic link to its moved bytes, so the content is
        // unchanged and only the link itself can trigger the refusal.
        Process.Start("ln", "-s " + moved + " " + file).WaitForExit();
        Refused("inspect", "심볼릭 링크");
    }

    [Fact]
    public void InstallWhileGameRunsIsRefused()
    {
        string exe = Path.Combine(dir, "memoria.exe");
        // A copy of sleep named memoria.exe shows up in the process list under the game's
        // executable name.
        File.Copy("/bin/sleep", exe);
        using (Process running = Process.Start(exe, "60"))
            try { Refused("install", "실행 중"); }
            finally { running.Kill(); running.WaitForExit(); }
        AllPatched(false);
    }
}
