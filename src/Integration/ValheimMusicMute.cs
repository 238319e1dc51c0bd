using System;
using System.Collections.Generic;
using System.Reflection;
using BoozeVasya.Core;
using HarmonyLib;
using UnityEngine;

namespace BoozeVasya.Integration;

/// <summary>
/// Mutes only Valheim's internal music AudioSource and restores its
/// previous mute state when disposed.
/// </summary>
public sealed class ValheimMusicMute : IDisposable
{
    /// <summary>
    /// Both fields are private, so they are read by reflection; m_instance is static and read with
    /// a null target.
    /// </summary>
    private static readonly FieldInfo InstanceField = AccessTools.Field(typeof(MusicMan), "m_instance");
    private static readonly FieldInfo SourceField = AccessTools.Field(typeof(MusicMan), "m_musicSource");
    private bool disposed;
    private readonly Dictionary<AudioSource, bool> original = new Dictionary<AudioSource, bool>();

    public ValheimMusicMute()
    {
        Refresh();
    }

    /// <summary>Mutes the current music source, remembering its state the first time it is seen.</summary>
    public void Refresh()
    {
        if (disposed) return;
        var manager = InstanceField.GetValue(null) as MusicMan;
        if (!manager) return;
        // The Unity null check also rejects a destroyed source.
        if (!(SourceField.GetValue(manager) is AudioSource source) || !source) return;
        // Only the first state seen is kept, so later refreshes do not overwrite it with the muted
        // value.
        if (!original.ContainsKey(source)) original.Add(source, source.mute);
        source.mute = true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var item in original)
            if (item.Key) item.Key.mute = item.Value;
        original.Clear();
    }
}

/// <summary>Reapplies the narrow local suppression after Valheim retargets music.</summary>
[HarmonyPatch(typeof(MusicMan), "Update")]
internal static class VanillaMusicPatch
{
    /// <summary>
    /// Runs after every MusicMan.Update and does nothing while no manager exists.
    /// </summary>
    private static void Postfix()
    {
        BoozeVasyaPlugin.Manager?.RefreshMusicMute();
    }
}
