/*
 * Collects Unity's log, BepInEx log events, scene and application events, plugin and patch
 * inventories, status snapshots and changes in the player's state into a console window and a
 * plain-text file. Producers on any thread call Line or Block, which stamp, split and enqueue
 * formatted entries under one lock. Open starts a background writer that drains the queue in
 * batches outside the lock, switching the console colour only when it changes. Close waits for
 * that writer before releasing the file and console. Watch is polled repeatedly and compares
 * cached fields with the live game state to emit change events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Microsoft.Win32.SafeHandles;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CUCheats
{
    // A console window of its own for the mod: Unity's log, every BepInEx log event, scene and
    // application events, the loaded plugins and Harmony patches, status snapshots and what the
    // player is doing (Watch below). A plain-text copy goes to CUCheats_terminal.log.
    //
    // Everything goes through one queue and one writer thread, so the game's main thread never waits
    // on the console: if the terminal falls more than 20000 lines behind the oldest lines are dropped
    // and "N lines dropped" goes first. Lines are only queued while the terminal is open.
    internal static class Terminal
    {
        /// <summary>
        /// Cap on queued entries. When Line pushes past it, the oldest entries are dequeued and
        /// counted in dropped. For example, with 20000 queued and a 3-line block arriving, the
        /// three oldest go and dropped grows by 3.
        /// </summary>
        const int MaxQueue = 20000;

        /// <summary>
        /// Same handle value that the SafeFileHandle inside con owns, so it stays valid only until
        /// con is closed. SetConsoleTextAttribute uses it for colours.
        /// </summary>
        static IntPtr conHandle = IntPtr.Zero;
        static StreamWriter con;
        static Thread writer;
        static StreamWriter file;  // plain-text copy in the BepInEx folder

        /// <summary>
        /// Guards queue, dropped and lastText, and is the monitor the writer waits on and producers
        /// pulse.
        /// </summary>
        static readonly object gate = new object();
        static readonly Queue<Entry> queue = new Queue<Entry>();
        /// <summary>
        /// Starts on first use of this class, so stamps count from then, not from Open or game
        /// start.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Matches anything from '&lt;' to the next '&gt;', so rich-text colour tags vanish, but so
        /// would any literal text in angle brackets.
        /// </summary>
        static readonly Regex tags = new Regex("<[^>]+>");
        /// <summary>
        /// Volatile because Unity's threaded log callback and BepInEx listeners read it without
        /// taking the lock.
        /// </summary>
        static volatile bool open;
        /// <summary>
        /// True only when AllocConsole succeeded. It decides whether LockWindow runs and whether
        /// FreeConsole is called on close, so a console the process already had is left alone.
        /// </summary>
        static bool created;
        static bool hooked;
        /// <summary>
        /// Lines discarded since the writer last emptied the queue; the writer resets it after each
        /// batch and Open resets it too.
        /// </summary>
        static int dropped;
        /// <summary>
        /// Holds tag + "\n" + text of the last single-line entry, or null after a multi-line block.
        /// </summary>
        static string lastText;
        /// <summary>
        /// Survives Close and reopen, so a later Open prints the plugin and patch inventory
        /// straight from Header.
        /// </summary>
        static bool sceneSeen;
        /// <summary>
        /// Unscaled time before which Watch returns at once.
        /// </summary>
        static float nextWatch;

        /// <summary>
        /// One fully formatted output line (stamp or indent included) with its colour.
        /// </summary>
        struct Entry { public ConsoleColor Color; public string Text; }

        // --- The console window itself ----------------------------------------------------------------
        // UTF-8 output is forced so non-ASCII item names survive.

        [DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);
        [DllImport("user32.dll")] static extern bool DeleteMenu(IntPtr menu, uint position, uint flags);
        [DllImport("user32.dll")] static extern bool DrawMenuBar(IntPtr hWnd);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool AllocConsole();
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeConsole();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetConsoleTitle(string title);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleOutputCP(uint codePage);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleTextAttribute(IntPtr handle, ushort attributes);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        // Closing a console window kills the process, so the close button is taken off its menu;
        // a null handler makes the process ignore Ctrl+C.
        [DllImport("kernel32.dll")] static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);

        public static bool IsOpen { get { return open; } }
        /// <summary>
        /// Recomputed on each call. Open opens it with append off, so every opening starts a fresh
        /// file.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Paths.BepInExRootPath, "CUCheats_terminal.log"); } }

        // --- Logs -------------------------------------------------------------------------------------

        // Subscribes once to Unity's log, scene and application events and to BepInEx's log listeners.
        public static void Hook()
        {
            // Guard so the handlers below are subscribed only once even if Hook is called again.
            if (hooked) return;
            hooked = true;
            // The threaded variant fires on whichever thread logged, which Line tolerates since it
            // only touches the locked queue.
            Application.logMessageReceivedThreaded += OnUnityLog;
            SceneManager.sceneLoaded += (s, m) =>
            {
                Line(ConsoleColor.Cyan, "SCENE", "Loaded '" + s.name + "' (" + m + ", build index " + s.buildIndex + ", " + s.rootCount + " root objects)");
                // The first scene load prints the inventory only if the terminal is open;
                // otherwise Header prints it on the next Open because sceneSeen is now true.
                if (!sceneSeen) { sceneSeen = true; if (open) Inventory(); } // by now every mod has patched
            };
            SceneManager.sceneUnloaded += s => Line(ConsoleColor.DarkCyan, "SCENE", "Unloaded '" + s.name + "'");
            SceneManager.activeSceneChanged += (a, b) => Line(ConsoleColor.DarkCyan, "SCENE", "Active scene '" + a.name + "' -> '" + b.name + "'");
            Application.lowMemory += () => Line(ConsoleColor.Red, "SYSTEM", "Low memory warning from the OS");
            Application.focusChanged += f => Line(ConsoleColor.DarkGray, "SYSTEM", f ? "Game window focused" : "Game window lost focus");
            // Closing here lets the writer drain the queue into the file before the process exits.
            Application.quitting += () => { Line(ConsoleColor.Cyan, "SYSTEM", "Game is quitting"); Close(); };
            // A failure only loses BepInEx events; Unity's log and the terminal's own lines still
            // arrive.
            try { BepInEx.Logging.Logger.Listeners.Add(new Listener()); }
            catch (Exception e) { Plugin.Log.LogWarning("Terminal: couldn't listen to BepInEx logs: " + e.Message); }
        }

        // Unity's log, from any thread; errors, exceptions and asserts carry their stack trace.
        static void OnUnityLog(string msg, string stack, LogType type)
        {
            // Returns before any formatting while closed; Line would discard the text anyway.
            if (!open) return;
            ConsoleColor c;
            switch (type)
            {
                case LogType.Warning: c = ConsoleColor.Yellow; break;
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert: c = ConsoleColor.Red; break;
                default: c = ConsoleColor.White; break;
            }
            string text = msg ?? "null";
            // Stack traces are added only for the error kinds. TrimEnd removes trailing newlines
            // so no blank indented lines follow.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                if (!string.IsNullOrEmpty(stack)) text += "\n" + stack.TrimEnd();
            // The tag carries the log type name, e.g. "UNITY:Exception".
            Line(c, "UNITY:" + type, text);
        }

        // Maps the hex colours used for log lines onto console colours. Anything else is gray.
        public static ConsoleColor ColorFor(string hex)
        {
            // Exact, case-sensitive comparison: "#FF6B6B" falls through to Gray.
            switch (hex)
            {
                case "#ff6b6b": case "#ff3030": return ConsoleColor.Red;
                case "#ff9a3c": case "#ffaa55": return ConsoleColor.DarkYellow;
                case "#ffd966": return ConsoleColor.Yellow;
                case "#9cff8a": return ConsoleColor.Green;
                case "#7fd4ff": return ConsoleColor.Cyan;
                default: return ConsoleColor.Gray;
            }
        }

        static string Stamp()
        {
            // Hours come from TotalHours, so they keep counting past a day: 26h 3m 4.005s prints
            // "26:03:04.005".
            TimeSpan t = clock.Elapsed;
            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}",
                (int)t.TotalHours, t.Minutes, t.Seconds, t.Milliseconds);
        }

        // Never blocks on the console (the writer thread does that); fine to call from any thread.
        // Multi-line text gets one "[tag]" header and the lines indented under it, so dumps like the
        // status snapshot and the patch list read as one record.
        public static void Line(ConsoleColor color, string tag, string text)
        {
            // Null text is ignored; empty text still queues one entry holding just the prefix.
            if (!open || text == null) return;
            string prefix = Stamp() + " [" + tag + "] ";
            // Spaces as wide as the prefix, so continuation lines line up under the first line's
            // text.
            string pad = new string(' ', prefix.Length);
            // Carriage returns are removed so CRLF text splits into clean lines.
            string[] lines = text.Replace("\r", "").Split('\n');
            lock (gate)
            {
                // Only a single line identical to the previous single line, under the same tag, is
                // skipped. A multi-line block clears lastText, so blocks are never skipped and the
                // line after a block always prints.
                string key = tag + "\n" + text;
                // The key includes the tag, so the same text under a different tag still prints.
                if (lines.Length == 1 && key == lastText) return; // the same line repeated
                lastText = lines.Length == 1 ? key : null;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Only a trailing empty piece of a multi-line text is skipped, so "a\n" yields
                    // one entry while "" still yields one.
                    if (i > 0 && i == lines.Length - 1 && lines[i].Length == 0) continue;
                    queue.Enqueue(new Entry { Color = color, Text = (i == 0 ? prefix : pad) + lines[i] });
                }
                while (queue.Count > MaxQueue) { queue.Dequeue(); dropped++; }
                // Wakes the writer at once; without it the writer would still notice within its
                // 250 ms wait.
                Monitor.Pulse(gate);
            }
        }

        // A multi-line block with its rich-text tags stripped.
        public static void Block(ConsoleColor color, string tag, string text)
        {
            // TrimEnd removes the final newline the StringBuilder dumps end with.
            Line(color, tag, tags.Replace(text, "").TrimEnd());
        }

        // --- Show / hide ------------------------------------------------------------------------------

        public static void Open()
        {
            if (open) return;
            try
            {
                // Returns false when the process already has a console; CreateFile below then
                // opens that existing one's output.
                created = AllocConsole();
                // "CONOUT$" opens the console's screen buffer directly, whatever the process's
                // standard output points at.
                IntPtr h = CreateFile("CONOUT$", 0xC0000000, 3u, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
                // CreateFile signals failure with INVALID_HANDLE_VALUE (-1); zero is rejected as
                // well.
                if (h == IntPtr.Zero || h == new IntPtr(-1)) throw new Exception("no console output handle");
                conHandle = h;
                SetConsoleOutputCP(65001);
                // ownsHandle is true, so the stream owns the handle and closing con closes it.
                var fs = new FileStream(new SafeFileHandle(h, true), FileAccess.Write);
                // UTF8Encoding(false) writes no byte-order mark, so no BOM bytes appear at the
                // start of the output.
                con = new StreamWriter(fs, new UTF8Encoding(false));
                SetConsoleTitle("CU Cheats Terminal - Casualties: Unknown");
                if (created) LockWindow();
            }
            catch (Exception e)
            {
                // The terminal still opens: with con null the writer skips the console and writes
                // only to the file.
                con = null; conHandle = IntPtr.Zero;
                if (created) { try { FreeConsole(); } catch (Exception) { } created = false; }
                Plugin.Log.LogWarning("Terminal: couldn't open a console window (" + e.Message + "). Writing to " + FilePath + " only.");
            }
            // With both console and file failing, lines are still queued and drained but go
            // nowhere.
            try { file = new StreamWriter(FilePath, false, new UTF8Encoding(false)); }
            catch (Exception e) { file = null; Plugin.Log.LogWarning("Terminal: couldn't create " + FilePath + ": " + e.Message); }
            // Clears entries and counts left from an earlier session whose writer didn't finish in
            // time.
            lock (gate) { queue.Clear(); dropped = 0; lastText = null; }
            // Set before the writer starts, because WriterLoop exits immediately if it finds the
            // queue empty and open false.
            open = true;
            // A background thread doesn't keep the process alive at exit.
            writer = new Thread(WriterLoop); writer.IsBackground = true; writer.Name = "CUCheats Terminal";
            writer.Start();
            Header();
            Plugin.Log.LogInfo("Terminal window opened. Copy saved to " + FilePath);
        }

        public static void Close()
        {
            if (!open) return;
            // Queued before open goes false, since Line ignores calls once closed.
            Line(ConsoleColor.Cyan, "TERMINAL", "Terminal closed");
            // PulseAll under the lock wakes the writer so it sees open false, writes what is left
            // and leaves its loop.
            lock (gate) { open = false; Monitor.PulseAll(gate); }
            // Waits at most 2 seconds. The writer rereads file for every line, so file is set to
            // null before it is closed, and the writer stops writing to it. A writer still stuck on
            // the console after the wait may yet use con, so con is then left to it, not flushed
            // or closed here.
            bool ended = writer == null || writer.Join(2000); // let the queue drain so the file keeps every line
            writer = null;
            StreamWriter f = file;
            file = null;
            try { if (f != null) f.Close(); } catch (Exception) { }
            // Colours are reset and the console closed only when the writer is known to have
            // finished with con.
            try { if (con != null && ended) { con.Flush(); SetConsoleTextAttribute(conHandle, 7); con.Close(); } }
            catch (Exception) { }
            con = null; conHandle = IntPtr.Zero;
            // Detaches only from a console this class allocated.
            try { if (created) FreeConsole(); } catch (Exception) { }
            created = false;
        }

        // Only for a console we allocated: ignore Ctrl+C and take Close off the window menu.
        static void LockWindow()
        {
            try
            {
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                IntPtr win = GetConsoleWindow();
                // Without a window handle the menu step is skipped; Ctrl+C is already ignored by
                // then.
                if (win == IntPtr.Zero) return;
                IntPtr menu = GetSystemMenu(win, false);
                if (menu != IntPtr.Zero) DeleteMenu(menu, 0xF060, 0); // SC_CLOSE
                // Redraws the window's menu so the removed Close item takes effect.
                DrawMenuBar(win);
            }
            catch (Exception) { }
        }

        // --- Writer thread ----------------------------------------------------------------------------

        static void WriterLoop()
        {
            // Reused for every batch and cleared at the end of each pass.
            var batch = new List<Entry>();
            // Not a real ConsoleColor, so the first entry always sets the console attribute.
            ConsoleColor current = (ConsoleColor)(-1);
            while (true)
            {
                int lost;
                lock (gate)
                {
                    while (queue.Count == 0 && open) Monitor.Wait(gate, 250);
                    // The writer stops only when closed and empty, so everything queued before
                    // Close gets written if it finishes within Close's wait.
                    if (queue.Count == 0 && !open) break; // closed and drained
                    while (queue.Count > 0) batch.Add(queue.Dequeue());
                    lost = dropped; dropped = 0;
                }
                // Local copy because Close may clear the field meanwhile. After a console write
                // throws, c stays null for the rest of this batch only; the next batch rereads
                // con.
                StreamWriter c = con;
                // The drop notice is stamped when written, not when the lines were lost.
                if (lost > 0)
                    batch.Insert(0, new Entry { Color = ConsoleColor.Red, Text = Stamp() + " [TERMINAL] " +
                        lost + " lines dropped (the terminal couldn't keep up, or text was being selected)" });
                for (int i = 0; i < batch.Count; i++)
                {
                    Entry e = batch[i];
                    if (c != null)
                    {
                        try
                        {
                            // Flushing before a colour change makes buffered text keep the old
                            // colour, since the attribute applies only to later output. The
                            // ConsoleColor value is passed as the attribute word.
                            if (e.Color != current) { c.Flush(); SetConsoleTextAttribute(conHandle, (ushort)e.Color); current = e.Color; }
                            c.WriteLine(e.Text);
                        }
                        catch (Exception) { c = null; }
                    }
                    var f = file;
                    // A failed file write loses only that line; later lines are still attempted.
                    if (f != null) { try { f.WriteLine(e.Text); } catch (Exception) { } }
                }
                // Console and file are flushed once per batch rather than per line.
                try { if (c != null) c.Flush(); } catch (Exception) { }
                var fl = file; try { if (fl != null) fl.Flush(); } catch (Exception) { }
                batch.Clear();
            }
        }

        // --- Dumps ------------------------------------------------------------------------------------

        static void Header()
        {
            ConsoleColor hc = ConsoleColor.Cyan;
            Line(hc, "TERMINAL", "CU Cheats 1.9.1 terminal. Everything the game, BepInEx and the mods log shows here.");
            Line(ConsoleColor.DarkGray, "TERMINAL", "Copy saved to " + FilePath + ". Turn this window off in the F10 menu (ADVANCED). The X button is disabled because closing a console window kills the game.");
            // Versions are read from the loaded BepInEx and Harmony assemblies' names.
            var bepInEx = typeof(Paths).Assembly.GetName();
            var harmony = typeof(Harmony).Assembly.GetName();
            var sb = new StringBuilder();
            sb.Append("Game ").Append(Application.productName).Append(' ').Append(Application.version)
              .Append(" | Unity ").Append(Application.unityVersion)
              .Append(" | BepInEx ").Append(bepInEx.Version).Append(" | Harmony ").Append(harmony.Version).Append('\n');
            sb.Append("OS ").Append(SystemInfo.operatingSystem).Append(" | ").Append(SystemInfo.systemMemorySize).Append(" MB RAM\n");
            sb.Append("CPU ").Append(SystemInfo.processorType).Append(" (").Append(SystemInfo.processorCount).Append(" threads)\n");
            sb.Append("GPU ").Append(SystemInfo.graphicsDeviceName).Append(" (").Append(SystemInfo.graphicsMemorySize)
              .Append(" MB, ").Append(SystemInfo.graphicsDeviceVersion).Append(")\n");
            sb.Append("Screen ").Append(Screen.width).Append('x').Append(Screen.height)
              .Append(" @ ").Append(Screen.currentResolution.refreshRateRatio.value.ToString("0"))
              .Append(" Hz, ").Append(Screen.fullScreenMode).Append(", vSync ").Append(QualitySettings.vSyncCount)
              .Append(", target FPS ").Append(Application.targetFrameRate).Append('\n');
            sb.Append("Game folder ").Append(Paths.GameRootPath);
            Block(hc, "SYSTEM", sb.ToString());
            // Before any scene has loaded, the sceneLoaded handler prints the inventory later
            // instead.
            if (sceneSeen) Inventory();
            else Line(ConsoleColor.DarkGray, "TERMINAL", "The plugin and Harmony patch lists print once the main menu has loaded (other mods are still loading).");
        }

        static void Inventory()
        {
            var sb = new StringBuilder();
            // Entries with no info or metadata are skipped but still counted in the
            // PluginInfos.Count printed below.
            foreach (var kv in Chainloader.PluginInfos)
            {
                PluginInfo pi = kv.Value;
                if (pi == null || pi.Metadata == null) continue;
                string loc = "";
                // If the location can't be read the file name stays empty.
                try { loc = Path.GetFileName(pi.Location); } catch (Exception) { }
                sb.Append(pi.Metadata.Name).Append(' ').Append(pi.Metadata.Version)
                  .Append("  [").Append(pi.Metadata.GUID).Append("]  ").Append(loc).Append('\n');
            }
            Block(ConsoleColor.Cyan, "PLUGINS", Chainloader.PluginInfos.Count + " loaded:\n" + sb);

            // Reuses the builder for the patch list.
            sb.Length = 0;
            int n = 0;
            try
            {
                // Lists methods patched by every Harmony instance in the process, not only this
                // mod's.
                foreach (MethodBase m in Harmony.GetAllPatchedMethods())
                {
                    Patches p = Harmony.GetPatchInfo(m);
                    // Methods with no patch info are neither listed nor counted in n.
                    if (p == null) continue;
                    n++;
                    // "?" stands in when a method has no declaring type. Owners are the Harmony
                    // IDs that patched it.
                    sb.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name)
                      .Append("  <- ").Append(string.Join(", ", new List<string>(p.Owners).ToArray()))
                      .Append("  (pre ").Append(p.Prefixes.Count).Append(", post ").Append(p.Postfixes.Count)
                      .Append(", trans ").Append(p.Transpilers.Count).Append(", fin ").Append(p.Finalizers.Count).Append(")\n");
                }
            }
            catch (Exception e) { sb.Append("couldn't list patches: ").Append(e.Message); }
            // After an exception the partial list is kept with the error appended, and n counts
            // only the methods listed before it.
            Block(ConsoleColor.DarkCyan, "HARMONY", n + " patched methods:\n" + sb);
            Block(ConsoleColor.Green, "CHEATS", CheatStates());
        }

        /// <summary>
        /// Lists the keys of enabled entries from both config lists in their list order, printing
        /// "none" for an empty group. "0.##" trims zeros: 2 prints "2", 1.25 prints "1.25".
        /// </summary>
        public static string CheatStates()
        {
            var names = new List<string>();
            foreach (ConfigEntry<bool> e in Plugin.CheatList) if (e.Value) names.Add(e.Definition.Key);
            var modes = new List<string>();
            foreach (ConfigEntry<bool> e in Plugin.ChallengeList) if (e.Value) modes.Add(e.Definition.Key);
            return "ON: " + (names.Count == 0 ? "none" : string.Join(", ", names.ToArray()))
                 + "\nChallenges: " + (modes.Count == 0 ? "none" : string.Join(", ", modes.ToArray()))
                 + "\nGame speed x" + Plugin.GameSpeed.ToString("0.##") + ", camera zoom x" + Plugin.CameraZoom.ToString("0.##");
        }

        // Prints a status snapshot, the player's vitals and the cheat states.
        public static void Status(string snapshot)
        {
            // Skipped while closed so the vitals text isn't built for nothing.
            if (!open) return;
            Line(ConsoleColor.DarkGray, "STATUS", "------------------------------------------------------------");
            Block(ConsoleColor.Gray, "STATUS", snapshot);
            // Without a camera or body the PLAYER block is left out.
            Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (b != null) Block(ConsoleColor.White, "PLAYER", Vitals(b));
            Block(ConsoleColor.DarkGreen, "CHEATS", CheatStates());
        }

        /// <summary>
        /// One decimal: 37.04 prints "37.0".
        /// </summary>
        static string F(float v) { return v.ToString("0.0"); }
        static string Vitals(Body b)
        {
            var sb = new StringBuilder();
            // The cast drops z, keeping the 2D position.
            var p = (Vector2)b.transform.position;
            // A body without a rigidbody reports zero velocity.
            var v = b.rb != null ? b.rb.velocity : Vector2.zero;
            sb.Append("Character ").Append(b.charType)
              .Append(b.alive ? ", alive" : ", DEAD")
              .Append(b.conscious ? ", conscious" : ", UNCONSCIOUS")
              .Append(b.sleeping ? ", sleeping" : "")
              .Append(Plugin.Paused(b) ? ", God Mode PAUSED (" + Plugin.PauseReason + ")" : "")
              .Append(" | pos ").Append(F(p.x)).Append(", ").Append(F(p.y))
              .Append(" | vel ").Append(F(v.x)).Append(", ").Append(F(v.y)).Append('\n');

            sb.Append("Brain ").Append(F(b.brainHealth))
              .Append(" | consciousness ").Append(F(b.consciousness))
              .Append(" | blood ").Append(F(b.bloodVolume))
              .Append(" | oxygen ").Append(F(b.bloodOxygen))
              .Append(" | BP ").Append(F(b.bloodPressure))
              .Append(" | HR ").Append(F(b.heartRate))
              .Append(" | fibrillation ").Append(F(b.fibrillationProgress))
              .Append(" | embolism ").Append(b.hasPulmonaryEmbolism).Append('\n');
            sb.Append("Shock ").Append(F(b.shock))
              .Append(" | pain shock ").Append(F(b.painShock))
              .Append(" | internal bleed ").Append(F(b.internalBleeding))
              .Append(" | hemothorax ").Append(F(b.hemothorax))
              .Append(" | septic ").Append(F(b.septicShock))
              .Append(" | stroke ").Append(F(b.strokeAmount))
              .Append(" | bleed speed ").Append(b.totalBleedSpeed.ToString("0.000")).Append('\n');
            sb.Append("Sickness ").Append(F(b.sicknessAmount))
              .Append(" | radiation ").Append(F(b.radiationSickness))
              .Append(" | venom ").Append(F(b.venomCurrent))
              .Append(" | barotrauma ").Append(F(b.barotrauma))
              .Append(" | temp ").Append(F(b.temperature)).Append("C")
              .Append(" | hearing loss ").Append(F(b.hearingLoss)).Append('\n');
            sb.Append("Hunger ").Append(F(b.hunger))
              .Append(" | thirst ").Append(F(b.thirst))
              .Append(" | energy ").Append(F(b.energy))
              .Append(" | stamina ").Append(F(b.stamina))
              .Append(" | mood ").Append(F(b.totalHappiness)).Append(" (base ").Append(F(b.happiness)).Append(")")
              .Append(" | trauma ").Append(F(b.traumaAmount)).Append('\n');

            Limb[] limbs = b.limbs;
            if (limbs != null)
                for (int i = 0; i < limbs.Length; i++)
                {
                    Limb l = limbs[i];
                    if (l == null) continue;
                    // Padding to 14 keeps columns aligned; longer names are not cut and shift the
                    // row.
                    sb.Append("  ").Append(l.gameObject.name.PadRight(14));
                    // A dismembered limb prints LOST and none of its other values.
                    if (l.dismembered) { sb.Append("LOST\n"); continue; }
                    // PadLeft(5) right-aligns the numbers, e.g. "100.0" and "  5.0".
                    sb.Append(" skin ").Append(F(l.skinHealth).PadLeft(5))
                      .Append(" muscle ").Append(F(l.muscleHealth).PadLeft(5))
                      .Append(" bleed ").Append(l.bleedAmount.ToString("0.00"))
                      .Append(" pain ").Append(F(l.pain))
                      .Append(" infection ").Append(F(l.infectionAmount))
                      .Append(" shrapnel ").Append(l.shrapnel)
                      .Append(LimbFlags(l)).Append('\n');
                }
            return sb.ToString();
        }

        /// <summary>
        /// Each set flag adds a leading space; the result is empty when none is set.
        /// </summary>
        static string LimbFlags(Limb l)
        {
            string s = "";
            if (l.broken) s += " BROKEN";
            if (l.dislocated) s += " DISLOCATED";
            if (l.infected) s += " INFECTED";
            return s;
        }

        /// <summary>
        /// Short state text that Watch compares between polls. "lost" overrides everything;
        /// bleeding counts above 0.1. A broken limb bleeding 0.5 gives "broken bleeding"; no flags
        /// and bleed 0.05 gives "fine"; a null limb gives "".
        /// </summary>
        static string LimbState(Limb l)
        {
            if (l == null) return "";
            if (l.dismembered) return "lost";
            string s = LimbFlags(l).Trim().ToLowerInvariant();
            if (l.bleedAmount > 0.1f) s += (s.Length > 0 ? " " : "") + "bleeding";
            return s.Length > 0 ? s : "fine";
        }

        // Checked at most four times a second: reports changes in time scale, pause, layer, player body,
        // life state, held item and limbs. Limbs compare the derived state text, not the raw values.
        static int wLayer = -1;
        /// <summary>
        /// -1 marks "not seen yet", so the first Watch only records the time scale. wLayer likewise
        /// starts at -1, the same value used for "no world", so nothing prints until a world
        /// exists.
        /// </summary>
        static float wTimeScale = -1f;
        /// <summary>
        /// The body the fields below describe; they are re-baselined whenever it changes.
        /// </summary>
        static Body wBody;
        static bool wAlive;
        static bool wConscious;
        static bool wSleeping;
        static bool wPaused;
        static string wHeld;
        /// <summary>
        /// Null until a limb baseline exists for the current body; also decides whether "Player
        /// body gone" is printed.
        /// </summary>
        static string[] wLimbs;

        public static void Watch()
        {
            // Unscaled time keeps the throttle running while the game is paused or the time scale
            // is zero.
            if (!open || Time.unscaledTime < nextWatch) return;
            nextWatch = Time.unscaledTime + 0.25f;
            ConsoleColor ec = ConsoleColor.Magenta;

            if (Time.timeScale != wTimeScale)
            {
                if (wTimeScale >= 0f) Line(ec, "EVENT", "Time scale " + wTimeScale.ToString("0.##") + " -> " + Time.timeScale.ToString("0.##"));
                wTimeScale = Time.timeScale;
            }
            // wPaused starts false, so a game already paused at the first poll prints "Game
            // paused".
            if (PauseHandler.paused != wPaused)
            {
                wPaused = PauseHandler.paused;
                Line(ec, "EVENT", wPaused ? "Game paused" : "Game unpaused");
            }
            WorldGeneration world = WorldGeneration.world;
            // Leaving a world sets wLayer back to -1 without printing anything.
            int d = world != null ? world.biomeDepth : -1;
            if (d != wLayer)
            {
                wLayer = d;
                if (world != null)
                {
                    // Falls back to "?" if the titles array is missing or the depth is out of
                    // range.
                    string title = world.biomeTitles != null && d >= 0 && d < world.biomeTitles.Length
                        ? world.biomeTitles[d] : "?";
                    // The layer is shown 1-based: depth 0 prints "layer 1/N".
                    Line(ec, "EVENT", "Now on layer " + (d + 1) + "/" + world.amountOfLayers + " - " + title +
                        (world.endlessLoops > 0 ? " (loop " + world.endlessLoops + ")" : ""));
                }
            }

            Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (b != wBody)
            {
                wBody = b;
                // Switching bodies prints the new body. "gone" prints only if the previous body
                // had reached a limb baseline.
                if (b != null) Line(ec, "EVENT", "Player body: " + b.gameObject.name + " (character " + b.charType + ")");
                else if (wLimbs != null) Line(ec, "EVENT", "Player body gone");
                wLimbs = null;
                if (b == null) return;
                // The new body's states become the baseline, so a switch doesn't report deaths or
                // wake-ups.
                wAlive = b.alive; wConscious = b.conscious; wSleeping = b.sleeping; wHeld = Held(b);
            }
            if (b == null) return;

            if (b.alive != wAlive) { wAlive = b.alive; Line(wAlive ? ec : ConsoleColor.Red, "EVENT", wAlive ? "Player is alive again" : "PLAYER DIED"); }
            if (b.conscious != wConscious) { wConscious = b.conscious; Line(ec, "EVENT", wConscious ? "Player woke up / regained consciousness" : "Player lost consciousness"); }
            if (b.sleeping != wSleeping) { wSleeping = b.sleeping; Line(ec, "EVENT", wSleeping ? "Player fell asleep" : "Player stopped sleeping"); }
            string held = Held(b);
            // A GetItem failure shows up as "?", so a throw can itself register as a change.
            if (held != wHeld) { Line(ec, "EVENT", "Holding: " + wHeld + " -> " + held); wHeld = held; }

            Limb[] limbs = b.limbs;
            if (limbs == null) return;
            // On a new body or a changed limb count the baseline is recorded silently, so not
            // every limb is reported.
            if (wLimbs == null || wLimbs.Length != limbs.Length)
            {
                wLimbs = new string[limbs.Length];
                for (int i = 0; i < limbs.Length; i++) wLimbs[i] = LimbState(limbs[i]);
                return;
            }
            for (int i = 0; i < limbs.Length; i++)
            {
                string s = LimbState(limbs[i]);
                if (s == wLimbs[i]) continue;
                // A null limb is named by index, e.g. "#3"; the message shows old and new state,
                // like "fine -> broken bleeding".
                Line(ConsoleColor.DarkYellow, "EVENT", "Limb " + (limbs[i] != null ? limbs[i].gameObject.name : "#" + i) + ": " + wLimbs[i] + " -> " + s);
                wLimbs[i] = s;
            }
        }

        static string Held(Body b)
        {
            try
            {
                // Any exception from the lookup yields "?" instead of breaking Watch.
                Item i = b.GetItem(b.handSlot);
                return i != null ? i.id : "nothing";
            }
            catch (Exception) { return "?"; }
        }

        // Mirrors BepInEx log events into the terminal.
        sealed class Listener : ILogListener
        {
            /// <summary>
            /// May be called from any thread; Line copes with that.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (e == null || e.Source == null) return;
                if (e.Source.SourceName == "Unity Log") return; // already shown through OnUnityLog above
                ConsoleColor c = ConsoleColor.Gray;
                // Level is a flag set: Fatal or Error wins over Warning, which wins over Debug;
                // anything else, such as Info, stays gray.
                if ((e.Level & (LogLevel.Fatal | LogLevel.Error)) != 0) c = ConsoleColor.Red;
                else if ((e.Level & LogLevel.Warning) != 0) c = ConsoleColor.Yellow;
                else if ((e.Level & LogLevel.Debug) != 0) c = ConsoleColor.DarkGray;
                // The tag names source and level, e.g. "BEPINEX:<source>:Warning"; null data
                // prints "null".
                Line(c, "BEPINEX:" + e.Source.SourceName + ":" + e.Level, e.Data == null ? "null" : e.Data.ToString());
            }
            /// <summary>
            /// Holds nothing, so there is nothing to release.
            /// </summary>
            public void Dispose() { }
        }
    }
}
