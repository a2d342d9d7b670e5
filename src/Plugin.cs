/*
 * Entry point loaded by BepInEx. Awake stores the logger, binds the config entries and applies
 * each Harmony patch class on its own. Every frame, Update drives StatsSync.Tick and the stats
 * window's hotkey, and OnGUI draws the window. Quitting or unloading saves the world's stats
 * before the patches are removed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BuildStats
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "obderen.buildstats";
        public const string Name = "BuildStats";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<bool> CountCrafting;

        private Harmony _harmony;
        /// <summary>
        /// Set after the first Tick failure, so that error is logged only once for the plugin's
        /// lifetime.
        /// </summary>
        private bool _syncFailed;

        private void Awake()
        {
            Log = Logger;
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F7, "Key that opens and closes the stats window.");
            CountCrafting = Config.Bind("General", "CountCrafting", true,
                "Also count materials used at crafting stations (tools, weapons, armor, food, upgrades). Applies to what this player sends; the server keeps whatever it receives.");

            // Patches are applied one class at a time, and a class that cannot be hooked
            // (a private method renamed in a game update is the usual way) switches its
            // own part off rather than taking the mod, or the game, down with it.
            _harmony = new Harmony(Guid);
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                // Only classes carrying a HarmonyPatch attribute are patched; the rest of the
                // assembly is skipped.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    Log.LogError($"BuildStats: could not hook {type.Name} (game update?); that part is disabled. {e.Message}");
                }
            }
            Log.LogInfo($"BuildStats {Version} loaded");
        }

        private void Update()
        {
            // Tick is still called every frame after a failure; only the logging is limited to the
            // first one.
            try
            {
                StatsSync.Tick();
            }
            catch (Exception e)
            {
                if (!_syncFailed)
                {
                    Log.LogError($"Stats sync failed: {e}"); // once, not every frame
                }
                _syncFailed = true;
            }
            Guard.Run("the stats window hotkey", StatsWindow.Tick);
        }

        private void OnGUI()
        {
            Guard.Run("drawing the stats window", StatsWindow.Draw);
        }

        private void OnApplicationQuit()
        {
            // SaveNow returns early when nothing is unsaved, so when this and OnDestroy both run
            // after a successful save, the file is written once.
            StatsSync.SaveNow();
        }

        private void OnDestroy()
        {
            StatsSync.SaveNow();
            // Removes only the patches registered under this mod's id.
            _harmony?.UnpatchAll(Guid);
        }
    }
}
