/*
 * Tests of the rules the jobs rest on, under the same World setup: when opening is refused, that
 * six ways of closing end the session and restore input and music, that a failing session cleans
 * up and logs, the restart delay after game over, how server and client trade the world ranking
 * over routed RPCs, translation fallbacks and the required English file, reuse and repair of the
 * audio cache, and the configured key and volume.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BoozeVasya.Core;
using BoozeVasya.Integration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BoozeVasya.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Routed RPC names for a submitted result and for the ranking state.
    /// </summary>
    private const string Submit = "BV_RankingSubmit_v1", State = "BV_RankingState_v1";

    [Fact]
    public void OpeningIsRefusedWhileThePlayerOrTheGuiCannotTakeIt()
    {
        using var world = new World();
        Player player = Player.m_localPlayer!;
        // Taps the open key and asserts the overlay stayed shut, naming the cause on failure.
        void Refused(string why)
        {
            World.Tap(KeyCode.F8);
            Assert.False(World.IsOpen, why);
        }
        // Each cause is undone before the next, so only one blocks each tap.
        player.m_teleporting = true;
        Refused("teleporting");
        player.m_teleporting = false;
        GUIManager.BlockInput(true);
        Refused("another GUI blocks input");
        GUIManager.BlockInput(false);
        player.SetHealth(0);
        Refused("dead");
        player.SetHealth(100);
        UnityEngine.Object.Destroy(GUIManager.CustomGUIFront);
        // Unity destroys at the end of the frame, so a step makes the front GUI really gone.
        World.Step();
        Refused("no GUI");
    }

    [Fact]
    public void EveryWayOfClosingClosesAndRestoresTheMusicAsItWas()
    {
        using var world = new World();
        // Muted before opening, so each close must restore mute rather than switch it off.
        JobTests.Music.mute = true;
        // Escape, gamepad east, a death even with instant revival, a scene change, a destroyed
        // player and a network shutdown, each tried on a freshly opened overlay.
        var closers = new (string, Action)[]
        {
            ("Escape", () => World.Tap(KeyCode.Escape)),
            ("gamepad east", () => { Gamepad.current = new Gamepad(); Gamepad.current.buttonEast.Press(); World.Step(); }),
            ("death", () => { Player.m_localPlayer!.SetHealth(0); Player.m_localPlayer.SetHealth(100); }),
            ("scene change", () => SceneManager.LoadScene("Next")),
            ("player destroyed", () =>
            {
                UnityEngine.Object.Destroy(Player.m_localPlayer!.gameObject);
                World.Step();
                // A new local player lets the next case open again.
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            }),
            ("network shut down", () => { UnityEngine.Object.Destroy(ZNet.instance!); World.Step(); }),
        };
        foreach (var (how, close) in closers)
        {
            World.Tap(KeyCode.F8);
            Assert.True(World.IsOpen, how);
            close();
            Assert.False(World.IsOpen, how);
            Assert.False(JobTests.InputBlocked, how);
            Assert.True(JobTests.Music.mute, how);
        }
        World.Step();
        // The Escape of the first case must have been consumed, not passed on to the pause menu.
        Assert.False(Menu.IsVisible(), "Escape must not open the pause menu");
    }

    [Fact]
    public void AFailingSessionIsReportedAndLeavesNothingBlocked()
    {
        using var world = new World();
        World.Tap(KeyCode.F8);
        // One open and close fills the audio cache.
        World.Tap(KeyCode.F8);
        foreach (string file in Directory.GetFiles(Path.Combine(world.Config, "BoozeVasya", "cache", "audio")))
        {
            File.Delete(file);
            // Each cached file becomes a directory, so reading it throws on the next open.
            Directory.CreateDirectory(file);
        }
        World.Tap(KeyCode.F8);
        Assert.False(World.IsOpen);
        Assert.False(JobTests.InputBlocked);
        Assert.False(JobTests.Music.mute);
        Assert.Null(GUIManager.CustomGUIFront.transform.Find("BoozeVasya.Overlay"));
        // The session fails as a whole: closed, nothing blocked, no overlay, and the IO exception
        // logged as an error.
        Assert.Contains(ManualLogSource.Lines, l => l.StartsWith("[Error  :BoozeVasya] System.IO"));
    }

    [Fact]
    public void RestartIsRefusedForTwoSecondsAfterGameOver()
    {
        using var world = new World();
        World.PlayRun();
        // 1.5 s after game over, Return and the start button are both ignored and the start text
        // is empty.
        World.Seconds(1.5);
        World.Tap(KeyCode.Return);
        Button start = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>(true).Single();
        start.onClick.Invoke();
        World.Step();
        Assert.Equal(("Booze Vasya", ""), (World.Label("Message"), World.Label("StartText")));
        // At 2.1 s the start text is back and the button starts a new run.
        World.Seconds(.6);
        Assert.Equal("Start", World.Label("StartText"));
        start.onClick.Invoke();
        World.Step();
        Assert.Equal("Get ready!", World.Label("Message"));
    }

    [Fact]
    public void ServerNamesRemotePlayersByCharacterIgnoresStrangersAndKeepsRankingWhenSaveFails()
    {
        using var world = new World();
        var character = new ZDOID(7, 1);
        // Peer 7's character object names the player Ragnar.
        ZNet.instance!.m_peers.Add(new ZNetPeer { m_uid = 7, m_characterID = character });
        ZDOMan.instance.m_objectsByID[character] = new ZDO();
        ZDOMan.instance.m_objectsByID[character].Set(ZDOVars.s_playerName, "Ragnar");
        ZRoutedRpc rpc = ZRoutedRpc.instance!;
        // The server records peer 7's score under Ragnar, not the sent name, and drops the unknown
        // peer 99.
        rpc.Deliver(7, Submit, "Cheater", 30);
        rpc.Deliver(99, Submit, "Stranger", 50);
        string Ranking() => string.Join(",", WorldLeaderboard.Instance!.Ranking.Entries.Select(e => e.Name + ":" + e.Score));
        Assert.Equal("Ragnar:30", Ranking());
        // A query is answered with the state, sent only to the asking peer.
        rpc.Deliver(7, "BV_RankingQuery_v1");
        Assert.Equal((7L, State), (rpc.m_sent.Last().Target, rpc.m_sent.Last().Method));

        string file = Path.Combine(world.Config, "BoozeVasya", "world-rankings", "42.scores");
        // A directory named as the file plus .tmp makes the next save fail; Ragnar's 40 is then
        // kept neither in memory nor in the file, and the failure is logged.
        Directory.CreateDirectory(file + ".tmp");
        rpc.Deliver(7, Submit, "", 40);
        Assert.Equal("Ragnar:30", Ranking());
        Assert.Equal("Ragnar:30", string.Join(",", WorldRanking.Decode(File.ReadAllText(file)).Entries.Select(e => e.Name + ":" + e.Score)));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("BoozeVasya ranking save"));
    }

    [Fact]
    public void ClientAsksEveryTenSecondsWhileConnectedTrustsOnlyTheServerAndSubmitsToIt()
    {
        using var world = new World(isServer: false);
        ZRoutedRpc rpc = ZRoutedRpc.instance!;
        int Queries() => rpc.m_sent.Count(c => c.Target == 1 && c.Method == "BV_RankingQuery_v1");
        // The client asks the server, target 1, once on load, then every ten seconds: none more at
        // 9.5 s, one more by 10.1 s.
        Assert.Equal(1, Queries());
        World.Seconds(9.5);
        Assert.Equal(1, Queries());
        World.Seconds(.6);
        Assert.Equal(2, Queries());
        // While only connecting, 11 s pass without a query.
        ZNet.instance!.m_connectionStatus = ZNet.ConnectionStatus.Connecting;
        World.Seconds(11);
        Assert.Equal(2, Queries());

        var state = new WorldRanking();
        state.Add("Ann", 9);
        // State from peer 5 is ignored; only the server's, from 1, replaces the ranking.
        rpc.Deliver(5, State, state.Encode());
        Assert.Empty(WorldLeaderboard.Instance!.Ranking.Entries);
        rpc.Deliver(1, State, state.Encode());
        Assert.Equal("Ann", WorldLeaderboard.Instance.Ranking.Entries.Single().Name);

        int score = World.PlayRun();
        // The finished run is submitted to the server with name and score.
        Assert.Contains(rpc.m_sent, c => c.Target == 1 && c.Method == Submit && (string)c.Args[0] == "Vasya's Fan" && (int)c.Args[1] == score);
    }

    [Fact]
    public void TranslationsThatDoNotFitFallBackToEnglish()
    {
        using var world = new World(load: false);
        // bv_status has an extra placeholder {7} and bv_start is blank, so both fall back to
        // English, while the valid title is used.
        File.WriteAllText(Path.Combine(world.PluginFolder, "localization", "German.json"),
            "{\"bv_status\": \"Rekord {0} {7}\", \"bv_start\": \"  \", \"bv_title\": \"Besoffener Wasja\"}");
        world.Load();
        Localization.instance.SetLanguage("German");
        World.Tap(KeyCode.F8);
        World.Step(3);
        Assert.Equal(("Besoffener Wasja", "Best: 0   Sobriety: 5", "Start"), (World.Label("Message"), World.Label("Best"), World.Label("StartText")));
        // The bad format is logged once although the labels render over three steps.
        Assert.Single(ManualLogSource.Lines, l => l.Contains("Invalid localization format: bv_status"));
    }

    [Fact]
    public void WithoutEnglishThePluginRefusesToLoad()
    {
        using var world = new World(load: false);
        File.Delete(Path.Combine(world.PluginFolder, "localization", "English.json"));
        Assert.Throws<FileNotFoundException>(() => Host.LoadPlugin<BoozeVasyaPlugin>());
    }

    [Fact]
    public void AudioCacheIsReusedWhenIntactRewrittenWhenNotAndAFailedClipIsReported()
    {
        using var world = new World();
        string cache = Path.Combine(world.Config, "BoozeVasya", "cache", "audio");
        string Cached(string name) => Directory.GetFiles(cache, name + "-*").Single();
        World.Tap(KeyCode.F8);
        World.Tap(KeyCode.F8);
        byte[] gulp = File.ReadAllBytes(Cached("gulp"));
        var stamp = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An old timestamp shows whether music gets rewritten; gulp is zeroed at its true length.
        File.SetLastWriteTimeUtc(Cached("music"), stamp);
        File.WriteAllBytes(Cached("gulp"), new byte[gulp.Length]);

        // On reopening, the intact music file is left alone and gulp's original bytes are written
        // back, so content, not only size, is checked.
        World.Tap(KeyCode.F8);
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Cached("music")));
        Assert.Equal(gulp, File.ReadAllBytes(Cached("gulp")));
        // A bite file that is not a wave gives a warning naming it; the other three clips still
        // load and the music plays.
        File.WriteAllText(Cached("bite"), "no wave");
        World.Step();
        Assert.Contains(ManualLogSource.Lines, l => l.StartsWith("[Warning") && l.Contains("Audio: ") && l.Contains("bite-"));
        Assert.Equal(3, JobTests.Sounds.Count(s => s.clip));
        World.Tap(KeyCode.Return);
        Assert.True(JobTests.Sounds.Single(s => s.loop).isPlaying);
    }

    [Fact]
    public void ConfiguredKeyAndClampedVolumeAreUsed()
    {
        using var world = new World(load: false);
        Directory.CreateDirectory(world.Config);
        // F9 replaces F8, and a volume of 3 is clamped to 1.
        File.WriteAllText(Path.Combine(world.Config, BoozeVasyaPlugin.Guid + ".cfg"), "[General]\nOpenKey = F9\n[Audio]\nVolume = 3\n");
        world.Load();
        World.Tap(KeyCode.F8);
        Assert.False(World.IsOpen);
        World.Tap(KeyCode.F9);
        Assert.True(World.IsOpen);
        Assert.All(JobTests.Sounds, s => Assert.Equal(1f, s.volume));
    }
}
