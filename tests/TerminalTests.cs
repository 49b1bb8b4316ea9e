/*
 * These xUnit facts run the test assembly itself as a separate game process, one per scenario.
 * Each run gets a fresh temporary game folder with the built plugin and a config file holding the
 * terminal setting. The process starts the loader on that folder, runs the named scenario method,
 * and quits. The fact then reads the terminal log left in the folder and checks its lines.
 * Scenario methods are private static and are found by name, so the name passed to Play must match
 * a method exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CUCheats;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Debug = UnityEngine.Debug;

// The terminal, the plugin and the stand-ins keep static state for the life of the game, so each
// test plays its scenario in a game process of its own (Main) and reads the log file it leaves.
public class TerminalTests
{
    /// <summary>
    /// The first argument is the scenario's method name and the second is the game folder. A failed
    /// assertion inside the scenario escapes Invoke, ends the process with a nonzero exit code and
    /// writes to stderr, which Play reports.
    /// </summary>
    static int Main(string[] args)
    {
        Chainloader.Start(args[1]);
        typeof(TerminalTests).GetMethod(args[0], BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // Quitting after the scenario is what writes the closing lines, such as the quitting
        // notice and the terminal-closed line, into the log.
        Application.Quit();
        return 0;
    }

    // Installs the plugin into a new game folder with the terminal's setting, plays the scenario
    // and returns the terminal's log, or null where none was written.
    static string Play(string scenario, bool terminal = true)
    {
        // A new GUID folder keeps runs apart, so no config or log carries over between them.
        string game = Path.Combine(Path.GetTempPath(), "cucheats-" + Guid.NewGuid().ToString("N"));
        string bepinex = Path.Combine(game, "BepInEx");
        Directory.CreateDirectory(Path.Combine(bepinex, "plugins"));
        Directory.CreateDirectory(Path.Combine(bepinex, "config"));
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(bepinex, "plugins", "CUCheats.dll"));
        // The bool prints as True or False, which the stub config converts back when the plugin
        // binds the setting.
        File.WriteAllText(Path.Combine(bepinex, "config", "CUCheats.cfg"), "[ADVANCED]\nTerminal = " + terminal + "\n");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        start.ArgumentList.Add(typeof(TerminalTests).Assembly.Location);
        start.ArgumentList.Add(scenario);
        start.ArgumentList.Add(game);
        using (Process p = Process.Start(start))
        {
            // Stderr is read to the end before waiting for exit, so a child that fills the pipe
            // cannot block while the parent waits on it.
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, err);
        }
        string log = Path.Combine(bepinex, "CUCheats_terminal.log");
        string text = File.Exists(log) ? File.ReadAllText(log) : null;
        Directory.Delete(game, true);
        return text;
    }

    /// <summary>
    /// The trailing newline is trimmed first, so the last element is a real line rather than an
    /// empty string.
    /// </summary>
    static string[] Lines(string log) { return log.TrimEnd('\n').Split('\n'); }

    static Body Player()
    {
        Body b = new GameObject("Player").AddComponent<Body>();
        b.alive = b.conscious = true;
        b.slots = new Item[1];
        // The status fact expects this limb to show as plain Arm, so the tags in its name must not
        // reach the log.
        b.limbs = new[] { new GameObject("Head").AddComponent<Limb>(), new GameObject("<b>Arm</b>").AddComponent<Limb>() };
        PlayerCamera.main = new GameObject("Camera").AddComponent<PlayerCamera>();
        PlayerCamera.main.body = b;
        return b;
    }

    /// <summary>
    /// Runs nothing, so the log holds only what the terminal writes on its own between start and
    /// quit.
    /// </summary>
    static void Idle() { }

    [Fact]
    public void TerminalOpensFromTheSettingWithItsHeader()
    {
        string log = Play(nameof(Idle));
        Assert.Contains("[TERMINAL] CU Cheats 1.9.1 terminal.", log);
        Assert.Matches(@"\[SYSTEM\] Game .* \| Unity .* \| BepInEx .* \| Harmony 2\.4\.3.*\n +OS .*\n +CPU .*\n +GPU .*\n +Screen .*\n +Game folder .*cucheats-", log);
        // With the setting off, no log file is written at all.
        Assert.Null(Play(nameof(Idle), false));
    }

    static void Toggle()
    {
        for (int i = 0; i < 3000; i++) Debug.Log("line " + i);
        Plugin.ShowTerminal.Value = false;
        // The loader set Paths in this process, so this reads the same log file the terminal
        // writes.
        string[] closed = File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "CUCheats_terminal.log"));
        Assert.Equal(3000, closed.Count(l => l.Contains("[UNITY:Log] line ")));
        Assert.EndsWith("[TERMINAL] Terminal closed", closed.Last());
        Plugin.ShowTerminal.Value = true;
        Debug.Log("reopened");
    }

    [Fact]
    public void TogglingTheSettingClosesAndReopens()
    {
        string log = Play(nameof(Toggle));
        // After reopening, the file starts over: the 3000 earlier lines are gone, while the header
        // and the new line appear.
        Assert.DoesNotContain("line 0", log);
        Assert.Contains("[TERMINAL] CU Cheats 1.9.1 terminal.", log);
        Assert.Contains("[UNITY:Log] reopened", log);
    }

    static void UnityLog()
    {
        Debug.LogError("boom");
        Debug.LogWarning("careful");
    }

    [Fact]
    public void UnityLogShowsOnceWithTheStackOfErrors()
    {
        string log = Play(nameof(UnityLog));
        Assert.Matches(@"\[UNITY:Error\] boom\n +at TerminalTests\.UnityLog\(\)", log);
        // The stub loader also forwards every Unity message to the BepInEx listeners through a
        // source named Unity Log. These checks require one line per message and no line naming
        // that source.
        Assert.Single(Lines(log), l => l.Contains("boom"));
        // The warning's next line starts with a digit, so no stack is printed under a warning.
        Assert.Matches(@"\[UNITY:Warning\] careful\n\d", log);
        Assert.DoesNotContain("Unity Log", log);
    }

    static void OtherMod() { BepInEx.Logging.Logger.CreateLogSource("OtherMod").LogWarning("odd"); }

    [Fact]
    public void BepInExLogShowsWithItsSource()
    {
        Assert.Contains("[BEPINEX:OtherMod:Warning] odd", Play(nameof(OtherMod)));
    }

    static void Scenes()
    {
        SceneManager.LoadScene("Menu");
        SceneManager.LoadScene("Level");
        Host.Focus(false);
        Host.LowMemory();
    }

    static void OpenAfterScene()
    {
        SceneManager.LoadScene("Menu");
        Plugin.ShowTerminal.Value = true;
    }

    [Fact]
    public void ScenesAndApplicationEventsShowWithTheInventoryOnce()
    {
        string log = Play(nameof(Scenes));
        Assert.Matches(@"\[SCENE\] Loaded 'Menu' \(Single, build index 0, 0 root objects\)\n.*\[PLUGINS\] 1 loaded:\n"
            + @" +CUCheats 1\.9\.1  \[CUCheats\]  CUCheats\.dll\n.*\[HARMONY\] 0 patched methods:\n.*\[CHEATS\] ON: none\n", log);
        // The plugin inventory appears once, at the first scene load, and a second scene load does
        // not repeat it.
        Assert.Single(Lines(log), l => l.Contains("[PLUGINS]"));
        Assert.Contains("[SCENE] Unloaded 'Menu'", log);
        Assert.Contains("[SCENE] Active scene 'Menu' -> 'Level'", log);
        Assert.Contains("[SCENE] Loaded 'Level' (Single, build index 1", log);
        Assert.Contains("[SYSTEM] Game window lost focus", log);
        Assert.Contains("[SYSTEM] Low memory warning from the OS", log);
        Assert.Matches(@"\[SYSTEM\] Game is quitting\n.*\[TERMINAL\] Terminal closed\n$", log);

        string late = Play(nameof(OpenAfterScene), false);
        Assert.Contains("[PLUGINS] 1 loaded:", late);
        // With the terminal turned on only after the menu has loaded, the inventory is still
        // printed and the waiting hint never appears.
        Assert.DoesNotContain("print once the main menu has loaded", late);
    }

    static void Status()
    {
        Body b = Player();
        b.alive = false;
        b.limbs[0].broken = true;
        b.limbs[1].dismembered = true;
        // The first cheat in the list is God Mode, which the status line reports as paused because
        // the player is dead.
        Plugin.CheatList[0].Value = true;
        Host.Press(KeyCode.F9);
        // The press is handled only in a frame, so one follows it.
        Host.Frame(0.1f);
    }

    [Fact]
    public void F9PrintsTheStatusWithTheVitals()
    {
        string log = Play(nameof(Status));
        // No scene was loaded in this scenario, so its name is empty.
        Assert.Matches(@"\[STATUS\] -+\n.*\[STATUS\] Scene '' \| time scale 1 \| running\n", log);
        Assert.Contains("[PLAYER] Character 0, DEAD, conscious, God Mode PAUSED (player is dead) | pos 0.0, 0.0 | vel 0.0, 0.0", log);
        Assert.Matches(@"\n +Head +skin +0\.0 muscle +0\.0 .* BROKEN\n +Arm +LOST\n", log);
        Assert.Contains("[CHEATS] ON: God Mode", log);
    }

    static void Watch()
    {
        WorldGeneration.world = new GameObject("World").AddComponent<WorldGeneration>();
        WorldGeneration.world.amountOfLayers = 3;
        Body b = Player();
        Host.Frame(0.3f);
        b.alive = b.conscious = false;
        b.sleeping = true;
        b.slots[0] = new GameObject("Knife").AddComponent<Item>();
        b.slots[0].id = "knife";
        b.limbs[0].bleedAmount = 1f;
        WorldGeneration.world.biomeDepth = 1;
        Time.timeScale = 0.5f;
        // Only 0.1 s has passed since the first check at 0.3 s, which is under a quarter second,
        // so none of these changes may be reported yet. The frames after the marker carry 0.2 s
        // and then 0.3 s more; every change must be reported exactly once across them.
        Host.Frame(0.1f);
        Debug.Log("checked too soon");
        Host.Frame(0.2f);
        Host.Frame(0.3f);
    }

    [Fact]
    public void WatchReportsEachChangeOnceAtMostFourTimesASecond()
    {
        string[] lines = Lines(Play(nameof(Watch)));
        int mark = Array.FindIndex(lines, l => l.Contains("checked too soon"));
        Func<string, bool> isEvent = l => l.Contains("[EVENT] ");
        Func<string, string> text = l => l.Substring(l.IndexOf("[EVENT] ") + 8);
        // The layer reads as biomeDepth plus one over amountOfLayers, so depth 0 gives 1/3 and
        // depth 1 gives 2/3. The question mark appears because no biome titles were set.
        Assert.Equal(new[] { "Now on layer 1/3 - ?", "Player body: Player (character 0)" },
            lines.Take(mark).Where(isEvent).Select(text));
        Assert.Equal(new[] { "Time scale 1 -> 0.5", "Now on layer 2/3 - ?", "PLAYER DIED", "Player lost consciousness",
            "Player fell asleep", "Holding: nothing -> knife", "Limb Head: fine -> bleeding" },
            lines.Skip(mark).Where(isEvent).Select(text));
    }

    static void Repeats()
    {
        // Two identical warnings in a row print as one line. The third, after the errors, prints
        // again, which makes two.
        for (int i = 0; i < 2; i++) Debug.LogWarning("once");
        // Errors carry a stack, so each one prints in full, giving two lines.
        for (int i = 0; i < 2; i++) Debug.LogError("twice");
        Debug.LogWarning("once");
        Debug.LogWarning("first\nsecond\n");
    }

    [Fact]
    public void RepeatedLinesPrintOnceAndBlocksEveryTimeIndented()
    {
        string[] lines = Lines(Play(nameof(Repeats)));
        Assert.Equal(2, lines.Count(l => l.EndsWith("[UNITY:Warning] once")));
        Assert.Equal(2, lines.Count(l => l.EndsWith("[UNITY:Error] twice")));
        int i = Array.FindIndex(lines, l => l.EndsWith("[UNITY:Warning] first"));
        // The second line of a multi-line message is indented to the column where the first line's
        // text starts. The trailing newline adds no empty line, so the quitting notice comes next.
        Assert.Equal(new string(' ', lines[i].IndexOf("first")) + "second", lines[i + 1]);
        Assert.Contains("[SYSTEM] Game is quitting", lines[i + 2]);
    }
}
