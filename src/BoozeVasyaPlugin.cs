/*
 * Hooks the minigame and its arcade table into the game through BepInEx and Jotunn. Awake
 * registers the table piece once vanilla prefabs exist and attaches the world leaderboard on every
 * instance, including headless servers. Only when a GUI exists does it bind config, create score
 * storage, the minigame manager and Harmony patches. Update toggles the minigame on the hotkey and
 * pumps the manager each frame. OpenGame is the entry point shared by the hotkey and the table.
 * OnDestroy unsubscribes, disposes and unpatches, then releases the static assets held by the
 * arcade classes.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BoozeVasya.Core;
using BoozeVasya.Integration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BoozeVasya
{
    [BepInPlugin(Guid, "BoozeVasya", "0.3.12")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class BoozeVasyaPlugin : BaseUnityPlugin
    {
        public const string Guid = "torrorex.boozevasya";
        public static BoozeVasyaPlugin? Instance { get; private set; }
        public static MinigameManager? Manager { get; private set; }

        private ConfigEntry<KeyboardShortcut> openKey = null!;
        private ConfigEntry<float> volume = null!;
        private ScoreManager scores = null!;
        private Harmony? harmony;
        private string assets = null!;

        private void Awake()
        {
            Instance = this;
            // The directory of the plugin DLL; the asset folder and ModText both resolve relative
            // to it.
            string folder = Path.GetDirectoryName(Path.GetFullPath(Info.Location))!;
            assets = Path.Combine(folder, "assets");
            ModText.Initialize(folder);
            // RegisterTable removes itself from this event, so the table is registered at most
            // once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterTable;
            // This runs before the headless check, so a dedicated server also hosts the shared
            // leaderboard.
            gameObject.AddComponent<WorldLeaderboard>().Initialize();

            // On headless builds openKey, volume, scores and Manager stay unset. Because Manager
            // is null, Update and OpenGame return before touching those fields.
            if (GUIManager.IsHeadless())
                return;

            openKey = Config.Bind("General", "OpenKey", new KeyboardShortcut(KeyCode.F8), ModText.Get("bv_config_open_key"));
            volume = Config.Bind("Audio", "Volume", 0.65f,
                new ConfigDescription(ModText.Get("bv_config_volume"), new AcceptableValueRange<float>(0f, 1f)));
            scores = new ScoreManager(new LocalScoreStorage(Path.Combine(Paths.ConfigPath, "BoozeVasya", "best-score.txt")),
                e => Logger.LogWarning($"Score storage: {e.Message}"));
            Manager = new MinigameManager(e => Logger.LogError(e));
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(BoozeVasyaPlugin).Assembly);
            Logger.LogInfo("BoozeVasya ready. Open the minigame with the configured hotkey or build its arcade table with the hammer.");
        }

        private void RegisterTable()
        {
            // The finally block unsubscribes even when Register throws, so a failed registration
            // is not retried on a later event.
            try { ArcadeTable.Register(); }
            catch (Exception e) { Logger.LogError($"Arcade table registration failed: {e}"); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= RegisterTable; }
        }

        /// <summary>
        /// Returns false when there is no manager, as on headless or after OnDestroy. Otherwise it
        /// returns Manager.Open's answer. The session factory reads volume.Value at open time, so a
        /// changed volume applies from the next opening.
        /// </summary>
        public bool OpenGame()
        {
            return Manager != null && Manager.Open(() => new BoozeVasyaSession(
                assets, scores, volume.Value, warning => Logger.LogWarning(warning)));
        }

        private void Update()
        {
            // This is called before the Manager check, so it also runs on headless instances.
            ModText.Refresh();
            if (Manager == null) return;
            // The same key both opens and closes the minigame.
            if (openKey.Value.IsDown())
            {
                if (Manager.IsOpen) Manager.Close();
                else OpenGame();
            }
            Manager.Update();
        }
        private void OnDisable() => Manager?.Close();

        private void OnDestroy()
        {
            // The handler may still be subscribed if vanilla prefabs never became available.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterTable;
            Manager?.Dispose();
            Manager = null;
            harmony?.UnpatchSelf();
            ModText.Dispose();
            ArcadeBackboard.ReleaseAssets();
            ArcadeTableDecor.ReleaseAssets();
            ArcadeTableIcon.Release();
            // Clears the static reference only if it still points at this instance.
            if (Instance == this) Instance = null;
        }
    }
}
