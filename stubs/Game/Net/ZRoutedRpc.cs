// Stand-in for Valheim's ZRoutedRpc: calls between any two peers (or to everybody), routed through the
// server. Each call is a RoutedRPCData (sender, target peer, target object, method hash, packed
// arguments) that travels inside the "RoutedRPC" peer message; the server hands it on to the target
// peer or to every other peer. Handlers live in m_functions under the method name's stable hash, each
// holder keeping the registered delegate in m_action; a call to an object goes to the handler
// registered on that object's ZNetView.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRoutedRpc
{
    public static long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public interface RoutedMethodBase
    {
        void Invoke(long sender, ZPackage pkg);
    }

    public class RoutedMethod : RoutedMethodBase
    {
        public Action<long> m_action;
        public RoutedMethod(Action<long> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg) => m_action(sender);
    }

    public class RoutedMethod<T> : RoutedMethodBase
    {
        public Action<long, T> m_action;
        public RoutedMethod(Action<long, T> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg) => m_action(sender, (T)ZRpc.Read(pkg, typeof(T)));
    }

    public class RoutedMethod<T, U> : RoutedMethodBase
    {
        public Action<long, T, U> m_action;
        public RoutedMethod(Action<long, T, U> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg)
        {
            var t = (T)ZRpc.Read(pkg, typeof(T));
            m_action(sender, t, (U)ZRpc.Read(pkg, typeof(U)));
        }
    }

    public class RoutedMethod<T, U, V> : RoutedMethodBase
    {
        public Action<long, T, U, V> m_action;
        public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg)
        {
            var t = (T)ZRpc.Read(pkg, typeof(T));
            var u = (U)ZRpc.Read(pkg, typeof(U));
            m_action(sender, t, u, (V)ZRpc.Read(pkg, typeof(V)));
        }
    }

    public class RoutedMethod<T, U, V, B> : RoutedMethodBase
    {
        public Action<long, T, U, V, B> m_action;
        public RoutedMethod(Action<long, T, U, V, B> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg)
        {
            var t = (T)ZRpc.Read(pkg, typeof(T));
            var u = (U)ZRpc.Read(pkg, typeof(U));
            var v = (V)ZRpc.Read(pkg, typeof(V));
            m_action(sender, t, u, v, (B)ZRpc.Read(pkg, typeof(B)));
        }
    }

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;

    /// <summary>Called with a peer's id when it is added.</summary>
    public Action<long> m_onNewPeer;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    private ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    // -------------------- Handlers --------------------

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);

    // -------------------- Sending --------------------

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(Everybody, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Sends a call to one peer (or Everybody), to an object on it or to its own handlers;
    /// a call meant for this peer too is also handled here at once.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    /// <summary>Puts the call on the wire: the server to its target peer (or every peer but the sender),
    /// a client to the server.</summary>
    private void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        if (m_server)
        {
            if (rpcData.m_targetPeerID != Everybody)
            {
                ZNetPeer peer = GetPeer(rpcData.m_targetPeerID);
                if (peer != null && peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", pkg);
                return;
            }
            foreach (ZNetPeer peer in m_peers)
                if (peer.m_uid != rpcData.m_senderPeerID && peer.IsReady())
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
        else
        {
            foreach (ZNetPeer peer in m_peers)
                if (peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    // -------------------- Receiving --------------------

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server)
        {
            // The server handles what is meant for it or for everybody, and hands on what is meant for others.
            if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
            {
                HandleRoutedRPC(data);
                data.m_parameters.SetPos(0);
            }
            if (data.m_targetPeerID != m_id) RouteRPC(data);
        }
        else
        {
            HandleRoutedRPC(data);
        }
    }

    /// <summary>Runs the handler of a call: this peer's own, or the one on the target object's ZNetView.</summary>
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
                method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        HandleObjectRPC(data);
    }

    /// <summary>A call to an object: run by the handler on its ZNetView, if the object is loaded here.</summary>
    private static void HandleObjectRPC(RoutedRPCData data)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }
}
