/*
 * Tests Engine.DetectSteam by pointing the current user's Steam registry key at a temp folder and
 * building steamapps/common/Memoria with an empty memoria.exe. The constructor saves any existing
 * SteamPath, and Dispose restores it or deletes the value. The game must be found directly under
 * SteamPath or through a path entry in libraryfolders.vdf, and an empty string is expected when
 * neither has it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using PribeLio;
using Xunit;

// Under Mono the registry lives in ~/.mono/registry; each test puts back the SteamPath it found.
public class SteamTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
    readonly object saved;

    public SteamTests() { saved = key.GetValue("SteamPath"); Directory.CreateDirectory(dir); }
    public void Dispose()
    {
        // When there was no value before, DeleteValue with false skips the error if it is already
        // gone.
        if (saved == null) key.DeleteValue("SteamPath", false); else key.SetValue("SteamPath", saved);
        key.Dispose(); Directory.Delete(dir, true);
    }

    /// <summary>
    /// Builds the folder layout DetectSteam looks for under a library root and returns the expected
    /// game path.
    /// </summary>
    string Game(string library)
    {
        string game = Path.Combine(library, "steamapps", "common", "Memoria");
        Directory.CreateDirectory(game); File.WriteAllText(Path.Combine(game, "memoria.exe"), "");
        return game;
    }

    [Fact]
    public void FindsGameUnderSteamPath()
    {
        string game = Game(dir);
        key.SetValue("SteamPath", dir);
        Assert.Equal(game, Engine.DetectSteam());
    }

    [Fact]
    public void FindsGameInLibraryFolder()
    {
        // A backslash is an ordinary file name character here, so the unescaped name must match exactly.
        string library = Path.Combine(dir, @"D\Lib"), game = Game(library);
        Directory.CreateDirectory(Path.Combine(dir, "steamapps"));
        // Writes a VDF library list whose path escapes each backslash as two, so D\Lib appears as
        // D\\Lib.
        File.WriteAllText(Path.Combine(dir, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("\\", "\\\\") + "\"\n\t}\n}\n");
        key.SetValue("SteamPath", dir);
        Assert.Equal(game, Engine.DetectSteam());
    }

    [Fact]
    public void NoGameGivesEmpty()
    {
        key.SetValue("SteamPath", dir);
        // SteamPath exists but has no game folder and no libraryfolders.vdf.
        Assert.Equal("", Engine.DetectSteam());
    }
}
