using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CUCheats
{
    // The plugin as BepInEx loads it: its settings, and the terminal started from them.
    [BepInPlugin("CUCheats", "CUCheats", "1.9.1")]
    public class Plugin : BaseUnityPlugin
    {
        public static ManualLogSource Log;
        public static List<ConfigEntry<bool>> CheatList;
        public static List<ConfigEntry<bool>> ChallengeList;
        // The terminal's setting, which the F10 menu (ADVANCED) switches.
        public static ConfigEntry<bool> ShowTerminal;
        public static string PauseReason;
        static ConfigEntry<bool> godMode;
        static ConfigEntry<float> gameSpeed;
        static ConfigEntry<float> cameraZoom;

        public static float GameSpeed { get { return gameSpeed.Value; } }
        public static float CameraZoom { get { return cameraZoom.Value; } }

        // God Mode holds off for a body that is no longer alive.
        public static bool Paused(Body b)
        {
            PauseReason = godMode.Value && !b.alive ? "player is dead" : null;
            return PauseReason != null;
        }

        void Awake()
        {
            Log = Logger;
            godMode = Config.Bind("CHEATS", "God Mode", false, "The player takes no harm.");
            gameSpeed = Config.Bind("CHEATS", "Game Speed", 1f, "Multiplies the game's speed.");
            cameraZoom = Config.Bind("CHEATS", "Camera Zoom", 1f, "Multiplies the camera's zoom.");
            CheatList = new List<ConfigEntry<bool>> { godMode };
            ChallengeList = new List<ConfigEntry<bool>>();
            ShowTerminal = Config.Bind("ADVANCED", "Terminal", false, "Mirrors the game's and BepInEx's logs into a console window and BepInEx/CUCheats_terminal.log.");
            ShowTerminal.SettingChanged += (s, e) => { if (ShowTerminal.Value) Terminal.Open(); else Terminal.Close(); };
            // Hooked even while the terminal is off, so the first scene load is seen.
            Terminal.Hook();
            if (ShowTerminal.Value) Terminal.Open();
        }

        void Update()
        {
            Terminal.Watch();
            if (Input.GetKeyDown(KeyCode.F9))
                Terminal.Status("Scene '" + SceneManager.GetActiveScene().name + "' | time scale " + Time.timeScale.ToString("0.##")
                    + (PauseHandler.paused ? " | paused" : " | running"));
        }
    }
}
