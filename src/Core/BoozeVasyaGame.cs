/*
 * Runs a fixed-step arcade round on a 480 by 720 field in which the player steers a capsule-shaped
 * character to catch pancakes and avoid beers. Advance banks real time and runs Tick once per
 * 1/120 s, so results depend only on the input sequence and the spawner's random stream. Tick
 * moves from GetReady (two seconds of movement only) to Playing, where it scores elapsed seconds,
 * spawns projectiles on a timetable, moves everything in substeps and resolves hits through
 * CollisionSystem. The round reaches GameOver when sobriety hits zero. Dispose sets Closed, after
 * which Start throws and Advance does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BoozeVasya.Core;

/// <summary>Pure fixed-step simulation; coordinates are normalized field units.</summary>
public sealed class BoozeVasyaGame : IMinigame
{
    /// <summary>
    /// Every timer and threshold in the simulation is counted in multiples of this step.
    /// </summary>
    public const double FixedStep = 1.0 / 120.0;
    private readonly ProjectileSpawner spawner;
    /// <summary>
    /// accumulator holds real time not yet consumed by a tick; readyTime and activeTime count
    /// ticked seconds in GetReady and Playing.
    /// </summary>
    private double accumulator, readyTime, activeTime;
    /// <summary>
    /// Spawn totals for this round, and timeScore is the share of Score earned from whole seconds,
    /// kept apart so pickup bonuses survive time updates.
    /// </summary>
    private int beerCount, pancakeCount, timeScore;
    public string Id => "BoozeVasya";
    public GamePhase Phase { get; private set; }
    public VasyaController Player { get; } = new VasyaController();
    public DifficultyController Difficulty { get; } = new DifficultyController();
    public int Score { get; private set; }
    public double PhaseTime { get; private set; }
    public IReadOnlyList<Projectile> Projectiles => projectiles;
    public event Action<int> Ended;
    public event Action<bool> Consumed;
    private readonly List<Projectile> projectiles = new List<Projectile>();

    public BoozeVasyaGame(int? seed = null) { spawner = new ProjectileSpawner(seed); }
    public void Start()
    {
        if (Phase == GamePhase.Closed) throw new ObjectDisposedException(nameof(BoozeVasyaGame));
        // Spawner ids restart but its random generator is not reseeded, so a seeded game restarted
        // with Start continues the same random stream rather than replaying it.
        projectiles.Clear(); spawner.Reset(); Player.Reset(); Difficulty.Reset();
        accumulator = readyTime = activeTime = PhaseTime = 0; Score = beerCount = pancakeCount = timeScore = 0;
        Phase = GamePhase.GetReady;
    }

    public void Advance(double seconds, Vec2 direction)
    {
        if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (Phase == GamePhase.Closed || Phase == GamePhase.Ready) return;
        accumulator += seconds;
        // The 1e-10 slack absorbs rounding in the repeated subtraction; Advance(1.0 / 60) runs
        // exactly two ticks.
        while (accumulator + 1e-10 >= FixedStep) { accumulator -= FixedStep; Tick(direction); }
    }

    private void Tick(Vec2 direction)
    {
        PhaseTime += FixedStep;
        // GameOver only advances PhaseTime.
        if (Phase == GamePhase.GameOver) return;
        if (Phase == GamePhase.GetReady)
        {
            Player.Move(direction, FixedStep); readyTime += FixedStep;
            // After 240 ticks, 2.0 s with slack for summed rounding, play begins and PhaseTime
            // restarts.
            if (readyTime + 1e-8 >= 2.0) { Phase = GamePhase.Playing; PhaseTime = 0; }
            return;
        }
        activeTime += FixedStep; Difficulty.Update(activeTime);
        var newScore = (int)Math.Floor(activeTime + 1e-8);
        // Only the change in whole seconds is added: at activeTime 3.0 newScore is 3, so if
        // timeScore was 2 one point is added and earlier bonuses or penalties stay in Score.
        Score += newScore - timeScore; timeScore = newScore;
        // Spawn totals follow from elapsed time, so 1.5 s always means 3 beers; the loops catch up
        // if a threshold was crossed.
        while (beerCount < (int)Math.Floor((activeTime + 1e-8) / 0.5)) { projectiles.Add(spawner.Spawn(false, Difficulty)); beerCount++; }
        while (pancakeCount < (int)Math.Floor((activeTime + 1e-8) / 5)) { projectiles.Add(spawner.Spawn(true, Difficulty)); pancakeCount++; }

        // Substeps keep fast projectiles from passing through the player
        // between fixed ticks.
        var maxSpeed = Difficulty.MaxBeerSpeed + VasyaController.Speed;
        // Each substep moves nothing more than 4 units relative to the player: at level 0, 650 *
        // (1/120) / 4 ≈ 1.35, giving 2 substeps.
        var substeps = Math.Max(1, (int)Math.Ceiling(maxSpeed * FixedStep / 4.0));
        var stepTime = FixedStep / substeps;
        for (var step = 0; step < substeps; ++step)
        {
        Player.Move(direction, stepTime);
        // Walks backwards so RemoveAt does not skip the following projectile.
        for (var i = projectiles.Count - 1; i >= 0; --i)
        {
            var p = projectiles[i];
            p.Position += p.Velocity * stepTime;
            if (CollisionSystem.Overlaps(Player, p))
            {
                // A pancake adds one sobriety and 2 points; a beer removes one sobriety and 1
                // point.
                Player.ChangeSobriety(p.IsPancake ? 1 : -1);
                Score += p.IsPancake ? 2 : -1;
                projectiles.RemoveAt(i);
                Consumed?.Invoke(p.IsPancake);
                // The return also abandons the remaining projectiles and substeps of this tick.
                if (Player.Sobriety == 0)
                {
                    Phase = GamePhase.GameOver; PhaseTime = 0; projectiles.Clear();
                    Ended?.Invoke(Score);
                    return;
                }
            }
            else if (p.IsOutside) { projectiles.RemoveAt(i); }
        }
        }
    }
    /// <summary>
    /// Dropping the event handlers releases subscribers.
    /// </summary>
    public void Dispose() { projectiles.Clear(); accumulator = 0; Phase = GamePhase.Closed; Ended = null; Consumed = null; }
}

/// <summary>
/// Tests the player's capsule against a projectile: a vertical segment of half-length 7 widened by
/// radius 27, checked against a pancake centre point or a rotated bottle segment, comparing squared
/// distances.
/// </summary>
public static class CollisionSystem
{
    private static double Clamp(double x) => Math.Max(0, Math.Min(1, x));
    private static double PointSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        var d = b - a;
        // Projects p onto segment a-b with the parameter clamped to [0,1]; a zero-length segment
        // collapses to a. Returns the squared distance.
        var c = a + d * (d.LengthSquared > 0 ? Clamp(Vec2.Dot(p - a, d) / d.LengthSquared) : 0);
        return (p - c).LengthSquared;
    }
    private static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
    private static double SegmentDistance(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        var r = b - a;
        var s = d - c;
        var denom = Cross(r, s);
        // Crossing segments are at distance 0; otherwise the smallest endpoint-to-segment distance
        // is the distance between two 2D segments.
        if (Math.Abs(denom) > 1e-12)
        {
            var t = Cross(c - a, s) / denom;
            var u = Cross(c - a, r) / denom;
            if (t >= 0 && t <= 1 && u >= 0 && u <= 1) return 0;
        }
        return Math.Min(Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)),
            Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
    }
    public static bool Overlaps(VasyaController player, Projectile projectile)
    {
        var p1 = player.Position + new Vec2(0, -VasyaController.HalfSegment);
        var p2 = player.Position + new Vec2(0, VasyaController.HalfSegment);
        if (projectile.IsPancake)
        {
            const double r = VasyaController.Radius + 31;
            return PointSegment(projectile.Position, p1, p2) <= r * r;
        }
        // The bottle is a 54-unit segment centred on its position along its heading.
        var u = new Vec2(Math.Cos(projectile.Angle), Math.Sin(projectile.Angle));
        const double rBottle = VasyaController.Radius + 23;
        return SegmentDistance(p1, p2, projectile.Position - u * 27, projectile.Position + u * 27) <=
            rBottle * rBottle;
    }
}
