// Stand-in for Valheim's MonoUpdaters: the game's shared update loop. Instead of an Update on every
// creature and piece, this one object runs them all: creatures' AI and movement, and the support of a
// batch of built pieces.
using UnityEngine;

public partial class MonoUpdaters : MonoBehaviour
{
    public int m_wearBatch = 50;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        var all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++)
            if (all[i] != null) all[i].CustomFixedUpdate(dt);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        var ais = MonsterAI.s_instances;
        for (int i = 0; i < ais.Count; i++)
            if (ais[i] != null) ais[i].UpdateAI(dt);
        WearNTear.UpdateBatch(m_wearBatch);
    }
}
