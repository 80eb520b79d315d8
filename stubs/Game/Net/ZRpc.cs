// Stand-in for Valheim's ZRpc: the RPC channel of one peer connection. Calls go out as a package of
// the method name's stable hash and the packed arguments; the handlers are kept in m_functions under
// that hash, each holder keeping the registered delegate in m_action. Hash 0 is the ping: every
// m_pingInterval seconds a ping goes out (m_pingTimer goes back to 0), the other side answers at once,
// and the answer puts m_timeSinceLastPing back to 0. m_sentData and m_recvData count the bytes.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRpc : IDisposable
{
    public interface RpcMethodBase
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        public Action<ZRpc> m_action;
        public RpcMethod(Action<ZRpc> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc);
    }

    public class RpcMethod<T> : RpcMethodBase
    {
        public Action<ZRpc, T> m_action;
        public RpcMethod(Action<ZRpc, T> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, (T)Read(pkg, typeof(T)));
    }

    public class RpcMethod<T, U> : RpcMethodBase
    {
        public Action<ZRpc, T, U> m_action;
        public RpcMethod(Action<ZRpc, T, U> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var t = (T)Read(pkg, typeof(T));
            m_action(rpc, t, (U)Read(pkg, typeof(U)));
        }
    }

    public class RpcMethod<T, U, V> : RpcMethodBase
    {
        public Action<ZRpc, T, U, V> m_action;
        public RpcMethod(Action<ZRpc, T, U, V> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var t = (T)Read(pkg, typeof(T));
            var u = (U)Read(pkg, typeof(U));
            m_action(rpc, t, u, (V)Read(pkg, typeof(V)));
        }
    }

    public class RpcMethod<T, U, V, B> : RpcMethodBase
    {
        public Action<ZRpc, T, U, V, B> m_action;
        public RpcMethod(Action<ZRpc, T, U, V, B> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var t = (T)Read(pkg, typeof(T));
            var u = (U)Read(pkg, typeof(U));
            var v = (V)Read(pkg, typeof(V));
            m_action(rpc, t, u, v, (B)Read(pkg, typeof(B)));
        }
    }

    private ISocket m_socket;
    private ZPackage m_pkg = new ZPackage();
    private int m_sentPackages;
    private int m_sentData;
    private int m_recvPackages;
    private int m_recvData;
    private float m_pingTimer;
    private float m_timeSinceLastPing;
    private readonly Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();

    public static float m_pingInterval = 1f;
    public static float m_timeout = 30f;

    public enum ErrorCode { Success, Disconnected }

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Dispose()
    {
        m_socket?.Dispose();
    }

    // -------------------- Handlers --------------------

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T>(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T, U, V, B>(f);

    // -------------------- Sending --------------------

    /// <summary>Sends a call: the name's hash, then the arguments. m_pkg keeps what went out until the next call.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        m_pkg.Clear();
        m_pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref m_pkg);
        SendPackage(m_pkg);
    }

    private void SendPackage(ZPackage pkg)
    {
        m_sentPackages++;
        m_sentData += pkg.Size();
        m_socket.Send(pkg);
    }

    private void SendPing(bool ping)
    {
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(ping);
        SendPackage(pkg);
    }

    // -------------------- Receiving --------------------

    /// <summary>Runs once a frame: handles what has arrived, sends the ping when due, and reports a
    /// dropped connection or one silent for m_timeout seconds as Disconnected.</summary>
    public ErrorCode Update(float dt)
    {
        if (m_socket == null) return ErrorCode.Disconnected;
        // What arrived before a connection closed is still handled (a "Disconnect" says goodbye).
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            m_recvPackages++;
            m_recvData += pkg.Size();
            try
            {
                HandlePackage(pkg);
            }
            catch (Exception e)
            {
                Debug.LogError("ZRpc: error handling a package: " + e);
            }
        }
        if (!IsConnected()) return ErrorCode.Disconnected;
        UpdatePing(dt);
        return m_timeSinceLastPing > m_timeout ? ErrorCode.Disconnected : ErrorCode.Success;
    }

    private void UpdatePing(float dt)
    {
        m_pingTimer += dt;
        if (m_pingTimer > m_pingInterval)
        {
            m_pingTimer = 0f;
            SendPing(true);
        }
        m_timeSinceLastPing += dt;
    }

    private void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (hash == 0)
        {
            if (package.ReadBool()) SendPing(false);   // a ping: answer it
            else m_timeSinceLastPing = 0f;             // the answer to ours
            return;
        }
        if (m_functions.TryGetValue(hash, out RpcMethodBase method))
            method.Invoke(this, package);
    }

    // -------------------- Packing --------------------

    /// <summary>Packs the arguments by their runtime types.</summary>
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object p in parameters) Write(pkg, p);
    }

    public static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case short v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case string[] v: pkg.Write(v.Length); foreach (string s in v) pkg.Write(s); break;
            case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
            case null: throw new ArgumentNullException(nameof(p), "ZRpc: a null argument cannot be sent");
            default: throw new ArgumentException("ZRpc: cannot send a " + p.GetType().Name);
        }
    }

    /// <summary>Reads one argument of the given type.</summary>
    public static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(string[]))
        {
            var a = new string[pkg.ReadInt()];
            for (int i = 0; i < a.Length; i++) a[i] = pkg.ReadString();
            return a;
        }
        if (type == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var l = new List<string>(n);
            for (int i = 0; i < n; i++) l.Add(pkg.ReadString());
            return l;
        }
        throw new ArgumentException("ZRpc: cannot read a " + type.Name);
    }
}
