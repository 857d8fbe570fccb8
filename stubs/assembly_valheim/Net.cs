// Stand-in for Valheim's networking (ZNetScene, ZNetView, ZDO): here there is one peer, which owns
// every object. A ZDO holds typed values; an RPC reaches the handler registered under its name at once.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); }

    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p && p.name == name); }

    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The one peer's id, the sender of every RPC.</summary>
    private const long LocalPeer = 1;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake() { m_zdo = new ZDO(); }

    private void OnDestroy() { m_zdo = null; }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    /// <summary>
    /// Ownership here just means the view still has a ZDO; in Valheim IsOwner compares the ZDO's
    /// owner with the local peer.
    /// </summary>
    public bool IsOwner() { return IsValid(); }
    /// <summary>
    /// Empty in this stub, so ownership never changes; in Valheim it makes the local peer the ZDO's
    /// owner.
    /// </summary>
    public void ClaimOwnership() { }

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { LocalPeer }.Concat(parameters).ToArray());
    }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    private T Get<T>(string name, T defaultValue)
    {
        return m_values.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
    }

    public bool GetBool(string name, bool defaultValue = false) { return Get(name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name, defaultValue); }

    public void Set(string name, bool value) { m_values[name] = value; }
    public void Set(string name, int value) { m_values[name] = value; }
    public void Set(string name, float value) { m_values[name] = value; }
    public void Set(string name, string value) { m_values[name] = value; }
    public void Set(string name, Vector3 value) { m_values[name] = value; }
}
