// Stand-in for Valheim's ZSteamSocket, the ISocket over Steam's networking sockets. There is no Steam
// here: the type exists for the build (the server's code checks for it and reads its m_con); none is
// ever created, and one that were would say it is not connected and report nothing.
using Steamworks;

public partial class ZSteamSocket : ISocket
{
    private HSteamNetConnection m_con = HSteamNetConnection.Invalid;

    public bool IsConnected() => false;
    public void Send(ZPackage pkg) { }
    public ZPackage Recv() => null;
    public bool GotNewData() => false;
    public int GetSendQueueSize() => 0;
    public int GetCurrentSendRate() => 0;
    public bool IsHost() => false;
    public void Dispose() { }
    public void Close() { }
    public void Flush() { }
    public void Update() { }
    public string GetEndPointString() => "";
    public string GetHostName() => "";
    public ISocket Accept() => null;
    public int GetHostPort() => 0;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = outByteSec = inByteSec = 0f;
        ping = 0;
    }
}
