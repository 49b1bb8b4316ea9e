// The game with BepInEx in it, doing the host's part only: it installs the built plugin into a game
// folder as a user does, starts the loader, and plays a short session through the stand-ins.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static void Main(string[] args)
    {
        // The game folder is the first argument, or "game" under the working directory, made
        // absolute so every later path is built from it.
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        string plugins = Path.Combine(game, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        // The built plugin is taken from the plugin folder beside this program; overwrite is on,
        // so running again into the same game folder replaces the copy instead of failing.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "plugin", "CUCheats.dll"), Path.Combine(plugins, "CUCheats.dll"), true);
        // This must follow the copy, because the loader scans BepInEx/plugins once here and loads
        // every plugin found.
        Chainloader.Start(game);

        SceneManager.LoadScene("MainMenu");
        Play(1f);
        SceneManager.LoadScene("Game");
        WorldGeneration world = new GameObject("World").AddComponent<WorldGeneration>();
        world.amountOfLayers = 3;
        world.biomeTitles = new[] { "Surface", "Caves", "Depths" };
        // The world has three layers with a title each, and it is published through the static
        // field so code that looks up the current world finds it.
        WorldGeneration.world = world;
        Body body = new GameObject("Player").AddComponent<Body>();
        body.alive = body.conscious = true;
        body.rb = body.gameObject.AddComponent<Rigidbody2D>();
        body.transform.position = new Vector3(12f, -3f, 0f);
        body.brainHealth = body.consciousness = body.bloodVolume = body.bloodOxygen = 100f;
        body.bloodPressure = 120f; body.heartRate = 70f; body.temperature = 36.6f;
        body.hunger = body.thirst = body.energy = body.stamina = body.happiness = body.totalHappiness = 100f;
        body.limbs = new[] { Limb("Head"), Limb("Torso"), Limb("LeftArm"), Limb("RightArm"), Limb("LeftLeg"), Limb("RightLeg") };
        // Two hand slots, both empty until a knife is put in the first one later in the session.
        body.slots = new Item[2];
        PlayerCamera.main = new GameObject("Main Camera").AddComponent<PlayerCamera>();
        PlayerCamera.main.body = body;
        Play(1f);

        // The window loses focus and then regains it, so both focus changes happen in one session.
        Host.Focus(false);
        Host.Focus(true);
        body.slots[0] = new GameObject("Knife").AddComponent<Item>();
        body.slots[0].id = "knife";
        Play(0.5f);
        // The third limb, RightArm, is broken and set bleeding while the body starts moving
        // sideways.
        body.limbs[2].broken = true;
        body.limbs[2].bleedAmount = 0.8f;
        body.rb.velocity = new Vector2(2f, 0f);
        Play(0.5f);
        // The game is paused both ways: the pause flag is set and time is frozen, then both are
        // restored together.
        PauseHandler.paused = true;
        Time.timeScale = 0f;
        Play(0.5f);
        PauseHandler.paused = false;
        Time.timeScale = 1f;
        Play(0.5f);
        // The player moves from the first layer to the second.
        world.biomeDepth = 1;
        Play(0.5f);
        Debug.LogError("NullReferenceException in a mod's update");
        // The F9 press comes right after a logged error, and the short play that follows gives a
        // frame in which the key is seen.
        Host.Press(KeyCode.F9);
        Play(0.1f);
        Application.Quit();

        // The log is only there when the plugin's terminal setting was on; otherwise the player is
        // told which setting to change.
        string log = Path.Combine(game, "BepInEx", "CUCheats_terminal.log");
        Console.WriteLine(File.Exists(log) ? "Terminal log: " + log
            : "No terminal log: set Terminal = true under [ADVANCED] in " + Path.Combine(game, "BepInEx", "config", "CUCheats.cfg"));
    }

    static Limb Limb(string name)
    {
        // Skin and muscle start at full health; every other limb field keeps its default of false
        // or zero.
        Limb l = new GameObject(name).AddComponent<Limb>();
        l.skinHealth = l.muscleHealth = 100f;
        return l;
    }

    // Frames of 50 ms for the given time.
    static void Play(float seconds)
    {
        // The loop compares a running float sum against the target, so 0.5 s gives ten frames or,
        // when rounding leaves the sum just under, eleven.
        for (float t = 0f; t < seconds; t += 0.05f) Host.Frame(0.05f);
    }
}
