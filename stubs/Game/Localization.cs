// Stand-in of the game's localization and its language setting (global namespace).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance = new();
    public static event Action? OnLanguageChange;
    private readonly Dictionary<string, string> m_translations = new();

    private void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $word with the word added under it; unknown words stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string? word) ? word : m.Value);

    public void SetLanguage(string language)
    {
        PlatformPrefs.SetString("language", language);
        OnLanguageChange?.Invoke();
    }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> values = new();
    public static string GetString(string key, string defaultValue = "") => values.GetValueOrDefault(key, defaultValue);
    public static void SetString(string key, string value) => values[key] = value;
}
