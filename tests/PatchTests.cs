/*
 * Runs the built patcher end to end against a throwaway game folder, then checks its console text
 * and the files it leaves behind. The constructor copies the exe into that folder. MakeGame adds
 * the managed DLLs under a 32- or 64-bit data folder. Run drives one session by piping keystrokes
 * in and collecting all output. Tests then compare ".Original" backups byte for byte and open the
 * patched assembly with Mono.Cecil.
 */
using System.Diagnostics;
using Mono.Cecil;
using Xunit;

namespace MoreSlotID_PH.Tests;

// Each test starts the built exe alone in a fresh game folder made from the stand-ins, in a
// pseudo-terminal (Console.ReadKey needs one), and types the keys as a player does.
public class PatchTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder.
    /// </summary>
    readonly string game = Directory.CreateTempSubdirectory("game").FullName;

    public PatchTests() =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "MoreSlotID_PH.exe"), Path.Combine(game, "MoreSlotID_PH.exe"));

    string Managed(string bits = "64") => Path.Combine(game, $"PlayHome{bits}bit_Data", "Managed");
    string GameFile(string bits = "64") => Path.Combine(Managed(bits), "Assembly-CSharp.dll");

    void MakeGame(string bits = "64", bool unityEngine = true)
    {
        Directory.CreateDirectory(Managed(bits));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"), GameFile(bits));
        if (unityEngine)
            File.Copy(Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll"), Path.Combine(Managed(bits), "UnityEngine.dll"));
    }

    string Run(string keys)
    {
        // The -c option of script runs mono under a pseudo-terminal, and /dev/null discards the
        // typescript that script would otherwise write.
        var start = new ProcessStartInfo("script", "-qec \"mono MoreSlotID_PH.exe\" /dev/null")
        {
            WorkingDirectory = game,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Each run gets its own temporary directory, so runs never share temp files.
        start.Environment["TMPDIR"] = Directory.CreateTempSubdirectory("tmp").FullName;
        start.Environment["TERM"] = "xterm";
        using var process = Process.Start(start)!;
        // All keys are written up front and read by the patcher as it prompts; "\r" is Enter as a
        // terminal sends it.
        process.StandardInput.Write(keys);
        process.StandardInput.Flush();
        // Reading starts before the wait so a full output pipe cannot stall the child; a run still
        // going after 60 seconds fails the test.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "the patcher did not exit");
        return output.Result;
    }

    [Fact]
    public void OtherKeyShowsMenuAgainAndKey1Patches32bit()
    {
        MakeGame("32");
        var output = Run("x1\r");
        // "x" is not a menu choice, so the menu, which contains "2: 64bit", must print twice
        // before "1" selects the 32-bit folder.
        Assert.Equal(2, output.Split("2: 64bit").Length - 1);
        Assert.Contains("All Patch Finish, Press Any Button Exit.", output);
        Assert.True(File.Exists(GameFile("32") + ".Original"));
    }

    [Fact]
    public void PatchBacksUpAndMergesExtension()
    {
        MakeGame();
        var original = File.ReadAllBytes(GameFile());
        var output = Run("2\r");
        Assert.Contains("Begin Patch", output);
        Assert.Contains("Backup", output);
        Assert.Contains("Patch PlayHome64bit_Data", output);
        Assert.Contains("All Patch Finish, Press Any Button Exit.", output);
        Assert.Equal(original, File.ReadAllBytes(GameFile() + ".Original"));
        using var module = ModuleDefinition.ReadModule(GameFile());
        Assert.Contains(module.GetType("AssetBundleController").Fields, f => f.Name == "MSlotId11");
        Assert.True(module.GetType("CustomDataSetupLoader`1").IsPublic);
    }

    [Fact]
    public void SecondRunStopsWithoutNewBackup()
    {
        MakeGame();
        Run("2\r");
        var output = Run("2\r");
        Assert.Contains("Has Patched Or Cannot Update", output);
        Assert.False(File.Exists(GameFile() + ".Original1"));
    }

    [Fact]
    public void MissingGameFileIsReported()
    {
        // No game folder exists here, and the second Enter answers the prompt that follows the
        // report.
        var output = Run("2\r\r");
        Assert.Contains("Please make sure", output);
        Assert.Contains("All Patch Finish, Press Any Button Exit.", output);
    }

    [Fact]
    public void EarlierBackupIsKept()
    {
        MakeGame();
        var original = File.ReadAllBytes(GameFile());
        // A pre-existing ".Original" pushes the new backup to ".Original1" and must stay
        // untouched.
        File.WriteAllText(GameFile() + ".Original", "earlier");
        Run("2\r");
        Assert.Equal("earlier", File.ReadAllText(GameFile() + ".Original"));
        Assert.Equal(original, File.ReadAllBytes(GameFile() + ".Original1"));
    }

    [Fact]
    public void ErrorRemovesBackupAndKeepsGameFile()
    {
        // Without UnityEngine.dll the patch throws inside Patch.Mod; the backup must be deleted
        // and the game file left unchanged.
        MakeGame(unityEngine: false);
        var original = File.ReadAllBytes(GameFile());
        var output = Run("2\r");
        Assert.Contains("[Excepetion]", output);
        Assert.Contains("at MoreSlotID_PH.Patch.Mod", output);
        Assert.False(File.Exists(GameFile() + ".Original"));
        Assert.Equal(original, File.ReadAllBytes(GameFile()));
    }
}
