// Stand-in for Valheim's ZDOMan, its network half: world objects (ZDOs) carried between peers in the
// "ZDOData" peer message. Each peer is sent the ZDOs it does not have in their latest revision: a
// client sends the ones it owns, the server the ones near that peer that the peer does not own, in
// batches of at most m_dataPerTick bytes, 20 times a second, held back while the socket's send queue
// is over that size. Objects destroyed here are named to the peers that had them. On the server,
// ReleaseNearbyZDOS hands ownerless objects near a peer to it and takes back the ones it left behind.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        /// <summary>Per ZDO the peer has: its owner and data revisions as last sent or received.</summary>
        public readonly Dictionary<ZDOID, (uint owner, uint data)> m_zdos = new Dictionary<ZDOID, (uint owner, uint data)>();
        /// <summary>ZDOs the peer had that are gone here, to name in the next message.</summary>
        public readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    }

    public static int m_dataPerTick = 10240;
    private const float SendInterval = 0.05f;
    private const float ReleaseInterval = 2f;

    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private float m_sendTimer;
    private float m_releaseTimer;
    private float m_statTimer;
    private int m_zdosSent, m_zdosRecv;
    private int m_zdosSentLastSec, m_zdosRecvLastSec;
    /// <summary>Whether world data has come from a peer: a client places its player only then.</summary>
    internal bool m_gotData;
    private readonly List<ZDO> m_tempSend = new List<ZDO>();
    private readonly List<ZDO> m_tempNearSend = new List<ZDO>();

    // -------------------- Peers --------------------

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    /// <summary>On the server, a leaving peer's temporary objects (its player) go with it, and what it
    /// owned becomes nobody's.</summary>
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = FindPeer(netPeer);
        if (peer == null) return;
        m_peers.Remove(peer);
        if (ZNet.instance == null || !ZNet.instance.IsServer() || netPeer.m_uid == 0L) return;
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            if (zdo.GetOwner() != netPeer.m_uid) continue;
            if (!zdo.m_persistent) DestroyZDO(zdo);
            else zdo.SetOwner(0L);
        }
    }

    private ZDOPeer FindPeer(ZNetPeer netPeer)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer == netPeer) return peer;
        return null;
    }

    private ZDOPeer FindPeer(ZRpc rpc)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_rpc == rpc) return peer;
        return null;
    }

    /// <summary>World objects sent to peers in the last second.</summary>
    public int GetSentZDOs() => m_zdosSentLastSec;

    /// <summary>World objects received from peers in the last second.</summary>
    public int GetRecvZDOs() => m_zdosRecvLastSec;

    // -------------------- Every frame (from ZNet.UpdateNetwork) --------------------

    internal void UpdateNetwork(float dt)
    {
        m_statTimer += dt;
        if (m_statTimer >= 1f)
        {
            m_statTimer = 0f;
            m_zdosSentLastSec = m_zdosSent;
            m_zdosRecvLastSec = m_zdosRecv;
            m_zdosSent = m_zdosRecv = 0;
        }
        ZNet znet = ZNet.instance;
        if (znet == null) return;
        if (znet.IsServer())
        {
            m_releaseTimer += dt;
            if (m_releaseTimer >= ReleaseInterval)
            {
                m_releaseTimer = 0f;
                foreach (ZDOPeer peer in m_peers)
                    if (peer.m_peer.IsReady()) ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
            }
        }
        m_sendTimer += dt;
        if (m_sendTimer < SendInterval) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.IsReady()) SendZDOs(peer, false);
    }

    /// <summary>Who runs the objects near a peer: the ones in its area that nobody near runs become the
    /// peer's, the peer's own ones it has left behind become nobody's.</summary>
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        m_tempNearObjects.Clear();
        FindSectorObjects(zone, area + 1, m_tempNearObjects);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.m_persistent) continue;
            Vector2s s = zdo.GetSector();
            bool inArea = System.Math.Abs(s.x - zone.x) <= area && System.Math.Abs(s.y - zone.y) <= area;
            if (zdo.GetOwner() == uid) { if (!inArea) zdo.SetOwner(0L); }
            else if (inArea && (!zdo.HasOwner() || !IsInPeerActiveArea(s, zdo.GetOwner()))) zdo.SetOwner(uid);
        }
    }

    /// <summary>Whether the zone is within the active area of the peer (or this server) with that id.</summary>
    private bool IsInPeerActiveArea(Vector2s sector, long uid)
    {
        ZNet znet = ZNet.instance;
        if (znet == null) return false;
        Vector3 refPos;
        if (uid == GetSessionID())
        {
            if (znet.IsDedicated()) return false;   // a dedicated server runs nothing of its own near anyone
            refPos = znet.GetReferencePosition();
        }
        else
        {
            ZNetPeer peer = znet.GetPeer(uid);
            if (peer == null || !peer.IsReady()) return false;
            refPos = peer.m_refPos;
        }
        Vector2s zone = ZoneSystem.GetZone(refPos);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return System.Math.Abs(sector.x - zone.x) <= area && System.Math.Abs(sector.y - zone.y) <= area;
    }

    // -------------------- Sending --------------------

    /// <summary>Sends the peer what it lacks, up to m_dataPerTick bytes; false when nothing went (the
    /// socket's queue is full, or nothing has changed).</summary>
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        ISocket socket = peer.m_peer.m_socket;
        if (!flush && socket.GetSendQueueSize() > m_dataPerTick) return false;
        CollectToSend(peer, m_tempSend);
        if (m_tempSend.Count == 0 && peer.m_destroyed.Count == 0) return false;

        var pkg = new ZPackage();
        pkg.Write(peer.m_destroyed.Count);
        foreach (ZDOID id in peer.m_destroyed) pkg.Write(id);
        peer.m_destroyed.Clear();
        int sent = 0;
        foreach (ZDO zdo in m_tempSend)
        {
            if (!flush && pkg.Size() > m_dataPerTick) break;
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.m_ownerRevision);
            pkg.Write(zdo.m_dataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.m_persistent);
            zdo.Serialize(pkg);
            peer.m_zdos[zdo.m_uid] = (zdo.m_ownerRevision, zdo.m_dataRevision);
            sent++;
        }
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        m_zdosSent += sent;
        return true;
    }

    /// <summary>What the peer lacks: a client's own objects; on the server the objects near the peer
    /// (the ones it runs only when they have just been handed to it). Nearest first.</summary>
    private void CollectToSend(ZDOPeer peer, List<ZDO> toSend)
    {
        toSend.Clear();
        long uid = peer.m_peer.m_uid;
        if (ZNet.instance.IsServer())
        {
            Vector3 refPos = peer.m_peer.m_refPos;
            int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
            m_tempNearSend.Clear();
            FindSectorObjects(ZoneSystem.GetZone(refPos), area + 1, m_tempNearSend);
            // What the peer runs itself comes from it; it is only told when it has been given it.
            foreach (ZDO zdo in m_tempNearSend)
                if (zdo.GetOwner() != uid ? Lacks(peer, zdo) : LacksOwner(peer, zdo)) toSend.Add(zdo);
            toSend.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
        }
        else
        {
            long me = GetSessionID();
            foreach (ZDO zdo in m_objectsByID.Values)
                if (zdo.GetOwner() == me && Lacks(peer, zdo)) toSend.Add(zdo);
        }
    }

    private static bool LacksOwner(ZDOPeer peer, ZDO zdo)
        => !peer.m_zdos.TryGetValue(zdo.m_uid, out var known) || known.owner < zdo.m_ownerRevision;

    private static bool Lacks(ZDOPeer peer, ZDO zdo)
        => !peer.m_zdos.TryGetValue(zdo.m_uid, out var known) || known.owner < zdo.m_ownerRevision || known.data < zdo.m_dataRevision;

    /// <summary>ZDOMan.DestroyZDO's network half: the peers that had the object are told it is gone.</summary>
    partial void OnDestroyed(ZDO zdo)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_zdos.Remove(zdo.m_uid)) peer.m_destroyed.Add(zdo.m_uid);
    }

    // -------------------- Receiving --------------------

    /// <summary>Objects from a peer: the destroyed ones go, newer states are taken over, new objects are made.</summary>
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        if (peer == null) return;
        int destroyed = pkg.ReadInt();
        for (int i = 0; i < destroyed; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            peer.m_zdos.Remove(id);
            ZDO gone = GetZDO(id);
            if (gone != null) DestroyZDO(gone);
        }
        for (ZDOID id = pkg.ReadZDOID(); !id.IsNone(); id = pkg.ReadZDOID())
        {
            uint ownerRevision = pkg.ReadUInt();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            bool persistent = pkg.ReadBool();
            byte[] data = pkg.ReadByteArray();
            m_zdosRecv++;
            m_gotData = true;
            ZDO zdo = GetZDO(id);
            if (zdo == null)
            {
                zdo = ZDO.NetCreate(data);
                zdo.m_persistent = persistent;
                zdo.NetSetOwner(owner, ownerRevision);
                AddZDO(zdo);
            }
            else
            {
                if (ownerRevision > zdo.m_ownerRevision) zdo.NetSetOwner(owner, ownerRevision);
                if (dataRevision > zdo.m_dataRevision) zdo.NetApply(data);
            }
            peer.m_zdos[id] = (ownerRevision, dataRevision);
        }
    }
}
