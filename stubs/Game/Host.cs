// Stand-in of the host program: the game's start-up of a world on the stand-in engine, and the
// mod loader, which adds a plugin to a GameObject as BepInEx does.
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Host
{
    /// <summary>
    /// Quits any earlier world, then starts one: by default a client that hosts its own world;
    /// with isServer false a client connected to a server (peer 1); with headless a dedicated server.
    /// </summary>
    public static void StartWorld(string configPath, long worldUid = 42, bool isServer = true, bool headless = false)
    {
        Engine.Reset();
        ManualLogSource.Lines.Clear();
        Paths.ConfigPath = configPath;
        Gamepad.current = null;
        PieceManager.Instance = new PieceManager();
        GUIManager.Load(headless);
        Localization.instance = new Localization();
        PlatformPrefs.SetString("language", "English");
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        var game = new GameObject("_GameMain");
        ZNet net = game.AddComponent<ZNet>();
        net.m_isServer = isServer;
        net.m_world.m_uid = worldUid;
        if (!isServer)
        {
            net.m_uid = 2;
            net.m_peers.Add(new ZNetPeer { m_uid = 1 });
        }
        if (headless) return;
        game.AddComponent<MusicMan>();
        game.AddComponent<Menu>();
        game.AddComponent<GameCamera>();
        var player = new GameObject("Player");
        Player.m_localPlayer = player.AddComponent<Player>();
        Player.m_localPlayer.m_name = "Vasya's Fan";
        player.AddComponent<PlayerController>();
    }

    /// <summary>Copies the built plugin and its localization folder to BepInEx/plugins/name/, as a player installs it.</summary>
    public static string InstallPlugin<T>() where T : BaseUnityPlugin
    {
        string built = typeof(T).Assembly.Location;
        string folder = PluginFolder<T>();
        Directory.CreateDirectory(Path.Combine(folder, "localization"));
        File.Copy(built, Path.Combine(folder, Path.GetFileName(built)), true);
        foreach (string file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(built)!, "localization")))
            File.Copy(file, Path.Combine(folder, "localization", Path.GetFileName(file)), true);
        return folder;
    }

    /// <summary>Loads the installed plugin as the loader does: one GameObject, AddComponent of the plugin class.</summary>
    public static T LoadPlugin<T>() where T : BaseUnityPlugin
    {
        BaseUnityPlugin.location = Path.Combine(PluginFolder<T>(), Path.GetFileName(typeof(T).Assembly.Location));
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }

    private static string PluginFolder<T>() =>
        Path.Combine(Path.GetDirectoryName(Paths.ConfigPath)!, "plugins", typeof(T).Assembly.GetName().Name!);

    /// <summary>The game's prefabs come to exist, and Jotunn raises OnVanillaPrefabsAvailable.</summary>
    public static void LoadPrefabs() => new GameObject("_NetScene").AddComponent<ZNetScene>();
}
