/*
 * End-to-end tests of the mod's jobs as a player meets them. Each test builds a World in a using
 * block, loads the plugin through it, drives keys with World.Tap and Input.Hold and time with
 * World.Step and World.Seconds, then checks overlay labels and images, files under world.Config,
 * Harmony patch owners, logged lines and sent RPCs. The three helpers read shared game state:
 * GUIManager's non-public InputBlocked flag, the music source and the audio sources under the
 * front GUI.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using BoozeVasya.Core;
using BoozeVasya.Integration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BoozeVasya.Tests;

/// <summary>One test a job of the mod, as a player meets it.</summary>
public class JobTests
{
    /// <summary>
    /// Reads the non-public static field by reflection; if the field is missing this ends in a
    /// NullReferenceException.
    /// </summary>
    internal static bool InputBlocked =>
        (bool)typeof(GUIManager).GetField("InputBlocked", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    internal static AudioSource Music => MusicMan.instance!.GetComponent<AudioSource>();

    internal static AudioSource[] Sounds => GUIManager.CustomGUIFront.GetComponentsInChildren<AudioSource>();

    [Fact]
    public void LoadSetsUpConfigPatchesAndOnAServerOnlyTheTableAndLeaderboard()
    {
        // A normal world writes the default config, logs readiness and patches Player.TakeInput
        // under the plugin's Guid.
        using (var world = new World())
        {
            string config = File.ReadAllText(Path.Combine(world.Config, BoozeVasyaPlugin.Guid + ".cfg"));
            Assert.Contains("[General]", config);
            Assert.Contains("OpenKey = F8", config);
            Assert.Contains("Volume = 0.65", config);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("[Info") && l.Contains("BoozeVasya ready"));
            Assert.Contains(BoozeVasyaPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TakeInput"))!.Owners);
        }
        // A headless server registers the table piece and the leaderboard but gets no overlay
        // manager, no config file and no reaction to F8.
        using (var server = new World(headless: true))
        {
            Assert.Null(BoozeVasyaPlugin.Manager);
            Assert.NotNull(PieceManager.Instance.GetPiece(ArcadeTable.PrefabName));
            Assert.NotNull(WorldLeaderboard.Instance);
            Assert.False(File.Exists(Path.Combine(server.Config, BoozeVasyaPlugin.Guid + ".cfg")));
            World.Tap(KeyCode.F8);
            Assert.Null(BoozeVasyaPlugin.Manager);
        }
    }

    [Fact]
    public void OpenKeyOpensOverlayThatFreezesTheGameUntilClosed()
    {
        using var world = new World();
        var camera = MusicMan.instance!.GetComponent<GameCamera>();
        Player player = Player.m_localPlayer!;
        // Mouse motion is set so a frozen camera yaw can be told from a turning one.
        camera.m_mouseX = 1;
        World.Tap(KeyCode.F8);
        Assert.True(World.IsOpen);
        Assert.Contains(GUIManager.CustomGUIFront.transform.Find("BoozeVasya.Overlay").GetComponentsInChildren<Text>(), t => t.name == "Score");
        Assert.True(InputBlocked);
        Assert.True(Music.mute);
        // W is held for five steps while open: the player must not move nor the camera turn.
        Input.Hold(KeyCode.W);
        float yaw = camera.m_yaw;
        World.Step(5);
        Assert.Equal(0, player.m_moveDir.z);
        Assert.Equal(yaw, camera.m_yaw);
        Input.Release(KeyCode.W);

        // Closing restores input and music and removes the overlay; W and mouse motion then act
        // again.
        World.Tap(KeyCode.F8);
        Assert.False(World.IsOpen);
        Assert.False(InputBlocked);
        Assert.False(Music.mute);
        Assert.Null(GUIManager.CustomGUIFront.transform.Find("BoozeVasya.Overlay"));
        Input.Hold(KeyCode.W);
        World.Step();
        Assert.Equal(1, player.m_moveDir.z);
        Assert.NotEqual(yaw, camera.m_yaw);
    }

    [Fact]
    public void RunPlaysFromStartToGameOverOnTheOverlay()
    {
        using var world = new World();
        World.Tap(KeyCode.F8);
        Assert.Equal("Booze Vasya", World.Label("Message"));
        Assert.Equal("Start", World.Label("StartText"));
        World.Tap(KeyCode.Return);
        Assert.Equal("Get ready!", World.Label("Message"));
        Transform board = GUIManager.CustomGUIFront.transform.Find("BoozeVasya.Overlay/Field");
        // Vasya can already move during Get ready: 0.3 s of D puts him between x 300 and 400.
        Input.Hold(KeyCode.D);
        World.Seconds(.3);
        Input.Release(KeyCode.D);
        Assert.InRange(board.Find("Vasya").GetComponent<RectTransform>().anchoredPosition.x, 300, 400);
        // At 3.6 s the two seconds of Get ready are over, so the message is empty and Vasya shown.
        World.Seconds(3.3);
        Assert.Equal("", World.Label("Message"));
        Assert.True(board.Find("Vasya").GetComponent<Image>().enabled);
        // The beer of second 1.5 cannot have reached Vasya away from the edges yet.
        Assert.Contains(board.GetComponentsInChildren<Image>(), i => i.name.StartsWith("Projectile_"));
        World.Seconds(2);
        // Three spaces separate best and sobriety; the sobriety is the label's last word.
        Assert.StartsWith("Best: 0   Sobriety: ", World.Label("Best"));
        int sobriety = int.Parse(World.Label("Best").Split(' ').Last());
        // The intoxication tint gains 0.196 alpha per lost point: sobriety 3 gives 0.392, sobriety
        // 0 gives 0.98.
        Assert.Equal((5 - sobriety) * 0.196f, board.Find("Intoxication").GetComponent<Image>().color.a, 3);

        // PlayRun returns the run's score; the finished run leaves beer-drop vertices, a rescaled
        // and hidden Vasya and no projectiles.
        int score = World.PlayRun();
        Assert.Equal($"Best: {score}   Sobriety: 0", World.Label("Best"));
        Assert.NotEmpty(board.Find("PickupEffects/BeerDrops").GetComponent<PickupParticleGraphic>().mesh!.positions);
        Assert.NotEqual(1f, board.Find("Vasya").localScale.x);
        Assert.DoesNotContain(board.GetComponentsInChildren<Image>(), i => i.name.StartsWith("Projectile_"));
        Assert.False(board.Find("Vasya").GetComponent<Image>().enabled);
    }

    [Fact]
    public void SoundsLoadFromTheCacheAndPlayWithTheRun()
    {
        using var world = new World();
        World.Tap(KeyCode.F8);
        World.Step();
        // One step after opening, four sources have clips, all at the default volume.
        Assert.Equal(4, Sounds.Count(s => s.clip));
        Assert.All(Sounds, s => Assert.Equal(0.65f, s.volume));
        string cache = Path.Combine(world.Config, "BoozeVasya", "cache", "audio");
        // Cache files are named by sound then a dash; only that prefix is checked.
        Assert.Equal(new[] { "bite", "gameover", "gulp", "music" },
            Directory.GetFiles(cache).Select(f => Path.GetFileName(f).Split('-')[0]).OrderBy(n => n));
        World.Tap(KeyCode.Return);
        // The only looping source is the music, playing from Return until game over.
        AudioSource music = Sounds.Single(s => s.loop);
        Assert.True(music.isPlaying);
        World.PlayRun();
        Assert.False(music.isPlaying);
        // At game over its sound plays, and a gulp or a bite is playing too.
        Assert.Contains(Sounds, s => s.isPlaying && s.clip!.name.StartsWith("gameover"));
        Assert.Contains(Sounds, s => s.isPlaying && (s.clip!.name.StartsWith("gulp") || s.clip!.name.StartsWith("bite")));
    }

    [Fact]
    public void PersonalBestIsSavedAndShownAfterALaterLoad()
    {
        using var world = new World();
        int score = World.PlayRun();
        // The best is stored as plain digits in best-score.txt under the config folder.
        Assert.Equal(score.ToString(), File.ReadAllText(Path.Combine(world.Config, "BoozeVasya", "best-score.txt")));
        // A fresh start and load show the stored best beside a full sobriety of 5.
        Host.StartWorld(world.Config);
        world.Load();
        World.Tap(KeyCode.F8);
        Assert.Equal($"Best: {score}   Sobriety: 5", World.Label("Best"));
    }

    [Fact]
    public void FinishedRunEntersTheWorldTopThreeSavedAndBroadcast()
    {
        using var world = new World();
        int score = World.PlayRun();
        string file = Path.Combine(world.Config, "BoozeVasya", "world-rankings", "42.scores");
        RankedScore entry = WorldRanking.Decode(File.ReadAllText(file)).Entries[0];
        // The finished run tops the saved ranking under the name Vasya's Fan.
        Assert.Equal(("Vasya's Fan", score), (entry.Name, entry.Score));
        // The state RPC is broadcast as target 0 with the file's exact text.
        Assert.Contains(ZRoutedRpc.instance!.m_sent, c => c.Target == 0 && c.Method == "BV_RankingState_v1" && (string)c.Args[0] == File.ReadAllText(file));
    }

    [Fact]
    public void ArcadeTableIsAHammerPieceThatOpensTheGameForTheLocalPlayer()
    {
        using var world = new World();
        var piece = PieceManager.Instance.GetPiece(ArcadeTable.PrefabName)!;
        // Built with the Hammer in Furniture for 10 Wood, with a 64-pixel icon.
        Assert.Equal(("Hammer", "Furniture", "Wood", 10), (piece.PieceConfig.PieceTable, piece.PieceConfig.Category,
            piece.PieceConfig.Requirements.Single().Item, piece.PieceConfig.Requirements.Single().Amount));
        Assert.Equal(64, piece.PieceConfig.Icon!.texture.width);
        var harmony = new Harmony("tests.photo");
        // The prefix makes the photo read return no bytes, so placing the table must throw
        // IOException.
        harmony.Patch(AccessTools.Method(typeof(AssetPaths), nameof(AssetPaths.ReadBytes)), new HarmonyMethod(typeof(JobTests), nameof(UnreadablePhoto)));
        Assert.Throws<IOException>(() => World.PlaceTable());
        harmony.UnpatchAll(harmony.Id);
        // Unpatched, the table builds with its backboard plates, decor and framed portrait.
        GameObject table = World.PlaceTable();
        foreach (string part in new[] { "BV_Backboard/RankPlate_2", "BV_TableDecor/Cup_Left/Visual", "BV_TableDecor/Mead_Health",
            "BV_TableDecor/VasyaPhotoFrame/VasyaPhotograph/VasyaPortrait" })
            Assert.NotNull(table.transform.Find(part));
        // The table's single RawImage shows the photo, 310 pixels wide.
        Assert.Equal(310, table.GetComponentsInChildren<RawImage>().Single().texture!.width);
        var arcade = table.GetComponent<ArcadeTable>();
        Assert.Equal("Arcade table\n[Use] Play Booze Vasya", arcade.GetHoverText());
        // Another player, or a use with the hold flag, is refused; only the local player's plain
        // use opens the game.
        Assert.False(arcade.Interact(new GameObject().AddComponent<Player>(), false, false));
        Assert.False(arcade.Interact(Player.m_localPlayer!, true, false));
        Assert.True(arcade.Interact(Player.m_localPlayer!, false, false));
        Assert.True(World.IsOpen);
    }

    /// <summary>
    /// Harmony prefix: for the photo it returns false, skipping ReadBytes with an empty result; for
    /// other names it returns true so the original runs and sets the result.
    /// </summary>
    private static bool UnreadablePhoto(string name, ref byte[] __result)
    {
        __result = new byte[0];
        return name != "vasya-fan-photo.png";
    }

    [Fact]
    public void RankPlatesFollowTheRankingAndTheLanguage()
    {
        // Not loaded yet, so German.json can be added first; it only overrides the empty plate
        // text.
        using var world = new World(load: false);
        File.WriteAllText(Path.Combine(world.PluginFolder, "localization", "German.json"), "{\"bv_rank_empty\": \"{0}. (frei)\"}");
        world.Load();
        GameObject table = World.PlaceTable();
        // Reads the text of the three plates in rank order.
        string[] Plates() => Enumerable.Range(0, 3).Select(i => table.transform.Find($"BV_Backboard/RankText_{i}/Text").GetComponent<Text>().text).ToArray();
        Assert.Equal(new[] { "1. ---", "2. ---", "3. ---" }, Plates());
        WorldLeaderboard.Instance!.SubmitResult("Vasya's Fan", 30);
        World.Seconds(.5);
        // Half a second after a submit, the first plate shows name and score.
        Assert.Equal(new[] { "1. Vasya's Fan - 30", "2. ---", "3. ---" }, Plates());
        Localization.instance.SetLanguage("German");
        World.Seconds(.5);
        // In German the empty plates use the German pattern with their number; the filled plate is
        // unchanged.
        Assert.Equal(new[] { "1. Vasya's Fan - 30", "2. (frei)", "3. (frei)" }, Plates());
    }

    [Fact]
    public void LocalizationReachesTheGameAndFollowsTheLanguage()
    {
        using var world = new World(load: false);
        File.WriteAllText(Path.Combine(world.PluginFolder, "localization", "German.json"), "{\"bv_table_name\": \"Spieltisch\"}");
        // One translation sits in the localization folder, one at the plugin folder's root; both
        // are found.
        File.WriteAllText(Path.Combine(world.PluginFolder, "Swedish.json"), "{\"bv_table_name\": \"Spelbord\"}");
        world.Load();
        Assert.Equal("Arcade table / Booze Vasya", Localization.instance.Localize("$bv_table_name / $bv_title"));
        Localization.instance.SetLanguage("German");
        Assert.Equal("Spieltisch / Booze Vasya", Localization.instance.Localize("$bv_table_name / $bv_title"));
        // A language change through PlatformPrefs is picked up within a step.
        PlatformPrefs.SetString("language", "Swedish");
        World.Step();
        Assert.Equal("Spelbord", Localization.instance.Localize("$bv_table_name"));
        // An unknown key comes back as the key with a dollar sign.
        Assert.Equal("$bv_nothing", ModText.Get("bv_nothing"));
    }

    [Fact]
    public void UnloadClosesTheGameRemovesPatchesAndHandlersAndReleasesTableAssets()
    {
        using var world = new World();
        // Kept to check that unloading destroys it; a destroyed Unity object tests false.
        Sprite icon = PieceManager.Instance.GetPiece(ArcadeTable.PrefabName)!.PieceConfig.Icon!;
        World.Tap(KeyCode.F8);
        // Destroying the plugin's object unloads it while the overlay is open.
        Object.Destroy(world.Plugin.gameObject);
        World.Step();
        Assert.False(InputBlocked);
        Assert.False(Music.mute);
        Assert.Null(BoozeVasyaPlugin.Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m)!.Owners.Contains(BoozeVasyaPlugin.Guid));
        Assert.False(icon);
        // A fresh Localization shows the mod's texts are no longer registered.
        Localization.instance = new Localization();
        Localization.instance.SetLanguage("English");
        Assert.Equal("$bv_table_name", Localization.instance.Localize("$bv_table_name"));
    }
}
