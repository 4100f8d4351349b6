// Stand-in for Unity's player loop and runtime services (Unity engine): PlayerLoop (host API), the main-thread SynchronizationContext, Instantiate/Destroy, Time, Debug, Screen, Application.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine;

/// <summary>
/// A host drives frames through Frame or RunUntil, and Engine's static lists of objects, scripts
/// and destroy marks are shared by Frame, cloning, destruction and Reset. Reset empties all of
/// them, along with time, input and navigation data.
/// </summary>
public static class PlayerLoop
{
    public static bool QuitRequested { get; internal set; }

    /// <summary>Input, posts queued before it, Start, physics, Update, coroutines, agents, LateUpdate, destruction.</summary>
    public static void Frame(float deltaTime)
    {
        if (SynchronizationContext.Current != Engine.Context)
        {
            Engine.Context.Thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
        }
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        InputSystem.InputSystem.BeginFrame();
        Engine.Context.RunPending();
        List<MonoBehaviour> all = Engine.Behaviours.ToList();
        foreach (MonoBehaviour mb in all.Where(m => !m._started && !m._destroyed && m.isActiveAndEnabled))
        {
            mb._started = true;
            if (mb.Call("Start") is IEnumerator e)
            {
                mb.StartCoroutine(e);
            }
        }
        Physics.Step(deltaTime);
        Engine.Each(all, "Update");
        foreach (Coroutine c in all.SelectMany(m => m._coroutines).ToList())
        {
            c.Step();
        }
        AI.NavMeshAgent.TickAll();
        Engine.Each(all, "LateUpdate");
        Engine.DestroyMarked();
    }

    /// <summary>Frames of 1/60 s (sleeping ~5 ms each) until cond() holds or maxRealSeconds pass; returns cond().</summary>
    public static bool RunUntil(Func<bool> cond, float maxRealSeconds)
    {
        var sw = Stopwatch.StartNew();
        while (!cond() && sw.Elapsed.TotalSeconds < maxRealSeconds)
        {
            Frame(1f / 60f);
            Thread.Sleep(5);
        }
        return cond();
    }

    public static void SkipRealtime(float seconds) => Time._skipped += seconds;

    public static void Reset()
    {
        Engine.DestroyAll();
        Engine.Context.Clear();
        Engine.Behaviours.Clear();
        Engine.Objects.Clear();
        Engine.Marked.Clear();
        QuitRequested = false;
        Time.time = Time.deltaTime = 0;
        Time.frameCount = 0;
        AI.NavMesh.Data.Clear();
        InputSystem.InputSystem.Clear();
        RenderSettings.skybox = null;
    }
}

