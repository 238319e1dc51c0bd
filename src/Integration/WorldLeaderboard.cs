/*
 * Keeps one ranking per world on the server and mirrors it to clients over three routed RPCs.
 * Update registers the handlers again whenever the routed RPC instance changes, loads the ranking
 * on the server, and on a connected client asks the server for state every 10 seconds. A
 * submission goes to the server, which resolves the name itself, saves an updated copy before
 * adopting it and broadcasts the encoded state. Clients accept state only from the server's peer
 * id, and Revision rises on every change so readers can notice updates.
 */
using System;
using System.IO;
using BoozeVasya.Core;
using BepInEx;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace BoozeVasya.Integration;

/// <summary>
/// Server-authoritative shared ranking, synchronized to clients over routed RPCs.
/// </summary>
public sealed class WorldLeaderboard : MonoBehaviour
{
    /// <summary>
    /// A delegate bound once to ZRoutedRpc's GetServerPeerID, found through AccessTools, so each
    /// call avoids a reflective invoke.
    /// </summary>
    private static readonly System.Func<ZRoutedRpc, long> ServerId =
        (System.Func<ZRoutedRpc, long>)System.Delegate.CreateDelegate(
            typeof(System.Func<ZRoutedRpc, long>),
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
    public static WorldLeaderboard Instance { get; private set; }
    public WorldRanking Ranking { get; private set; } = new WorldRanking();
    public int Revision { get; private set; }
    /// <summary>
    /// The RPC instance the handlers are registered on; a different instance means a new session.
    /// </summary>
    private ZRoutedRpc registered;
    private long worldId;
    private bool loaded;
    /// <summary>
    /// Unscaled time of the next client state request.
    /// </summary>
    private float nextQuery;
    private WorldRankingStorage storage;
    private const string QueryRpc = "BV_RankingQuery_v1";
    private const string SubmitRpc = "BV_RankingSubmit_v1";
    private const string StateRpc = "BV_RankingState_v1";

    /// <summary>
    /// Must run before Update reaches EnsureLoaded, which uses storage.
    /// </summary>
    public void Initialize()
    {
        Instance = this;
        storage = new WorldRankingStorage(Path.Combine(Paths.ConfigPath, "BoozeVasya", "world-rankings"));
    }

    private void Update()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || !ZNet.instance)
        {
            // Leaving a session drops the ranking, so the next world does not show stale data.
            if (registered != null) ResetWorld();
            registered = null;
            return;
        }
        if (registered != rpc)
        {
            // A new RPC instance gets a cleared ranking and a single registration of the three
            // handlers.
            ResetWorld();
            registered = rpc;
            rpc.Register(QueryRpc, new System.Action<long>(Query));
            rpc.Register<string, int>(SubmitRpc, new System.Action<long, string, int>(Submit));
            rpc.Register<string>(StateRpc, new System.Action<long, string>(State));
        }
        if (ZNet.instance.IsServer())
        {
            EnsureLoaded();
        }
        else if (Time.unscaledTime >= nextQuery && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
        {
            // Unscaled time keeps the 10 s poll independent of time scale.
            nextQuery = Time.unscaledTime + 10f;
            rpc.InvokeRoutedRPC(ServerId(rpc), QueryRpc);
        }
    }

    private void ResetWorld()
    {
        loaded = false;
        worldId = 0;
        Ranking = new WorldRanking();
        Revision++;
        nextQuery = 0;
    }

    private bool EnsureLoaded()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZNet.instance.GetWorld() == null) return false;
        var id = ZNet.instance.GetWorld().m_uid;
        // Loads once per world uid; a different uid reloads.
        if (loaded && worldId == id) return true;
        worldId = id;
        // A failed load falls back to an empty ranking yet still counts as loaded, so it is not
        // retried until the world changes.
        try { Ranking = storage.Load(id); }
        catch (Exception exception)
        {
            Ranking = new WorldRanking();
            Jotunn.Logger.LogWarning("BoozeVasya ranking load: " + exception.Message);
        }
        loaded = true;
        Revision++;
        return true;
    }

    private bool KnownSender(long sender)
    {
        // Accepts the server's own UID or any connected peer.
        return sender == ZNet.GetUID() || ZNet.instance.GetPeer(sender) != null;
    }

    private void Query(long sender)
    {
        if (!EnsureLoaded() || !KnownSender(sender)) return;
        // A targeted sender is verified as local or present in this server's peer list.
        registered.InvokeRoutedRPC(sender, StateRpc, Ranking.Encode());
    }

    private void Submit(long sender, string name, int score)
    {
        // Names over 64 characters are rejected before any lookup.
        if (!EnsureLoaded() || !KnownSender(sender) || name == null || name.Length > 64) return;
        var peer = ZNet.instance.GetPeer(sender);
        if (peer != null)
        {
            // Use the name stored on the peer's character rather than the submitted text;
            // give up if it cannot be read.
            var source = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (source == null) return;
            // A missing name key yields an empty string.
            name = source.GetString(ZDOVars.s_playerName, "");
        }
        else if (Player.m_localPlayer)
        {
            // A local sender with no peer entry takes the local player's name.
            name = Player.m_localPlayer.GetPlayerName();
        }
        // Works on a copy made by encoding and decoding, so a rejected Add or a failed save leaves
        // the live ranking untouched.
        var next = WorldRanking.Decode(Ranking.Encode());
        if (!next.Add(name, score)) return;
        try { storage.Save(worldId, next); }
        catch (Exception exception) { Jotunn.Logger.LogError("BoozeVasya ranking save: " + exception.Message); return; }
        Ranking = next;
        Revision++;
        // Target 0 broadcasts the new state to everybody.
        registered.InvokeRoutedRPC(0, StateRpc, Ranking.Encode());
    }

    private void State(long sender, string text)
    {
        // Only server-sent state up to 2048 characters is accepted.
        if (registered == null || sender != ServerId(registered) || text == null ||
            text.Length > 2048) return;
        Ranking = WorldRanking.Decode(text);
        Revision++;
    }

    public void SubmitResult(string characterName, int score)
    {
        if (registered == null || !ZNet.instance) return;
        // Routed to the server even on the host; the server may replace characterName with the
        // name it looks up.
        registered.InvokeRoutedRPC(ServerId(registered), SubmitRpc, characterName, score);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
