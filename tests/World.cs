using System;
using System.IO;
using System.Linq;
using BoozeVasya;
using BoozeVasya.Integration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plugin and the stand-in host keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoozeVasya.Tests;

/// <summary>A stand-in world in a fresh game folder, with the mod installed; Load starts it as the loader does.</summary>
public sealed class World : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("boozevasya-test-").FullName;
    public string Config => Path.Combine(Folder, "BepInEx", "config");
    public string PluginFolder = "";
    public BoozeVasyaPlugin Plugin = null!;

    public World(bool isServer = true, bool headless = false, bool load = true)
    {
        Host.StartWorld(Config, 42, isServer, headless);
        PluginFolder = Host.InstallPlugin<BoozeVasyaPlugin>();
        if (load) Load();
    }

    public World Load()
    {
        Plugin = Host.LoadPlugin<BoozeVasyaPlugin>();
        Host.LoadPrefabs();
        Engine.Step();
        return this;
    }

    public static bool IsOpen => BoozeVasyaPlugin.Manager?.IsOpen == true;

    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Engine.Step();
    }

    public static void Seconds(double seconds) => Step((int)Math.Round(seconds * 60));

    public static void Tap(KeyCode key)
    {
        Input.Hold(key);
        Engine.Step();
        Input.Release(key);
    }

    public static string Label(string name) =>
        GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().FirstOrDefault(t => t.name == name)?.text ?? "";

    /// <summary>Opens the overlay and plays runs until one ends above zero (beer can sink a run below); its score.</summary>
    public static int PlayRun()
    {
        if (!IsOpen) Tap(KeyCode.F8);
        for (int run = 0; run < 20; run++)
        {
            Seconds(2.2);
            Tap(KeyCode.Return);
            for (int i = 0; i < 60 * 600 && Label("Message") != "Game over"; i++) Engine.Step();
            Assert.Equal("Game over", Label("Message"));
            if (int.Parse(Label("Score")) > 0) return int.Parse(Label("Score"));
        }
        throw new Xunit.Sdk.XunitException("No run ended above zero");
    }

    public static GameObject PlaceTable()
    {
        GameObject table = UnityEngine.Object.Instantiate(PieceManager.Instance.GetPiece(ArcadeTable.PrefabName)!.PiecePrefab);
        Seconds(.5);
        return table;
    }

    public void Dispose()
    {
        Engine.Reset();
        Directory.Delete(Folder, true);
    }
}
