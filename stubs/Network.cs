// Stand-in for the game's network: this process and its peers, network views that know their
// owner and deliver remote calls a frame later, and the byte package that saved data travels in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid = 1;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public List<long> m_peers = new();

    private void Awake() => instance = this;

    private void Update() => ZNetView.Deliver();

    public long GetUID() => m_uid;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public int GetPeerConnections() => m_peers.Count;
}

public class ZNetView : MonoBehaviour
{
    private static readonly List<(ZNetView view, string method, object[] parameters)> Sent = new();
    private readonly Dictionary<string, Delegate> m_functions = new();
    /// <summary>Created by this process unless the host hands it on.</summary>
    private long m_owner = ZNet.instance.GetUID();
    /// <summary>The saved contents of a chest.</summary>
    internal string m_items;

    public bool IsValid() => IsLive;

    public bool IsOwner() => m_owner == ZNet.instance.GetUID();

    public void SetOwner(long uid) => m_owner = uid;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters) => Sent.Add((this, method, parameters));

    /// <summary>
    /// Hands each call sent before this frame to the handler of that exact name, sender first; a
    /// destroyed view gets nothing.
    /// </summary>
    internal static void Deliver()
    {
        var calls = Sent.ToArray();
        Sent.Clear();
        foreach (var (view, method, parameters) in calls)
            if (view.IsValid() && view.m_functions.TryGetValue(method, out Delegate handler))
                handler.DynamicInvoke(parameters.Prepend(ZNet.instance.GetUID()).ToArray());
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;

    public ZPackage() => m_stream = new MemoryStream();

    public ZPackage(string base64) => m_stream = new MemoryStream(Convert.FromBase64String(base64));

    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());

    private BinaryWriter Writer => new(m_stream, Encoding.UTF8, leaveOpen: true);

    private BinaryReader Reader => new(m_stream, Encoding.UTF8, leaveOpen: true);

    public void Write(int data) => Writer.Write(data);

    public void Write(bool data) => Writer.Write(data);

    public void Write(string data) => Writer.Write(data);

    public int ReadInt() => Reader.ReadInt32();

    public bool ReadBool() => Reader.ReadBoolean();

    public string ReadString() => Reader.ReadString();
}
