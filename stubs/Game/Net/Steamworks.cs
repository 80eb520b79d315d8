// Stand-in for the few Steamworks.NET types the server's code names. Steam is not available here:
// every call answers that there is no connection.
namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3
    }

    public struct HSteamNetConnection
    {
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0u);
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public float m_flConnectionQualityLocal;
        public float m_flConnectionQualityRemote;
        public float m_flOutBytesPerSec;
        public float m_flInBytesPerSec;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    public static class SteamGameServerNetworkingSockets
    {
        /// <summary>No Steam here: always k_EResultNoConnection, the status left as it was.</summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus,
            int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
            => EResult.k_EResultNoConnection;
    }
}
