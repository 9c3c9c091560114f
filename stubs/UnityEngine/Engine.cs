// Stand-in for the Unity engine's player loop and services (not the real UnityEngine). Engine is the
// host side that Unity has no API for: it steps frames (Time advances, the EventSystem delivers
// pointer events, Start/Update run by name, coroutines resume, deferred Destroy runs, per-frame input
// is cleared). Time, Input (set from the host), Screen, Debug (one log sink), Resources and
// SceneManager are here too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> s_all = new List<GameObject>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly HashSet<Behaviour> s_started = new HashSet<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => s_all.Add(go);

        internal static IEnumerable<GameObject> AllGameObjects() => s_all.ToList();

        /// <summary>The object and its descendants, depth first in sibling order.</summary>
        internal static IEnumerable<GameObject> Walk(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.m_children.ToList())
                foreach (var g in Walk(child.gameObject)) yield return g;
        }

        /// <summary>Scene roots in creation order.</summary>
        internal static IEnumerable<GameObject> Roots() => s_all.Where(g => g.transform.m_parent == null).ToList();

        /// <summary>Calls a Unity message by name (private ones too); an exception is logged as an error.</summary>
        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!s_messages.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b && c.gameObject.activeInHierarchy) Wake(b);
        }

        private static void Wake(Behaviour b)
        {
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, "Awake");
            }
            if (b.m_enabled && !b.m_destroyed) Send(b, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            if (go.activeInHierarchy) ActiveChanged(go, true);
        }

        /// <summary>Awake/OnEnable or OnDisable for every behaviour whose object changed state; a
        /// deactivated object's coroutines stop, as in Unity.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var b in go.m_components.OfType<Behaviour>().ToList())
            {
                if (nowActive) Wake(b);
                else
                {
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (b.m_enabled && b.m_awoken) Send(b, "OnDisable");
                }
            }
            // Children that are inactive themselves don't change state.
            foreach (var child in go.transform.m_children.ToList())
                if (child.gameObject.m_activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!ReferenceEquals(obj, null) && !s_destroyQueue.Contains(obj)) s_destroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                var list = Walk(go).ToList();
                foreach (var g in list)
                    foreach (var c in g.m_components.ToList()) DestroyComponent(c, g.activeInHierarchy);
                go.transform.m_parent?.m_children.Remove(go.transform);
                foreach (var g in list)
                {
                    g.m_destroyed = true;
                    s_all.Remove(g);
                }
            }
            else if (obj is Component c && !(c is Transform))
            {
                DestroyComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b)
            {
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (active && b.m_enabled && b.m_awoken) Send(b, "OnDisable");
                if (b.m_awoken) Send(b, "OnDestroy");
                s_started.Remove(b);
            }
            c.m_destroyed = true;
        }

        /// <summary>Advances a coroutine to its next yield and records what it waits for.</summary>
        internal static void Resume(Coroutine co)
        {
            bool more;
            try { more = co.m_routine.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more || co.m_done || co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy)
            {
                co.m_done = true;
                co.m_owner.m_coroutines.Remove(co);
                return;
            }
            co.m_resumeFrame = Time.frameCount + 1;
            co.m_resumeAt = co.m_routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : 0f;
        }

        /// <summary>One frame: input events, Start and Update, coroutines, deferred destroys.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            EventSystem.current?.Process();
            var behaviours = s_all.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled && s_started.Add(b)) Send(b, "Start");
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in behaviours)
                foreach (var co in b.m_coroutines.ToList())
                    if (!co.m_done && Time.frameCount >= co.m_resumeFrame && Time.time >= co.m_resumeAt - 1e-4f) Resume(co);
            // A Destroy asked for while destroying (from OnDestroy) runs in the same pass.
            while (s_destroyQueue.Count > 0)
            {
                var obj = s_destroyQueue[0];
                s_destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
            Input.EndFrame();
        }

        /// <summary>Steps frames for the given game time.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        internal static void LoadScene(string sceneName)
        {
            foreach (var go in Roots().Where(g => !g.m_dontDestroyOnLoad)) DestroyNow(go);
            SceneManager.SetActive(sceneName);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        internal static float deltaTime { get; set; } = 1f / 60f;
        internal static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        None, Backspace, Return, Escape, Space, Delete, KeypadEnter,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    public class Event
    {
        public KeyCode keyCode;
        public char character;
    }

    /// <summary>Input as the host sets it: keys and buttons held or going down this frame, the
    /// mouse position in screen pixels, the wheel and typed text.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }
        internal static Vector2 mouseScrollDelta { get; private set; }
        internal static string inputString { get; private set; } = "";

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // Host side.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_down.Add(key);
            if (!held) s_held.Remove(key);
        }

        public static void SetMousePosition(Vector2 screenPixels) => mousePosition = screenPixels;
        public static void SetScroll(Vector2 delta) => mouseScrollDelta = delta;
        public static void TypeText(string text) => inputString += text;

        /// <summary>Releases every key and button.</summary>
        public static void ReleaseAll()
        {
            foreach (var k in s_held.ToList()) SetKey(k, false);
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Every line logged so far, as "[Level:Source] message".</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Whether lines are also printed to the console.</summary>
        public static bool Echo = true;

        internal static void Write(LogType type, string source, string message)
        {
            string level = type == LogType.Log ? "Info   " : type == LogType.Warning ? "Warning" : "Error  ";
            string line = $"[{level}:{source,10}] {message}";
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public static void Log(object message) => Write(LogType.Log, "Unity Log", message?.ToString());
        public static void LogWarning(object message) => Write(LogType.Warning, "Unity Log", message?.ToString());
        public static void LogError(object message) => Write(LogType.Error, "Unity Log", message?.ToString());
        internal static void LogException(Exception exception) => Write(LogType.Exception, "Unity Log", exception?.ToString());
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.AllGameObjects().SelectMany(g => g.m_components).OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>There is one scene at a time here, so a root object is already in it.</summary>

        /// <summary>Destroys the scene's objects (not those kept with DontDestroyOnLoad), then
        /// raises sceneLoaded for the new one.</summary>
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        internal static void SetActive(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
