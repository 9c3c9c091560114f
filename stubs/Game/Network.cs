// Stand-in for the game's network objects (not the real Valheim): one process is the whole world, so
// ZNetView's RPCs reach the named method on the same GameObject at once, each view keeps one ZDO of
// typed values, and ZNetScene destroys objects. Also ZNet (this process's peer id), ZDOID, ZDOVars
// and GetStableHashCode.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A deterministic 32-bit FNV-1a hash of the characters.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
}

public class ZNet
{
    public static long GetUID() => ZNetView.LocalPeerID;
}

public struct ZDOID
{
    public static readonly ZDOID None = default;
}

// Values kept per type, by the stable hash of their name.
public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // This process's peer id: alone in its world, it owns every object.
    internal const long LocalPeerID = 1L;

    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    internal void ResetZDO() => m_zdo = null;
    public ZDO GetZDO() => m_zdo;
    public bool HasOwner() => IsValid();
    public bool IsOwner() => IsValid();
    public void ClaimOwnership() { }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters) => InvokeRPCFrom(LocalPeerID, method, parameters);

    // Calls the method named `method` on a component of this object with the sender id first, as the
    // receiving peer would. Data the method does not read is ignored; a value of the wrong type (or
    // missing) is logged as an error and the call is dropped, as a bad package would be. Host side:
    // another client's call reaches this owner with that client's peer id as the sender.
    public void InvokeRPCFrom(long sender, string method, params object[] parameters)
    {
        parameters = parameters ?? new object[0];
        foreach (var component in GetComponents<MonoBehaviour>())
        {
            if (component == this) continue;
            var mi = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mi == null) continue;
            var ps = mi.GetParameters();
            if (ps.Length == 0 || ps[0].ParameterType != typeof(long))
            {
                Debug.LogError($"ZNetView RPC {method}: the method does not take a sender id first");
                return;
            }
            var args = new object[ps.Length];
            args[0] = sender;
            for (int i = 1; i < ps.Length; i++)
            {
                object value = i - 1 < parameters.Length ? parameters[i - 1] : null;
                Type type = ps[i].ParameterType;
                bool ok = i - 1 < parameters.Length && (value == null ? !type.IsValueType : type.IsInstanceOfType(value));
                if (!ok)
                {
                    Debug.LogError($"ZNetView RPC {method}: parameter '{ps[i].Name}' expects {type.Name} but got " +
                                   (i - 1 < parameters.Length ? value?.GetType().Name ?? "null" : "nothing"));
                    return;
                }
                args[i] = value;
            }
            try { mi.Invoke(component, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return;
        }
        Debug.LogWarning($"ZNetView RPC {method}: no such method on {name}");
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The object's network data goes at once (its view is no longer valid); the object at the end of
    // the frame.
    public void Destroy(GameObject go)
    {
        go.GetComponent<ZNetView>()?.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}
