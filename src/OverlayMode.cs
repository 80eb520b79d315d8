namespace ValPerfMonitor
{
    /// <summary>
    /// How much the live overlay shows. The overlay key steps through these in order and wraps
    /// back to Off.
    /// </summary>
    internal enum OverlayMode
    {
        Off,
        Compact,
        Full
    }
}
