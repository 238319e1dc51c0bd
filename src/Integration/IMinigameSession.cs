/*
 * Contract for a disposable session advanced by elapsed seconds.
 */
using System;

namespace BoozeVasya.Integration;

public interface IMinigameSession : IDisposable
{
    bool IsAlive { get; }
    void Update(double seconds);
}
