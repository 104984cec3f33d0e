// Stand-in for the game: networking on one peer. ZNetView/ZDO hold a piece's values and owner,
// ZPackage is a real binary package, and ZRoutedRpc delivers calls here and keeps what goes to others.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid = 1;

    public static long GetUID() => instance != null ? instance.m_uid : 0L;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public long m_owner;

    public void Set(string name, object value) => _values[name] = value;
    private T Get<T>(string name, T defaultValue) => _values.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
}

public static class ZDOVars
{
    public static readonly string s_inUse = "inUse";
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a placement ghost is made, so it gets no ZDO and stays out of the world.</summary>
    public static bool m_forceDisableInit;
    private ZDO _zdo;

    private void Awake() { if (!m_forceDisableInit) _zdo = new ZDO { m_owner = ZNet.GetUID() }; }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => _zdo != null && _zdo.m_owner == ZNet.GetUID();
    public void ClaimOwnership() { if (_zdo != null) _zdo.m_owner = ZNet.GetUID(); }
    internal void ResetZDO() => _zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    /// <summary>The object's ZDO goes at once, the object at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        go.GetComponent<ZNetView>()?.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(Quaternion q)
    {
        Write(q.x);
        Write(q.y);
        Write(q.z);
        Write(q.w);
    }

    public int ReadInt() => _reader.ReadInt32();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray() => _stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> _functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>Calls that went to other peers (target 0 is everybody), with their parameters as they crossed.</summary>
    public readonly List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register(string name, Action<long> f) => _functions[name] = (sender, p) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => _functions[name] = (sender, p) => f(sender, (T)p[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id) m_sent.Add((targetPeerID, methodName, Across(parameters)));
        if (targetPeerID == 0L || targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, parameters);
    }

    /// <summary>A call arriving from a peer (this one, or another handed in).</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (_functions.TryGetValue(methodName, out Action<long, object[]> f)) f(sender, Across(parameters));
    }

    /// <summary>Packages cross as their bytes, so the receiver reads its own copy from the start.</summary>
    private static object[] Across(object[] parameters) =>
        parameters.Select(o => o is ZPackage pkg ? new ZPackage(pkg.GetArray()) : o).ToArray();
}
