// Stand-in for Valheim's Player: the player's character. The local one (m_localPlayer) walks with
// the movement keys (unless a text box has the keys: TextInput.IsVisible), teleports (IsTeleporting
// while the target area loads), and knows the crafting station it is using.
using UnityEngine;

public partial class Player : Character
{
    public static Player m_localPlayer;

    public string m_playerName = "Viking";
    public float m_runSpeed = 7f;

    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTarget;
    private Quaternion m_teleportRotation;
    private bool m_distantTeleport;
    private CraftingStation m_currentStation;
    internal float m_spawnTime = -1f;

    protected override void Awake()
    {
        base.Awake();
        m_walkSpeed = 5f;
        // The player's ZDO is not kept in the world file.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().m_persistent = false;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        ZNet.instance?.SetReferencePosition(transform.position);
    }

    /// <summary>The player has arrived in the world.</summary>
    public void OnSpawned()
    {
        m_spawnTime = Time.time;
        m_teleporting = false;
        Debug.Log("Player " + m_playerName + " spawned at " + transform.position + " (" + GetCurrentBiome() + ")");
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        WorldGenerator gen = WorldGenerator.instance;
        if (gen == null) return Heightmap.Biome.None;
        Vector3 p = transform.position;
        return gen.GetBiome(p.x, p.z);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsTeleporting() => m_teleporting;

    /// <summary>Starts a teleport: after a moment the player is moved, then waits there until the
    /// zone has loaded. False while a teleport is already under way.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTarget = pos;
        m_teleportRotation = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    private void Update()
    {
        if (m_localPlayer != this) return;
        if (m_teleporting) { UpdateTeleport(Time.deltaTime); return; }
        // Movement keys, unless the keys are taken by a text box (or a panel that says it is one).
        Vector3 dir = Vector3.zero;
        if (!TextInput.IsVisible() && !InventoryGui.IsVisible())
        {
            if (Input.GetKey(KeyCode.W)) dir += Vector3.forward;
            if (Input.GetKey(KeyCode.S)) dir += Vector3.back;
            if (Input.GetKey(KeyCode.A)) dir += Vector3.left;
            if (Input.GetKey(KeyCode.D)) dir += Vector3.right;
            m_walkSpeed = Input.GetKey(KeyCode.LeftShift) ? m_runSpeed : 5f;
        }
        SetMoveDir(dir.normalized);
        if (m_currentStation != null && Vector3.Distance(m_currentStation.transform.position, transform.position) > m_currentStation.m_useDistance)
            m_currentStation = null;
    }

    private void UpdateTeleport(float dt)
    {
        m_teleportTimer += dt;
        if (m_teleportTimer > 1f && transform.position != m_teleportTarget)
        {
            transform.position = m_teleportTarget;
            transform.rotation = m_teleportRotation;
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(m_teleportTarget);
        }
        ZoneSystem zs = ZoneSystem.instance;
        if (m_teleportTimer > 2f && zs != null && zs.IsZoneLoaded(m_teleportTarget))
        {
            Vector3 p = m_teleportTarget;
            p.y = zs.GetGroundHeight(p);
            transform.position = p;
            m_teleporting = false;
            Debug.Log("Player teleported to " + p);
        }
    }
}
