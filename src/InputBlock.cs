using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfMonitor;

/// <summary>
/// Lets the player click and drag the panel: while it is on, the game is told it is typing in a box,
/// which turns the cursor loose and releases all movement keys.
/// </summary>
internal sealed class InputBlock
{
    /// <summary>
    /// The flag is static because the static Postfix reads it.
    /// </summary>
    private static bool _active;
    private readonly Harmony _harmony = new Harmony("braterix.ValPerfMonitor.panel");
    private readonly ManualLogSource _log;

    public InputBlock(ManualLogSource log) => _log = log;

    public void Set(bool on)
    {
        // Repeating the same state is a no-op, so the patch is never applied twice.
        if (on == _active) return;
        _active = on;
        try
        {
            if (on)
            {
                _harmony.Patch(AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible)),
                    postfix: new HarmonyMethod(typeof(InputBlock), nameof(Postfix)));
            }
            else
                _harmony.UnpatchSelf();
        }
        catch (System.Exception e)
        {
            _log.LogWarning("Could not " + (on ? "free" : "restore") + " the mouse cursor: " + e.Message);
        }
    }

    private static void Postfix(ref bool __result)
    {
        // The result is forced only while the panel holds input. Otherwise the game's own answer
        // stands.
        if (_active) __result = true;
    }
}
