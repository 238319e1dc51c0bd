// Stand-in of the Jotunn mod library (Jotunn and its sub-namespaces): pieces, prefabs, the GUI
// containers and input blocking, localization events and logging.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new("Jotunn");
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, while Jotunn uses them to check on connection that both
        /// machines run the mod in matching versions.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public string Item { get; }
        public int Amount { get; }

        public RequirementConfig(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    public sealed class PieceConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public Sprite? Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        private static GameObject? container;
        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }

        /// <summary>Copies the vanilla prefab baseName under the name name, kept under an inactive object.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            if (!container)
            {
                container = new GameObject("_JotunnPrefabs");
                container!.SetActive(false);
            }
            PiecePrefab = UnityEngine.Object.Instantiate(Managers.PrefabManager.Instance.GetPrefab(baseName)
                ?? throw new ArgumentException("No vanilla prefab " + baseName));
            PiecePrefab.name = name;
            PiecePrefab.transform.SetParent(container!.transform, false);
            // The config is only stored here, while Jotunn's CustomPiece applies its name,
            // requirements and piece table to the prefab's piece.
            PieceConfig = config;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action? OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject? GetPrefab(string name) => ZNetScene.instance ? ZNetScene.instance!.GetPrefab(name) : null;
    }

    public sealed class PieceManager
    {
        private readonly Dictionary<string, CustomPiece> pieces = new();
        public static PieceManager Instance { get; internal set; } = new();
        public void AddPiece(CustomPiece customPiece) => pieces[customPiece.PiecePrefab.name] = customPiece;
        /// <summary>Host: the registered piece, to place it in the world.</summary>
        public CustomPiece? GetPiece(string pieceName) => pieces.GetValueOrDefault(pieceName);
    }

    public sealed class GUIManager
    {
        private static bool InputBlocked;
        private static bool headless;
        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront { get; private set; } = null!;
        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifLibre-Bold" };

        public static bool IsHeadless() => headless;
        /// <summary>
        /// Only a flag is stored here, while Jotunn's BlockInput also stops the player's movement
        /// and camera input while it is set.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;

        /// <summary>Host: the game's GUI scene is loaded; a headless server has no GUI.</summary>
        internal static void Load(bool isHeadless)
        {
            headless = isHeadless;
            InputBlocked = false;
            CustomGUIFront = null!;
            if (isHeadless) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            ((RectTransform)CustomGUIFront.transform).sizeDelta = new Vector2(1920f, 1080f);
        }
    }

    public static class LocalizationManager
    {
#pragma warning disable CS0067 // raised when mods add translations, which no stand-in does
        public static event Action? OnLocalizationAdded;
#pragma warning restore CS0067
    }
}
