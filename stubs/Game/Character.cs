// Stand-in for Valheim's Character: a creature or player. All live ones are listed
// (GetAllCharacters); MonoUpdaters moves them each fixed step, and the owner writes the position
// to the ZDO.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_walkSpeed = 2f;
    protected ZNetView m_nview;
    protected Vector3 m_moveDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>One physics step: the owner moves the character and writes where it is.</summary>
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner())
        {
            // Someone else simulates it: follow its ZDO.
            transform.position = m_nview.GetZDO().GetPosition();
            return;
        }
        if (m_moveDir.sqrMagnitude > 0.0001f)
        {
            Vector3 p = transform.position + m_moveDir * (m_walkSpeed * fixedDeltaTime);
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null) p.y = zs.GetGroundHeight(p);
            transform.position = p;
        }
        m_nview.GetZDO().SetPosition(transform.position);
    }
}
