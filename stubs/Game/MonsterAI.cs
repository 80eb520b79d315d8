// Stand-in for Valheim's MonsterAI: a creature's mind. MonoUpdaters runs UpdateAI for all of them each
// frame: they wander around where they were made, and look for the player.
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : MonoBehaviour
{
    internal static readonly List<MonsterAI> s_instances = new List<MonsterAI>();

    public float m_viewRange = 30f;
    private Character m_character;
    private Vector3 m_spawnPoint;
    private Vector3 m_target;
    private float m_thinkTimer;
    private System.Random m_rng;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        m_target = m_spawnPoint;
        m_rng = new System.Random(GetInstanceID());
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>
    /// Creatures here only wander within 10 units of spawn on each axis and walk toward a seen
    /// local player; the game's MonsterAI also picks targets and attacks.
    /// </summary>
    public void UpdateAI(float dt)
    {
        if (m_character == null || !m_character.IsOwner()) return;
        m_thinkTimer -= dt;
        Player player = Player.m_localPlayer;
        bool seesPlayer = player != null && Vector3.Distance(player.transform.position, transform.position) < m_viewRange;
        if (m_thinkTimer <= 0f)
        {
            m_thinkTimer = 2f + (float)m_rng.NextDouble() * 3f;
            m_target = m_spawnPoint + new Vector3((float)m_rng.NextDouble() * 20f - 10f, 0f, (float)m_rng.NextDouble() * 20f - 10f);
        }
        Vector3 to = (seesPlayer ? player.transform.position : m_target) - transform.position;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude > 1.5f ? to.normalized : Vector3.zero);
    }
}
