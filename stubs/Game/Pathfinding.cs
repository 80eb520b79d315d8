// Stand-in for Valheim's Pathfinding: the navigation tiles (64 m) around the player, each with its
// links (jumps and steps between walkable places, one per obstacle in the tile). Tiles that fall out
// of range are queued for removal with their links and removed a few per frame.
using System.Collections.Generic;
using UnityEngine;

public partial class Pathfinding : MonoBehaviour
{
    private partial class NavMeshTile
    {
        public Vector2s m_tile;
        public List<KeyValuePair<Vector3, int>> m_links1 = new List<KeyValuePair<Vector3, int>>();
        public List<KeyValuePair<Vector3, int>> m_links2 = new List<KeyValuePair<Vector3, int>>();
    }

    public static Pathfinding instance;

    public int m_tileArea = 2;           // tiles kept around the player: 5 x 5
    public int m_removePerFrame = 64;    // queued links released per frame

    private Dictionary<Vector2s, NavMeshTile> m_tiles = new Dictionary<Vector2s, NavMeshTile>();
    private Queue<int> m_linkRemoveQueue = new Queue<int>();
    private Queue<Vector2s> m_tileRemoveQueue = new Queue<Vector2s>();
    private readonly List<ZDO> m_tempObjects = new List<ZDO>();
    private float m_updateTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        // Queued links and tiles are released a few at a time.
        for (int i = 0; i < m_removePerFrame && m_linkRemoveQueue.Count > 0; i++) m_linkRemoveQueue.Dequeue();
        if (m_linkRemoveQueue.Count == 0 && m_tileRemoveQueue.Count > 0) m_tileRemoveQueue.Dequeue();

        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.1f) return;
        m_updateTimer = 0f;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector2s center = ZoneSystem.GetZone(player.transform.position);
        // One missing tile is built per update, nearest first.
        for (int r = 0; r <= m_tileArea; r++)
            for (int y = center.y - r; y <= center.y + r; y++)
                for (int x = center.x - r; x <= center.x + r; x++)
                {
                    var id = new Vector2s(x, y);
                    if (m_tiles.ContainsKey(id)) continue;
                    BuildTile(id);
                    RemoveFarTiles(center);
                    return;
                }
        RemoveFarTiles(center);
    }

    private void BuildTile(Vector2s id)
    {
        var tile = new NavMeshTile { m_tile = id };
        m_tempObjects.Clear();
        ZDOMan.instance?.FindSectorObjects(id, 0, m_tempObjects);
        int n = 0;
        foreach (ZDO zdo in m_tempObjects)
        {
            // A link around each obstacle: one way in, one way out.
            Vector3 p = zdo.GetPosition();
            tile.m_links1.Add(new KeyValuePair<Vector3, int>(p, n));
            tile.m_links2.Add(new KeyValuePair<Vector3, int>(p, n++));
        }
        m_tiles[id] = tile;
    }

    private void RemoveFarTiles(Vector2s center)
    {
        List<Vector2s> far = null;
        foreach (Vector2s id in m_tiles.Keys)
            if (System.Math.Abs(id.x - center.x) > m_tileArea + 1 || System.Math.Abs(id.y - center.y) > m_tileArea + 1)
                (far ??= new List<Vector2s>()).Add(id);
        if (far == null) return;
        foreach (Vector2s id in far)
        {
            NavMeshTile tile = m_tiles[id];
            foreach (var link in tile.m_links1) m_linkRemoveQueue.Enqueue(link.Value);
            foreach (var link in tile.m_links2) m_linkRemoveQueue.Enqueue(link.Value);
            m_tileRemoveQueue.Enqueue(id);
            m_tiles.Remove(id);
        }
    }
}
