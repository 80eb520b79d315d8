// Stand-in for Valheim's ZSocket2: an ISocket over a plain TCP connection (here always on the loopback),
// or, after StartHost, the listening socket that accepts them. Each package goes on the wire as
// [int length][byte kind][bytes]; besides the game's packages (kind 0) the socket sends its own
// transport ping once a second (kind 1, answered at once by the other side's receive thread as kind 2),
// which gives the network round trip GetConnectionQuality reports, apart from the game's own ping.
// TCP tells nothing about lost packets, so the connection quality is not available (0).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public partial class ZSocket2 : ISocket, IDisposable
{
    private const byte KindData = 0, KindPing = 1, KindPong = 2;
    private const int MaxPackage = 64 * 1024 * 1024;

    private TcpListener m_listner;
    private TcpClient m_socket;
    private NetworkStream m_stream;
    private readonly bool m_isHost;
    private string m_endpoint = "";
    private string m_hostName = "";
    private int m_hostPort;

    private volatile bool m_connected;
    private volatile bool m_closed;
    private readonly ConcurrentQueue<ZPackage> m_pkgQueue = new ConcurrentQueue<ZPackage>();
    private readonly BlockingCollection<byte[]> m_sendQueue = new BlockingCollection<byte[]>();
    private int m_sendQueueSize;
    private long m_totalSent, m_totalRecv;
    private float m_outRate, m_inRate;
    private int m_ping;
    private int m_lastSendRate;

    /// <summary>An unconnected socket; StartHost makes it a listener, Connect a client.</summary>
    public ZSocket2()
    {
    }

    /// <summary>A connection accepted by a listener (this side is the host).</summary>
    private ZSocket2(TcpClient client)
    {
        m_isHost = true;
        Attach(client);
    }

    /// <summary>Starts connecting to host:port in the background; IsConnected turns true once connected,
    /// and Failed once it cannot.</summary>
    public static ZSocket2 Connect(string host, int port)
    {
        var s = new ZSocket2 { m_hostName = host, m_hostPort = port, m_endpoint = host + ":" + port };
        new Thread(() =>
        {
            try
            {
                var c = new TcpClient { NoDelay = true };
                c.Connect(host, port);
                if (s.m_closed) { c.Close(); return; }
                s.Attach(c);
            }
            catch { s.Failed = true; }
        }) { IsBackground = true, Name = "ZSocket2 connect" }.Start();
        return s;
    }

    /// <summary>True when a connect attempt did not succeed.</summary>
    public bool Failed { get; private set; }

    private void Attach(TcpClient client)
    {
        client.NoDelay = true;
        m_socket = client;
        m_stream = client.GetStream();
        if (client.Client.RemoteEndPoint is IPEndPoint ep)
        {
            m_endpoint = ep.Address + ":" + ep.Port;
            if (m_hostName.Length == 0) m_hostName = ep.Address.ToString();
            if (m_hostPort == 0) m_hostPort = ep.Port;
        }
        m_connected = true;
        new Thread(ReceiveLoop) { IsBackground = true, Name = "ZSocket2 receive" }.Start();
        new Thread(SendLoop) { IsBackground = true, Name = "ZSocket2 send" }.Start();
    }

    // -------------------- Listening --------------------

    /// <summary>Listens on 127.0.0.1:port; false when the port cannot be had.</summary>
    public bool StartHost(int port)
    {
        try
        {
            m_listner = new TcpListener(IPAddress.Loopback, port);
            m_listner.Start();
            m_hostPort = ((IPEndPoint)m_listner.LocalEndpoint).Port;
            m_endpoint = "127.0.0.1:" + m_hostPort;
            return true;
        }
        catch
        {
            m_listner = null;
            return false;
        }
    }

    public ISocket Accept()
    {
        if (m_listner == null) return null;
        try { return m_listner.Pending() ? new ZSocket2(m_listner.AcceptTcpClient()) : null; }
        catch { return null; }
    }

    // -------------------- The wire --------------------

    private void SendLoop()
    {
        var clock = Stopwatch.StartNew();
        double nextPing = 0, nextRate = 1;
        long lastSent = 0, lastRecv = 0;
        try
        {
            while (m_connected)
            {
                double now = clock.Elapsed.TotalSeconds;
                if (now >= nextPing)
                {
                    nextPing = now + 1;
                    Write(Frame(KindPing, BitConverter.GetBytes(Stopwatch.GetTimestamp())));
                }
                if (now >= nextRate)
                {
                    // Bytes per second over the last second, both ways.
                    double dt = now - nextRate + 1;
                    long sent = Interlocked.Read(ref m_totalSent), recv = Interlocked.Read(ref m_totalRecv);
                    m_outRate = (float)((sent - lastSent) / dt);
                    m_inRate = (float)((recv - lastRecv) / dt);
                    lastSent = sent; lastRecv = recv;
                    nextRate = now + 1;
                }
                if (m_sendQueue.TryTake(out byte[] frame, 100))
                {
                    Write(frame);
                    if (frame[4] == KindData) Interlocked.Add(ref m_sendQueueSize, -(frame.Length - 5));
                }
            }
        }
        catch { }
        Lost();
    }

    private void Write(byte[] frame)
    {
        m_stream.Write(frame, 0, frame.Length);
        Interlocked.Add(ref m_totalSent, frame.Length);
    }

    private static byte[] Frame(byte kind, byte[] data)
    {
        var frame = new byte[data.Length + 5];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        frame[4] = kind;
        data.CopyTo(frame, 5);
        return frame;
    }

    private void ReceiveLoop()
    {
        var head = new byte[5];
        try
        {
            while (m_connected)
            {
                if (!ReadFully(head)) break;
                int length = BitConverter.ToInt32(head, 0);
                if (length < 0 || length > MaxPackage) break;
                var data = new byte[length];
                if (!ReadFully(data)) break;
                Interlocked.Add(ref m_totalRecv, length + 5);
                switch (head[4])
                {
                    case KindData: m_pkgQueue.Enqueue(new ZPackage(data)); break;
                    case KindPing: m_sendQueue.Add(Frame(KindPong, data)); break;
                    case KindPong:
                        long sentAt = BitConverter.ToInt64(data, 0);
                        m_ping = (int)Math.Max(1, (Stopwatch.GetTimestamp() - sentAt) * 1000 / Stopwatch.Frequency);
                        break;
                }
            }
        }
        catch { }
        Lost();
    }

    private bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    private void Lost()
    {
        if (!m_connected) return;
        m_connected = false;
        try { m_socket?.Close(); } catch { }
    }

    // -------------------- ISocket --------------------

    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null) return;
        byte[] data = pkg.GetArray();
        Interlocked.Add(ref m_sendQueueSize, data.Length);
        m_lastSendRate += data.Length;
        try { m_sendQueue.Add(Frame(KindData, data)); }
        catch { }
    }

    public ZPackage Recv() => m_pkgQueue.TryDequeue(out ZPackage pkg) ? pkg : null;

    public bool GotNewData() => !m_pkgQueue.IsEmpty;

    public int GetSendQueueSize() => Math.Max(0, Volatile.Read(ref m_sendQueueSize));

    public int GetCurrentSendRate() => (int)m_outRate;

    public bool IsHost() => m_isHost;

    public void Flush()
    {
        // Packages leave on the send thread as soon as they are queued.
    }

    public string GetEndPointString() => m_endpoint;

    public string GetHostName() => m_hostName;

    public int GetHostPort() => m_hostPort;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 0f;   // not available over TCP
        remoteQuality = 0f;
        ping = m_connected ? m_ping : 0;
        outByteSec = m_connected ? m_outRate : 0f;
        inByteSec = m_connected ? m_inRate : 0f;
    }

    public void Close()
    {
        m_closed = true;
        if (m_listner != null) { try { m_listner.Stop(); } catch { } m_listner = null; }
        if (m_connected)
        {
            // What is queued goes out first, within a short while.
            var until = DateTime.UtcNow.AddMilliseconds(500);
            while (m_sendQueue.Count > 0 && m_connected && DateTime.UtcNow < until) Thread.Sleep(5);
        }
        Lost();
    }

    public void Dispose() => Close();
}
