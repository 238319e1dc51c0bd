/*
 * Keeps the three best scores for each world and saves them to a separate file per world. Add
 * cleans the name, rejects duplicate entries and scores that would rank fourth or lower, and
 * inserts the rest in descending order. Encode writes one line per entry as the score, a tab and
 * the Base64 UTF-8 name. Decode replays each valid line through Add, so loaded data follows the
 * same ranking rules. WorldRankingStorage maps a world id to a .scores file, and Save writes a
 * temporary file before replacing or moving it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BoozeVasya.Core;

/// <summary>The three best scores of one world, highest first.</summary>
public sealed class WorldRanking
{
    private readonly List<RankedScore> entries = new();

    public IReadOnlyList<RankedScore> Entries => entries;

    /// <summary>Ranks a finished run and truncates to three; false = the ranking did not change.</summary>
    public bool Add(string name, int score)
    {
        name = CleanName(name);
        // An entry counts as a duplicate only when both its name and its score match.
        if (name.Length == 0 || entries.Any(e => e.Name == name && e.Score == score))
        {
            return false;
        }
        // The new score goes before the first strictly lower score, so ties go after existing
        // equal scores. For example, with 50 and 40 stored, a new 40 finds no lower score and
        // lands at index 2.
        int index = entries.FindIndex(e => e.Score < score);
        if (index < 0)
        {
            index = entries.Count;
        }
        if (index >= 3)
        {
            return false;
        }
        entries.Insert(index, new RankedScore(name, score));
        if (entries.Count > 3)
        {
            entries.RemoveAt(3);
        }
        return true;
    }

    public static string CleanName(string? name)
    {
        if (name == null)
        {
            return "";
        }
        string cleaned = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Control characters are removed, then the name is trimmed and cut to 32 UTF-16 units.
        return cleaned.Length <= 32 ? cleaned : cleaned[..32];
    }

    public string Encode()
    {
        return string.Join("\n", entries.Select(e =>
            e.Score.ToString(CultureInfo.InvariantCulture) + "\t"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Name))));
    }

    public static WorldRanking Decode(string? text)
    {
        var ranking = new WorldRanking();
        // Text longer than 2048 characters gives an empty ranking.
        if (string.IsNullOrEmpty(text) || text!.Length > 2048)
        {
            return ranking;
        }
        foreach (string line in text.Split('\n'))
        {
            string[] parts = line.Split('\t');
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int score))
            {
                // Invalid Base64 throws FormatException, which is caught, so that line is skipped.
                try
                {
                    ranking.Add(Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])), score);
                }
                catch (FormatException) { }
            }
        }
        return ranking;
    }
}

public sealed class WorldRankingStorage
{
    private readonly string directory;

    public WorldRankingStorage(string directory)
    {
        this.directory = directory;
    }

    public string PathFor(long worldId)
    {
        return Path.Combine(directory, worldId.ToString(CultureInfo.InvariantCulture) + ".scores");
    }

    public WorldRanking Load(long worldId)
    {
        return File.Exists(PathFor(worldId)) ? WorldRanking.Decode(File.ReadAllText(PathFor(worldId))) : new WorldRanking();
    }

    public void Save(long worldId, WorldRanking ranking)
    {
        Directory.CreateDirectory(directory);
        string path = PathFor(worldId);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, ranking.Encode());
        if (File.Exists(path))
        {
            File.Replace(tmp, path, null);
        }
        else
        {
            File.Move(tmp, path);
        }
    }
}
