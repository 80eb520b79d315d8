// Stand-in for Valheim's ZDOMan, its core: every world object's ZDO by id and by zone, creating and
// destroying them, the world file's part, and the per-frame pass over the objects near the player.
// The network half (peers, sending and receiving ZDOs) is in Net/.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private uint m_nextUid = 1;
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private readonly List<Vector3> m_tempRefPositions = new List<Vector3>();

    public ZDOMan()
    {
        instance = this;
        // A session id per game session: it marks the ZDOs this peer creates and owns.
        var rng = new System.Random(Guid.NewGuid().GetHashCode());
        s_sessionID = ((long)rng.Next(1, int.MaxValue) << 31) | (long)rng.Next();
    }

    public static long GetSessionID() => s_sessionID;

    // ---- creating, finding and destroying ----

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var uid = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = CreateNewZDO(uid, position, prefabHash);
        zdo.SetOwner(s_sessionID);
        return zdo;
    }

    /// <summary>A ZDO with a given id (one made elsewhere, or read from the world file).</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position);
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        AddZDO(zdo);
        return zdo;
    }

    private void AddZDO(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public int NrOfObjects() => m_objectsByID.Count;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list)) list.Remove(zdo);
        OnDestroyed(zdo);
    }

    /// <summary>Network half: tells the peers an object is gone.</summary>
    partial void OnDestroyed(ZDO zdo);

    internal void SectorChanged(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(oldSector, out List<ZDO> list)) list.Remove(zdo);
        AddToSector(zdo, zdo.GetSector());
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
            m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    /// <summary>The ZDOs in the zones within `area` zones of a zone (area 2: 5 x 5 zones).</summary>
    public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects)
    {
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
                if (m_objectsBySector.TryGetValue(new Vector2s(x, y), out List<ZDO> list))
                    sectorObjects.AddRange(list);
    }

    // ---- every frame (called from ZNet.Update) ----

    /// <summary>Walks the objects near each reference position: nobody's objects there become this
    /// peer's (single player and a server's own player). Sending is the network half's (ZNet.Update).</summary>
    public void Update(float dt)
    {
        ZNet znet = ZNet.instance;
        if (znet != null && znet.IsServer())
        {
            m_tempRefPositions.Clear();
            znet.GetReferencePositions(m_tempRefPositions);
            if (!znet.IsDedicated())
            {
                m_tempNearObjects.Clear();
                foreach (Vector3 pos in m_tempRefPositions)
                    FindSectorObjects(ZoneSystem.GetZone(pos), ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2, m_tempNearObjects);
                foreach (ZDO zdo in m_tempNearObjects)
                    if (!zdo.HasOwner()) zdo.SetOwner(s_sessionID);
            }
        }
    }

    // ---- the world file ----

    public void Save(BinaryWriter writer)
    {
        writer.Write(m_nextUid);
        int n = 0;
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.m_persistent) n++;
        writer.Write(n);
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.m_persistent) zdo.Save(writer);
    }

    public void Load(BinaryReader reader, int version)
    {
        m_nextUid = Math.Max(m_nextUid, reader.ReadUInt32());
        int n = reader.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            ZDO zdo = ZDO.Load(reader);
            AddZDO(zdo);
        }
    }

    public void ShutDown()
    {
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        if (instance == this) instance = null;
    }
}
