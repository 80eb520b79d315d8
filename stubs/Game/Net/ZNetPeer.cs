// Stand-in for Valheim's ZNetPeer: one connected peer as ZNet knows it: its socket and RPC channel,
// its session id once the join is through (IsReady), the player's name, character and the position
// the world around it is sent for (m_refPos).
using System;
using UnityEngine;

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>True once the server has accepted the peer (its session id is known).</summary>
    public bool IsReady() => m_uid != 0L;

    public void Dispose()
    {
        m_socket?.Dispose();
        m_rpc?.Dispose();
    }
}
