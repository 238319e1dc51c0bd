/*
 * Loads per-language JSON files of key/value strings, keeps English as the fallback, and pushes
 * the chosen language's strings into the game's Localization through its non-public AddWord
 * method. Initialize must run first: it fills the tables and hooks Apply to language changes and
 * to newly added localizations. Get and Format resolve a key through the current language, then
 * English, then a "$" marker. Dispose unhooks the events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using HarmonyLib;
using Jotunn.Managers;

namespace BoozeVasya.Integration;

public static class ModText
{
    /// <summary>
    /// Maps each language name, taken from the file name, to its entries; names match regardless of
    /// case.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> languages = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, string>? english;
    private static string? appliedLanguage;
    private static bool applying;
    private static readonly HashSet<string> invalidFormats = new();
    /// <summary>
    /// Bound once by reflection to the game's non-public Localization.AddWord, so it can be called
    /// like a normal method.
    /// </summary>
    private static readonly Action<Localization, string, string> AddWord =
        (Action<Localization, string, string>)Delegate.CreateDelegate(typeof(Action<Localization, string, string>), AccessTools.Method(typeof(Localization), "AddWord"));

    public static string Language => PlatformPrefs.GetString("language", "English");

    public static void Initialize(string pluginDirectory)
    {
        languages.Clear();
        // Files with the same name merge into one table, with later entries replacing earlier
        // ones. Blank values are skipped, so Get falls back to English for them. A file that fails
        // to read is logged and skipped.
        foreach (string file in AssetPaths.LocalizationFiles(pluginDirectory))
        {
            try
            {
                using FileStream stream = File.OpenRead(file);
                Dictionary<string, string>? entries = Read(stream);
                string name = Path.GetFileNameWithoutExtension(file);
                if (!languages.TryGetValue(name, out Dictionary<string, string>? target))
                {
                    languages[name] = target = new Dictionary<string, string>();
                }
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Value))
                    {
                        target[entry.Key] = entry.Value;
                    }
                }
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning($"Localization file {file}: {exception.Message}");
            }
        }
        if (!languages.TryGetValue("English", out Dictionary<string, string>? fallback))
        {
            throw new FileNotFoundException("BoozeVasya requires external English.json in localization/ beside the DLL.");
        }
        // A copy of the English table; its keys decide which words Apply registers.
        english = new Dictionary<string, string>(fallback);
        LocalizationManager.OnLocalizationAdded += Apply;
        Localization.OnLanguageChange += Apply;
    }

    private static Dictionary<string, string>? Read(Stream stream)
    {
        DataContractJsonSerializer serializer = new(typeof(Dictionary<string, string>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        return (Dictionary<string, string>?)serializer.ReadObject(stream);
    }

    public static void Refresh()
    {
        // Reapplies only when the language setting differs from the last language applied.
        if (appliedLanguage != Language)
        {
            Apply();
        }
    }

    private static void Apply()
    {
        // The flag blocks nested calls, so a handler that fires while words are being added cannot
        // start a second pass.
        if (applying)
        {
            return;
        }
        applying = true;
        try
        {
            appliedLanguage = Language;
            Localization localization = Localization.instance;
            foreach (string key in english!.Keys)
            {
                AddWord(localization, key, Get(key));
            }
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// For example, a key missing from the current language but present in English returns the
    /// English text. A key missing from both, such as "bv_start", gives "$bv_start".
    /// </summary>
    public static string Get(string key)
    {
        if ((languages.TryGetValue(Language, out Dictionary<string, string>? current) && current.TryGetValue(key, out string? value)) ||
            english!.TryGetValue(key, out value))
        {
            return value;
        }
        return "$" + key;
    }

    public static string Format(string key, params object[] values)
    {
        try
        {
            return string.Format(CultureInfo.CurrentCulture, Get(key), values);
        }
        catch (FormatException)
        {
            // The warning is logged once per key. The English pattern is then tried with the
            // invariant culture, and if that pattern is also malformed, the raw pattern is
            // returned unformatted.
            if (invalidFormats.Add(key))
            {
                Jotunn.Logger.LogWarning("Invalid localization format: " + key);
            }
            string fallback = english!.TryGetValue(key, out string? value) ? value : "$" + key;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, fallback, values);
            }
            catch (FormatException)
            {
                return fallback;
            }
        }
    }

    public static void Dispose()
    {
        LocalizationManager.OnLocalizationAdded -= Apply;
        Localization.OnLanguageChange -= Apply;
        languages.Clear();
        invalidFormats.Clear();
        appliedLanguage = null;
    }
}
