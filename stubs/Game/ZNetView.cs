// Stand-in for Valheim's ZNetView: the link between a loaded object and its ZDO. An object made by
// ZNetScene.CreateObject takes that ZDO; one instantiated any other way (the player) makes a new ZDO.
// Routed calls sent to the object are run by the handlers registered here (m_functions).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    // The ZDO the object being instantiated by ZNetScene.CreateObject belongs to.
    internal static ZDO m_initZDO;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.m_persistent = m_persistent;
        }
        if (m_zdo == null) return;
        transform.position = m_zdo.GetPosition();
        transform.rotation = m_zdo.GetRotation();
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(this);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public string GetPrefabName() => gameObject.name.Replace("(Clone)", "").Trim();

    // ---- routed calls to this object ----

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod<T, U>(f);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);

    /// <summary>Runs a routed call meant for this object.</summary>
    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions != null && m_functions.TryGetValue(rpcData.m_methodHash, out ZRoutedRpc.RoutedMethodBase method))
            method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }
}
