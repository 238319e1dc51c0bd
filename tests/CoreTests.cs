/*
 * Unit tests of the game core. GameRuleTests step BoozeVasyaGame through Start and Advance and
 * compare its phase, score, sobriety, spawns and difficulty with counters kept from the Consumed
 * and Ended events, and check how VasyaController reacts to sobriety. RankingAndStorageTests cover
 * WorldRanking's top three, its text format and rejection of bad input, WorldRankingStorage files
 * and ScoreManager over LocalScoreStorage, in temporary folders each test deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoozeVasya.Core;
using Xunit;

namespace BoozeVasya.Tests;

public class GameRuleTests
{
    private static readonly Vec2 Still = new(0, 0);

    [Fact]
    public void GetReadyLastsTwoSecondsWithoutScoreOrProjectiles()
    {
        var game = new BoozeVasyaGame(1);
        // Before Start, even five seconds of Advance leave the game in Ready.
        game.Advance(5, Still);
        Assert.Equal(GamePhase.Ready, game.Phase);
        game.Start();
        game.Advance(1.99, Still);
        Assert.Equal(GamePhase.GetReady, game.Phase);
        Assert.Equal(0, game.Score);
        Assert.Empty(game.Projectiles);
        // The last hundredth completes the two seconds of GetReady and switches to Playing.
        game.Advance(0.01, Still);
        Assert.Equal(GamePhase.Playing, game.Phase);
    }

    /// <summary>
    /// Over whole runs: a point a second, beer -1 point and -1 sobriety, pancake +2 points and +1
    /// sobriety up to 5, beer every half second and a pancake every five, difficulty every ten
    /// seconds, and the run ends with the Ended event at sobriety 0.
    /// </summary>
    [Fact]
    public void ScoreSobrietySpawnsAndDifficultyFollowTheRules()
    {
        var game = new BoozeVasyaGame(7);
        int beers = 0, pancakes = 0, sobriety = 5, ended = -1;
        var spawned = new Dictionary<int, bool>();
        // Mirrors each pickup, pancake true and beer false, keeping sobriety in 0..5 and comparing
        // it with the player's at once.
        game.Consumed += pancake =>
        {
            if (pancake) pancakes++; else beers++;
            sobriety = Math.Clamp(sobriety + (pancake ? 1 : -1), 0, 5);
            Assert.Equal(sobriety, game.Player.Sobriety);
        };
        game.Ended += score => ended = score;
        game.Start();
        game.Advance(2, Still);
        double played = 0;
        while (game.Phase == GamePhase.Playing)
        {
            game.Advance(BoozeVasyaGame.FixedStep, Still);
            played += BoozeVasyaGame.FixedStep;
            // Keyed by Id, so a projectile seen over many steps counts once.
            foreach (Projectile p in game.Projectiles) spawned[p.Id] = p.IsPancake;
            // Skipped on the ending step, where phase and projectiles have already changed.
            if (game.Phase == GamePhase.Playing)
            {
                // The 1e-6 absorbs drift from summing FixedStep; e.g. 3 s played with 1 pancake
                // and 2 beers gives 3 + 2 - 2 = 3.
                Assert.Equal((int)Math.Floor(played + 1e-6) + 2 * pancakes - beers, game.Score);
                Assert.Equal((int)Math.Floor(played / 10 + 1e-6), game.Difficulty.Level);
                Assert.Equal(150 + 50 * game.Difficulty.Level, game.Difficulty.MinBeerSpeed);
                // A beer each half second plus a pancake each five: at 5 s played, 10 + 1 = 11
                // ids.
                Assert.Equal((int)Math.Floor(played / 0.5 + 1e-6) + (int)Math.Floor(played / 5 + 1e-6), spawned.Count);
            }
        }
        Assert.True(played > 10, "the run should reach a difficulty step");
        Assert.Equal(GamePhase.GameOver, game.Phase);
        Assert.Equal(0, game.Player.Sobriety);
        Assert.Equal(game.Score, ended);
        Assert.Empty(game.Projectiles);
        int final = game.Score;
        // After game over, neither input nor time changes the score.
        game.Advance(5, new Vec2(1, 0));
        Assert.Equal(final, game.Score);
    }

    [Fact]
    public void DrunkerVasyaRespondsSlowerAndTurnsBluer()
    {
        var sober = new VasyaController();
        var drunk = new VasyaController();
        drunk.ChangeSobriety(-3);
        sober.Move(new Vec2(1, 0), 0.1);
        drunk.Move(new Vec2(1, 0), 0.1);
        Assert.Equal(400, sober.Velocity.X, 6);
        // After 0.1 s the sober one is at full speed 400, the drunk one still strictly between 1
        // and 399.
        Assert.InRange(drunk.Velocity.X, 1, 399);
        Assert.True(drunk.Position.X < sober.Position.X);
        Assert.True(drunk.BlueAlpha > sober.BlueAlpha);
        // Ten seconds leftward at full speed must stop at x 0.
        sober.Move(new Vec2(-1, 0), 10);
        Assert.Equal(0, sober.Position.X);
    }
}

public class RankingAndStorageTests
{
    [Fact]
    public void WorldRankingKeepsTheTopThree()
    {
        var ranking = new WorldRanking();
        Assert.True(ranking.Add("Ann", 50));
        Assert.True(ranking.Add("Bob", 70));
        Assert.True(ranking.Add("Cid", 50));
        // A full table rejects a score below its lowest entry.
        Assert.False(ranking.Add("Dan", 10));
        Assert.False(ranking.Add("Ann", 50));
        // A name of only whitespace is refused.
        Assert.False(ranking.Add(" \t ", 90));
        // The tab is dropped and the name cut to 32 characters; 60 pushes out Cid, the later of
        // the two 50s.
        Assert.True(ranking.Add("E\tve" + new string('x', 40), 60));
        Assert.Equal(new[] { "Bob:70", "Eve" + new string('x', 29) + ":60", "Ann:50" },
            ranking.Entries.Select(e => e.Name + ":" + e.Score));
    }

    [Fact]
    public void WorldRankingFileFormatRoundTripsAndSkipsBadLines()
    {
        var ranking = new WorldRanking();
        ranking.Add("Ragnar\nthe Red", 12);
        ranking.Add("Sigrid", 30);
        string text = ranking.Encode();
        // Best first, one line each of score, tab and encoded name, no final newline; the newline
        // in Ragnar's name is gone.
        Assert.Equal("30\tU2lncmlk\n12\tUmFnbmFydGhlIFJlZA==", text);
        // The line without a tab and the one whose name cannot be decoded are skipped.
        WorldRanking decoded = WorldRanking.Decode(text + "\nnot a line\n5\t%%%\n7\tQQ==");
        Assert.Equal(new[] { "Sigrid:30", "Ragnarthe Red:12", "A:7" }, decoded.Entries.Select(e => e.Name + ":" + e.Score));
        // A 2049-character input yields an empty ranking.
        Assert.Empty(WorldRanking.Decode(new string('1', 2049)).Entries);

        string folder = Directory.CreateTempSubdirectory().FullName;
        var storage = new WorldRankingStorage(Path.Combine(folder, "ranks"));
        Assert.Empty(storage.Load(9).Entries);
        storage.Save(9, ranking);
        // The second save replaces the first in ranks/9.scores.
        storage.Save(9, decoded);
        Assert.Equal(decoded.Encode(), File.ReadAllText(Path.Combine(folder, "ranks", "9.scores")));
        Assert.Equal(decoded.Encode(), storage.Load(9).Encode());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BestScoreIsStoredAndOnlyRaised()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(folder, "BoozeVasya", "best-score.txt");
        var errors = new List<Exception>();
        var scores = new ScoreManager(new LocalScoreStorage(path), errors.Add);
        Assert.Equal(0, scores.Best);
        scores.Record(40);
        // A lower score leaves the stored 40 in place.
        scores.Record(25);
        Assert.Equal("40", File.ReadAllText(path));
        Assert.Equal(40, new ScoreManager(new LocalScoreStorage(path)).Best);
        // Negative or non-numeric content loads as 0.
        foreach (string garbage in new[] { "-5", "lots" })
        {
            File.WriteAllText(path, garbage);
            Assert.Equal(0, new LocalScoreStorage(path).LoadBest());
        }
        File.Delete(path);
        // A directory at the file's path makes the write fail; Best still rises in memory and
        // exactly one error reaches the callback.
        Directory.CreateDirectory(path);
        var failing = new ScoreManager(new LocalScoreStorage(path), errors.Add);
        failing.Record(3);
        Assert.Equal(3, failing.Best);
        Assert.Single(errors);
        Directory.Delete(folder, true);
    }
}
