// Stand-in for Valheim's Hud: the in-game screen. Its loading screen (m_loadingScreen) covers the
// world until the player has spawned and a moment after, and while the player teleports.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_loadingScreen;

    private void Awake()
    {
        instance = this;
        m_loadingScreen = new GameObject("LoadingScreen");
        m_loadingScreen.transform.SetParent(transform, false);
        m_loadingScreen.SetActive(true);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool loading = player == null || player.m_spawnTime < 0f || Time.time - player.m_spawnTime < 1f || player.IsTeleporting();
        if (m_loadingScreen.activeSelf != loading) m_loadingScreen.SetActive(loading);
    }
}