sealed class MainThreadContext : SynchronizationContext
{
    readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
    internal Thread Thread;
    public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
    public override SynchronizationContext CreateCopy() => this;
    /// <summary>Only what was queued before: a re-posting loop advances a step a frame.</summary>
    internal void RunPending()
    {
        for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
        {
            try
            {
                item.Item1(item.Item2);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
    internal void Clear() => _queue.Clear();
}

static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static readonly List<Object> Marked = new();
    internal static readonly MainThreadContext Context = new();

    /// <summary>Runs f on the main thread: now when already there, else inside the next frame.</summary>
    internal static Task<T> OnMainThread<T>(Func<T> f)
    {
        if (Thread.CurrentThread == Context.Thread)
        {
            return Task.FromResult(f());
        }
        var tcs = new TaskCompletionSource<T>();
        Context.Post(_ =>
        {
            try
            {
                tcs.SetResult(f());
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
        }, null);
        return tcs.Task;
    }

    internal static void Each(List<MonoBehaviour> list, string message)
    {
        foreach (MonoBehaviour mb in list.Where(m => m._started && !m._destroyed && m.isActiveAndEnabled))
        {
            mb.Call(message);
        }
    }

    internal static void Register(Component c)
    {
        if (c is MonoBehaviour mb)
        {
            Behaviours.Add(mb);
        }
    }

    /// <summary>Awake (once) and OnEnable (when enabled) for a script now alive on an active object.</summary>
    internal static void Activate(Component c)
    {
        if (c is not MonoBehaviour mb || mb._destroyed)
        {
            return;
        }
        if (!mb._awoken)
        {
            mb._awoken = true;
            mb.Call("Awake");
        }
        if (mb._enabled && !mb._onEnabled && !mb._destroyed && mb.gameObject.activeInHierarchy)
        {
            mb._onEnabled = true;
            mb.Call("OnEnable");
        }
    }

    internal static void Propagate(GameObject go, bool active)
    {
        foreach (Component c in go._components.ToList())
        {
            if (active)
            {
                Activate(c);
            }
            else if (c is MonoBehaviour mb)
            {
                mb.Disable();
                mb.StopAllCoroutines();
            }
        }
        foreach (Transform t in go.transform._children.Where(t => t.gameObject.activeSelf).ToList())
        {
            Propagate(t.gameObject, active);
        }
    }

    internal static void MarkDestroy(Object o)
    {
        if (o is not null && !o._destroyed && !o._destroyMarked)
        {
            o._destroyMarked = true;
            Marked.Add(o);
        }
    }

    internal static void DestroyMarked()
    {
        while (Marked.Count > 0)
        {
            Object[] list = Marked.ToArray();
            Marked.Clear();
            Array.ForEach(list, DestroyNow);
        }
    }

    internal static void DestroyAll() => Objects.Where(g => g.transform.parent == null).ToList().ForEach(DestroyNow);

    /// <summary>OnDisable for every enabled script in the hierarchy, then OnDestroy for every awoken one.</summary>
    static void DestroyNow(Object o)
    {
        if (o._destroyed)
        {
            return;
        }
        if (o is Component c and not Transform)
        {
            (c as MonoBehaviour)?.Disable();
            End(c);
            c.gameObject._components.Remove(c);
            return;
        }
        GameObject go = (o as GameObject) ?? ((Transform)o).gameObject;
        var tree = new List<GameObject>();
        Walk(go, tree);
        tree.SelectMany(g => g._components.OfType<MonoBehaviour>()).ToList().ForEach(m => m.Disable());
        foreach (GameObject g in tree)
        {
            g._components.ForEach(End);
            g._destroyed = true;
            Objects.Remove(g);
        }
        go.transform.parent?._children.Remove(go.transform);
    }

    static void End(Component c)
    {
        if (c is MonoBehaviour mb)
        {
            mb.StopAllCoroutines();
            if (mb._awoken)
            {
                mb.Call("OnDestroy");
            }
            Behaviours.Remove(mb);
        }
        c._destroyed = true;
    }

    static void Walk(GameObject go, List<GameObject> list)
    {
        list.Add(go);
        go.transform._children.ForEach(t => Walk(t.gameObject, list));
    }

    /// <summary>Copies the hierarchy, then serialized fields (references into it remapped), then wakes it.</summary>
    internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot)
    {
        GameObject src = original as GameObject ?? ((Component)original).gameObject;
        var map = new Dictionary<Object, Object>();
        GameObject copy = CopyTree(src, map);
        copy.name = src.name + "(Clone)";
        copy.transform.SetParent(parent, false);
        if (pos != null)
        {
            copy.transform.position = pos.Value;
            copy.transform.rotation = rot;
        }
        else if (worldStays)
        {
            copy.transform.position = src.transform.position;
            copy.transform.rotation = src.transform.rotation;
        }
        foreach (var (s, d) in map)
        {
            if (s is Component sc and not Transform)
            {
                CopyFields(sc, (Component)d, map);
            }
        }
        Objects.AddRange(map.Values.OfType<GameObject>());
        map.Values.OfType<Component>().ToList().ForEach(Register);
        if (copy.activeInHierarchy)
        {
            Propagate(copy, true);
        }
        return map[original];
    }

    static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, activeSelf = src.activeSelf };
        map[src] = go;
        map[src.transform] = go.transform;
        go.transform.CopyLocal(src.transform);
        foreach (Component c in src._components.Skip(1))
        {
            map[c] = go.AddRaw(c.GetType());
        }
        src.transform._children.ForEach(t => CopyTree(t.gameObject, map).transform.SetParent(go.transform, false));
        return go;
    }

    /// <summary>Public and [SerializeField] fields (any field of engine types) of kinds Unity serializes.</summary>
    static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
    {
        if (src is Behaviour b)
        {
            ((Behaviour)dst)._enabled = b._enabled;
        }
        bool engineType = src.GetType().Assembly == typeof(Object).Assembly;
        for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                Type ft = f.FieldType;
                bool kept = !typeof(Delegate).IsAssignableFrom(ft) && (!ft.IsGenericType || ft.GetGenericTypeDefinition() == typeof(List<>));
                if (kept && !f.IsInitOnly && (engineType || (f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute))) || f.IsDefined(typeof(SerializeField))))
                {
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }
    }

    static object CopyValue(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            case Object o:
                return map.GetValueOrDefault(o, o);
            case Array a:
                var arr = (Array)a.Clone();
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                }
                return arr;
            case IList l when v.GetType().IsGenericType:
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l)
                {
                    list.Add(CopyValue(e, map));
                }
                return list;
            default:
                // Plain class instances, [Serializable] ones included, are shared by reference
                // with the original here, whereas Unity's Instantiate gives the clone its own copy
                // of serializable class fields.
                return v;
        }
    }
}

public static class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    internal static double _skipped;
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
    public static int frameCount { get; internal set; }
    /// <summary>
    /// This also counts seconds added through PlayerLoop.SkipRealtime. Unity's value follows only
    /// the real clock.
    /// </summary>
    public static float realtimeSinceStartup => (float)(Clock.Elapsed.TotalSeconds + _skipped);
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    public static void LogException(Exception e) => Console.WriteLine("[Error] " + e);
    /// <summary>
    /// This stub draws nothing, while Unity draws the ray as a line in the Scene view for the given
    /// duration.
    /// </summary>
    public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
}

public static class Screen
{
    /// <summary>
    /// Width and height are settable here and stay at 1920×1080 until set, unlike Unity, where they
    /// are read-only and report the actual window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class Application
{
    /// <summary>
    /// This path is settable and taken from an environment variable, unlike Unity's read-only
    /// platform path.
    /// </summary>
    public static string persistentDataPath { get; set; } = Environment.GetEnvironmentVariable("GII_DATA_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Gii");
    /// <summary>
    /// Unity ends the player, while this stub only raises QuitRequested for the host and destroys
    /// every root object at once.
    /// </summary>
    public static void Quit()
    {
        PlayerLoop.QuitRequested = true;
        Engine.DestroyAll();
    }
}
