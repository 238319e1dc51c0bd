/*
 * Holds a name and score pair that cannot change after construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace BoozeVasya.Core;

public sealed class RankedScore
{
    public RankedScore(string name, int score)
    {
        Name = name;
        Score = score;
    }

    public string Name { get; }
    public int Score { get; }
}
