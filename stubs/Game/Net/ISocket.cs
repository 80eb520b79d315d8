// Stand-in for Valheim's ISocket: one connection to a peer that sends and receives whole ZPackages.
public partial interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next package received, or null when none is waiting.</summary>
    ZPackage Recv();
    bool GotNewData();
    /// <summary>Bytes handed to Send that have not gone onto the wire yet.</summary>
    int GetSendQueueSize();
    int GetCurrentSendRate();
    bool IsHost();
    void Dispose();
    void Close();
    void Flush();
    string GetEndPointString();
    string GetHostName();
    /// <summary>A listening socket: the next incoming connection, or null when none is waiting.</summary>
    ISocket Accept();
    int GetHostPort();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}
