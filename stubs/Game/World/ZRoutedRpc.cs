// Stand-in for the game's routed RPCs (ZRoutedRpc) and the RPC handler wrapper shared with ZNetView; own code, written from the plug-in's callers.
// Calls for this process are delivered at once; calls for remote peers are recorded for tests.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// A registered handler: the delegate plus the types of its arguments after the sender.
public class RoutedMethod
{
    public Delegate m_action;
    public Type[] m_types;
    public RoutedMethod(Delegate action)
    {
        m_action = action;
        Type[] g = action.GetType().GetGenericArguments();
        m_types = g.Length == 0 ? new Type[0] : g[1..];
    }

    public void Invoke(long sender, object[] args)
    {
        var call = new object[m_types.Length + 1];
        call[0] = sender;
        for (int i = 0; i < m_types.Length; i++) call[i + 1] = Convert(args != null && i < args.Length ? args[i] : null, m_types[i]);
        try { m_action.DynamicInvoke(call); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    public static object Convert(object value, Type type)
    {
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (value is ZPackage pkg) return new ZPackage(pkg.GetArray());
        if (type.IsInstanceOfType(value)) return value;
        if (value is Enum) value = System.Convert.ToInt32(value);
        if (type.IsEnum) return Enum.ToObject(type, value);
        return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    // Stand-in only: a call recorded for a remote peer (or for the server in client mode).
    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public string m_methodName;
        public object[] m_parameters;
        public override string ToString() => m_methodName + " -> " + m_targetPeerID + (m_targetZDO.IsNone() ? "" : " (" + m_targetZDO + ")");
    }

    public bool m_server;
    public readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    public readonly List<RoutedRPCData> m_sent = new List<RoutedRPCData>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private static long Self => ZNet.GetUID();
    private long ServerID => ZNet.instance != null ? ZNet.instance.GetServerPeerID() : Self;
    private static IEnumerable<ZNetPeer> Peers => ZNet.instance != null ? ZNet.instance.GetPeers() : new List<ZNetPeer>();

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ServerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody)
        {
            RecordForPeers(targetZDO, methodName, parameters);
            Deliver(Self, targetZDO, methodName, parameters);
        }
        else if (targetPeerID == Self) Deliver(Self, targetZDO, methodName, parameters);
        else Record(targetPeerID, targetZDO, methodName, parameters);
    }

    public void RecordForPeers(ZDOID targetZDO, string methodName, object[] parameters)
    {
        foreach (ZNetPeer peer in Peers) Record(peer.m_uid, targetZDO, methodName, parameters);
    }

    public void Record(long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        var copy = new object[parameters != null ? parameters.Length : 0];
        for (int i = 0; i < copy.Length; i++) copy[i] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        m_sent.Add(new RoutedRPCData { m_senderPeerID = Self, m_targetPeerID = target, m_targetZDO = targetZDO, m_methodName = methodName, m_parameters = copy });
    }

    // Runs a call in this process as if it came from sender: a routed handler, or a ZNetView's handler when targetZDO is set.
    public void Deliver(long sender, ZDOID targetZDO, string methodName, object[] parameters)
    {
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance?.GetZDO(targetZDO)) : null;
            if (view != null) view.HandleRoutedRPC(sender, methodName, parameters);
            return;
        }
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethod m)) m.Invoke(sender, parameters);
    }

    // Stand-in extras for tests: deliver a call as if a remote peer had sent it; read and clear what was sent.
    public void DeliverFromPeer(long sender, string methodName, params object[] parameters) => Deliver(sender, ZDOID.None, methodName, parameters);
    public void DeliverFromPeer(long sender, ZDOID targetZDO, string methodName, params object[] parameters) => Deliver(sender, targetZDO, methodName, parameters);
    public List<RoutedRPCData> GetSent(string methodName) => m_sent.FindAll(d => d.m_methodName == methodName);
    public void ClearSent() => m_sent.Clear();
}
