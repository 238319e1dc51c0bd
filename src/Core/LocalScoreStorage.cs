/*
 * Stores one best score as invariant-culture text in a file. ScoreManager keeps the best score in
 * memory, loads it once and saves only improvements, sending any storage exception to an optional
 * callback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BoozeVasya.Core;

public sealed class LocalScoreStorage : IScoreStorage
{
    private readonly string path;
    public LocalScoreStorage(string path) => this.path = path;
    public int LoadBest()
    {
        // A missing, unparsable or negative value all read as 0.
        if (!File.Exists(path)) return 0;
        return int.TryParse(File.ReadAllText(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? Math.Max(0, v)
            : 0;
    }
    public void SaveBest(int score)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes a side file, then replaces or moves it over the target, so the target never holds
        // a partial write.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, score.ToString(CultureInfo.InvariantCulture));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
public sealed class ScoreManager
{
    private readonly IScoreStorage storage;
    private readonly Action<Exception> onError;
    public int Best { get; private set; }
    public ScoreManager(IScoreStorage storage, Action<Exception> onError = null)
    {
        this.storage=storage;this.onError=onError;
        // A failed load leaves Best at 0.
        try { Best=storage.LoadBest(); } catch (Exception exception) { onError?.Invoke(exception); }
    }
    public void Record(int score)
    {
        // Equal or lower scores are ignored; Best stays raised even if saving fails.
        if (score <= Best) return;
        Best = score;
        try { storage.SaveBest(Best); } catch (Exception exception) { onError?.Invoke(exception); }
    }
}
