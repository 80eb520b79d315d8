// Stand-in for Valheim's ZDO: one world object's saved state (prefab, position, rotation, owner and
// named values). Every change raises the data revision, which is how changes are found to send on.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent = true;
    public uint m_dataRevision;
    public uint m_ownerRevision;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private Vector2s m_sector;
    private Dictionary<int, float> m_floats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    internal bool m_destroyed;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            Vector2s old = m_sector;
            m_sector = sector;
            ZDOMan.instance?.SectorChanged(this, old);
        }
        IncreaseDataRevision();
    }

    public Vector2s GetSector() => m_sector;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot)) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    // ---- ownership: the peer (session id) that simulates and writes this object ----

    public long GetOwner() => m_owner;

    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public bool HasOwner() => m_owner != 0L;

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        m_ownerRevision++;
    }

    public bool IsValid() => !m_destroyed;

    // ---- named values ----

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);

    public void Set(int hash, float value)
    {
        if (m_floats == null) m_floats = new Dictionary<int, float>();
        if (m_floats.TryGetValue(hash, out float old) && old == value) return;
        m_floats[hash] = value;
        IncreaseDataRevision();
    }

    public void Set(int hash, int value)
    {
        if (m_ints == null) m_ints = new Dictionary<int, int>();
        if (m_ints.TryGetValue(hash, out int old) && old == value) return;
        m_ints[hash] = value;
        IncreaseDataRevision();
    }

    public void Set(int hash, long value)
    {
        if (m_longs == null) m_longs = new Dictionary<int, long>();
        if (m_longs.TryGetValue(hash, out long old) && old == value) return;
        m_longs[hash] = value;
        IncreaseDataRevision();
    }

    public void Set(int hash, string value)
    {
        if (m_strings == null) m_strings = new Dictionary<int, string>();
        if (m_strings.TryGetValue(hash, out string old) && old == value) return;
        m_strings[hash] = value;
        IncreaseDataRevision();
    }

    public float GetFloat(string name, float defaultValue = 0f)
        => m_floats != null && m_floats.TryGetValue(name.GetStableHashCode(), out float v) ? v : defaultValue;

    public int GetInt(string name, int defaultValue = 0)
        => m_ints != null && m_ints.TryGetValue(name.GetStableHashCode(), out int v) ? v : defaultValue;

    public long GetLong(string name, long defaultValue = 0L)
        => m_longs != null && m_longs.TryGetValue(name.GetStableHashCode(), out long v) ? v : defaultValue;

    public string GetString(string name, string defaultValue = "")
        => m_strings != null && m_strings.TryGetValue(name.GetStableHashCode(), out string v) ? v : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;

    public void IncreaseDataRevision() => m_dataRevision++;

    // ---- the world file ----

    internal void Save(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID);
        w.Write(m_prefab);
        w.Write(m_position.x); w.Write(m_position.y); w.Write(m_position.z);
        w.Write(m_rotation.x); w.Write(m_rotation.y); w.Write(m_rotation.z); w.Write(m_rotation.w);
        w.Write(m_dataRevision);
        w.Write(m_persistent);
        WriteMap(w, m_floats, (b, v) => b.Write(v));
        WriteMap(w, m_ints, (b, v) => b.Write(v));
        WriteMap(w, m_longs, (b, v) => b.Write(v));
        WriteMap(w, m_strings, (b, v) => b.Write(v ?? ""));
    }

    internal static ZDO Load(BinaryReader r)
    {
        var uid = new ZDOID(r.ReadInt64(), r.ReadUInt32());
        int prefab = r.ReadInt32();
        var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var zdo = new ZDO(uid, pos)
        {
            m_prefab = prefab,
            m_rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            m_dataRevision = r.ReadUInt32(),
            m_persistent = r.ReadBoolean()
        };
        zdo.m_floats = ReadMap(r, b => b.ReadSingle());
        zdo.m_ints = ReadMap(r, b => b.ReadInt32());
        zdo.m_longs = ReadMap(r, b => b.ReadInt64());
        zdo.m_strings = ReadMap(r, b => b.ReadString());
        return zdo;
    }

    private static void WriteMap<T>(BinaryWriter w, Dictionary<int, T> map, System.Action<BinaryWriter, T> write)
    {
        w.Write(map?.Count ?? 0);
        if (map == null) return;
        foreach (var kv in map) { w.Write(kv.Key); write(w, kv.Value); }
    }

    private static Dictionary<int, T> ReadMap<T>(BinaryReader r, System.Func<BinaryReader, T> read)
    {
        int n = r.ReadInt32();
        if (n == 0) return null;
        var map = new Dictionary<int, T>(n);
        for (int i = 0; i < n; i++) { int k = r.ReadInt32(); map[k] = read(r); }
        return map;
    }
}
