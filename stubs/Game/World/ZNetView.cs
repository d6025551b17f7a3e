// Stand-in for the game's networked-object component (ZNetView); own code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[DefaultExecutionOrder(-1000)]
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    public ZDO m_zdo;
    // Set by ZNetScene while it instantiates an object for an existing ZDO.
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public static bool m_ghostInit;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (!m_ghostInit && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public void SetPersistent(bool persistent) { if (m_zdo != null) m_zdo.Persistent = persistent; }
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (IsValid() && m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, scale); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // To the owner of the ZDO (this process when it owns it).
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long owner = m_zdo.GetOwner();
        // An unowned ZDO (owner 0) runs the call only in this process here. The game's view hands
        // the owner to the routed RPC, where 0 means everybody, so there the call also goes to
        // every peer.
        if (owner == 0L || owner == ZDOMan.GetSessionID()) HandleRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
        else InvokeRPC(owner, method, parameters);
    }

    // To one peer, or to everybody (this process included).
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long self = ZDOMan.GetSessionID();
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (targetID == Everybody)
        {
            if (rpc != null) rpc.RecordForPeers(m_zdo.m_uid, method, parameters);
            HandleRoutedRPC(self, method, parameters);
        }
        else if (targetID == self) HandleRoutedRPC(self, method, parameters);
        else if (rpc != null) rpc.Record(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out RoutedMethod m)) m.Invoke(sender, parameters);
    }
}
