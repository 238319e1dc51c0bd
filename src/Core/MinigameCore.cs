/*
 * Defines the minigame contract (phase, score, an Ended event carrying an int, Start, and Advance
 * by seconds and direction) plus best-score storage.
 */
using System;

namespace BoozeVasya.Core;

public enum GamePhase
{
    Ready = 0,
    GetReady = 1,
    Playing = 2,
    GameOver = 3,
    Closed = 4,
}

public interface IMinigame : IDisposable
{
    string Id { get; }
    GamePhase Phase { get; }
    int Score { get; }

    event Action<int> Ended;

    void Start();
    void Advance(double seconds, Vec2 direction);
}

public interface IScoreStorage
{
    int LoadBest();
    void SaveBest(int score);
}
