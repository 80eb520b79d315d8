// Stand-in for Valheim's TextInput: the text box the game opens for names and signs. While it is
// visible it has the keyboard: the player does not walk.
using UnityEngine;

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(bool visible) => m_visible = visible;
}
