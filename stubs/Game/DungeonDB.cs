// Stand-in for Valheim's DungeonDB: the dungeon rooms, collected from the dungeon locations' prefabs
// when the world starts.
using System.Collections.Generic;
using UnityEngine;

public partial class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;

    private List<Room> m_rooms = new List<Room>();
    private Dictionary<int, Room> m_roomByHash = new Dictionary<int, Room>();

    private void Awake()
    {
        instance = this;
        m_rooms = new List<Room>();
        m_roomByHash = new Dictionary<int, Room>();
    }

    private void Start()
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return;
        foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
        {
            if (!loc.m_dungeon || loc.m_prefab == null) continue;
            foreach (Room room in loc.m_prefab.GetComponentsInChildren<Room>(true))
            {
                m_rooms.Add(room);
                m_roomByHash[(loc.m_prefabName + "/" + room.name).GetStableHashCode()] = room;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
