// Stand-in of the game's network (global namespace): this machine's ZNet with the peers the host
// connects, the objects that hold player names, and routed RPCs. Calls for other machines are
// only kept in m_sent; the host delivers calls from other machines with Deliver. No real network.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class World
{
    public long m_uid;
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorDisconnected }

    public static ZNet? instance;
    /// <summary>This machine's id.</summary>
    public long m_uid = 1;
    public bool m_isServer = true;
    public World m_world = new();
    public ConnectionStatus m_connectionStatus = ConnectionStatus.Connected;
    public readonly List<ZNetPeer> m_peers = new();

    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public static long GetUID() => instance ? instance!.m_uid : 0;
    public ZNetPeer? GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public static ConnectionStatus GetConnectionStatus() => instance ? instance!.m_connectionStatus : ConnectionStatus.None;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}

public static class ZDOVars
{
    public static readonly int s_playerName = "playerName".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, string> m_strings = new();
    public string GetString(int hash, string defaultValue = "") => m_strings.GetValueOrDefault(hash, defaultValue);
    public void Set(int hash, string value) => m_strings[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance = new();
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public ZDO? GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    private readonly Dictionary<string, Delegate> m_functions = new();
    /// <summary>Calls made here for other machines: target, method, arguments.</summary>
    public readonly List<(long Target, string Method, object[] Args)> m_sent = new();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Runs here for this machine's id or 0 (everybody); keeps calls for anybody else.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID != self)
            m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == self || targetPeerID == 0)
            Deliver(self, methodName, parameters);
    }

    /// <summary>Host: a call from the machine sender reaches this one.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate? f))
            f.DynamicInvoke(parameters.Prepend(sender).ToArray());
    }

    private long GetServerPeerID() => ZNet.instance!.IsServer() ? ZNet.GetUID() : ZNet.instance.m_peers.FirstOrDefault()?.m_uid ?? 0;
}
