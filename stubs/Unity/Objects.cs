// Stand-in for UnityEngine (Unity engine) core: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, coroutines, attributes. Only what Gii's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    internal readonly Type Type;
    public RequireComponent(Type type) => Type = type;
}
/// <summary>
/// Unity's enum also has InstanceID, which is missing here.
/// </summary>
public enum FindObjectsSortMode { None }

public class Object
{
    internal bool _destroyed, _destroyMarked;
    public virtual string name { get; set; } = "";
    public static bool operator ==(Object a, Object b) => a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null || o._destroyed);

    public static void Destroy(Object o) => Engine.MarkDestroy(o);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, default);
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        => Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    public int layer;
    public string tag = "Untagged";
    public Transform transform { get; }
    public GameObject(string name) : this(name, true) { }
    internal GameObject(string name, bool register)
    {
        this.name = name;
        transform = new Transform { _go = this };
        _components.Add(transform);
        if (register)
        {
            Engine.Objects.Add(this);
        }
    }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => !_destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value)
    {
        bool was = activeInHierarchy;
        activeSelf = value;
        if (was != activeInHierarchy)
        {
            Engine.Propagate(this, !was);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>Adds the [RequireComponent] types first; Awake and OnEnable run now when the object is active.</summary>
    public Component AddComponent(Type type)
    {
        foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
        {
            if (GetComponent(rc.Type) == null)
            {
                AddComponent(rc.Type);
            }
        }
        Component c = AddRaw(type);
        Engine.Register(c);
        if (activeInHierarchy)
        {
            Engine.Activate(c);
        }
        return c;
    }
    internal Component AddRaw(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c._go = this;
        _components.Add(c);
        return c;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type t) => _components.FirstOrDefault(t.IsInstanceOfType);
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(transform, includeInactive, list);
        return list.ToArray();
    }
    static void Collect<T>(Transform t, bool inactive, List<T> list)
    {
        if (inactive || t.gameObject.activeInHierarchy)
        {
            list.AddRange(t.gameObject._components.OfType<T>());
            t._children.ForEach(c => Collect(c, inactive, list));
        }
    }
    /// <summary>
    /// This stub matches only the whole name. Unity's GameObject.Find treats a name containing '/'
    /// as a path through the hierarchy.
    /// </summary>
    public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
}

public class Component : Object
{
    internal GameObject _go;
    public GameObject gameObject => _go;
    public Transform transform => _go.transform;
    public override string name { get => _go.name; set => _go.name = value; }
    public T GetComponent<T>() => _go.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            if (this is MonoBehaviour mb && _go.activeInHierarchy)
            {
                if (value)
                {
                    Engine.Activate(mb);
                }
                else
                {
                    mb.Disable();
                }
            }
        }
    }
    public bool isActiveAndEnabled => _enabled && _go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool _awoken, _onEnabled, _started;
    internal readonly List<Coroutine> _coroutines = new();
    static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    /// <summary>Calls a message by name (private or inherited); logs what it throws.</summary>
    internal object Call(string message)
    {
        Type type = GetType();
        if (!Methods.TryGetValue((type, message), out MethodInfo m))
        {
            for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Methods[(type, message)] = m;
        }
        try
        {
            return m?.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
            return null;
        }
    }
    internal void Disable()
    {
        if (_onEnabled)
        {
            _onEnabled = false;
            Call("OnDisable");
        }
    }

    /// <summary>
    /// There is no activity check here, so a coroutine starts even on an inactive object. Unity
    /// instead logs an error and does not start it.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine(this, routine);
        _coroutines.Add(c);
        c.Step();
        return c;
    }
    public void StopAllCoroutines()
    {
        _coroutines.ForEach(c => c.Done = true);
        _coroutines.Clear();
    }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) => Seconds = seconds;
}
public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
}

/// <summary>Nested enumerators and what the top one waits for (null: the next frame).</summary>
public sealed class Coroutine : YieldInstruction
{
    readonly MonoBehaviour _owner;
    readonly Stack<IEnumerator> _stack = new();
    internal bool Done;
    object _wait;
    float _until;
    int _resumeFrame;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        _owner = owner;
        _stack.Push(routine);
    }
    bool Ready => _wait switch
    {
        WaitForSeconds => Time.time >= _until,
        AsyncOperation op => op.isDone,
        Coroutine c => c.Done,
        _ => true,
    };
    internal void Step()
    {
        if (Done || Time.frameCount < _resumeFrame || !Ready)
        {
            return;
        }
        while (_stack.Count > 0)
        {
            IEnumerator top = _stack.Peek();
            try
            {
                // As in Unity, an exception ends the whole coroutine, nested enumerators included.
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                break;
            }
            _wait = top.Current;
            if (_wait is IEnumerator nested)
            {
                _stack.Push(nested);
                continue;
            }
            if (_wait is WaitForSeconds w)
            {
                _until = Time.time + w.Seconds;
            }
            _resumeFrame = Time.frameCount + 1;
            return;
        }
        Done = true;
        _owner._coroutines.Remove(this);
    }
}

public sealed class Transform : Component
{
    Vector3 _lp, _ls = Vector3.one;
    Quaternion _lr = Quaternion.identity;
    Transform _parent;
    internal readonly List<Transform> _children = new();

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
    public Vector3 localScale { get => _ls; set => _ls = value; }
    public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
    public Vector3 position
    {
        get => _parent == null ? _lp : _parent.TransformPoint(_lp);
        set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _lr : _parent.rotation * _lr;
        set => _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_lp, _lr, _ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls);
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
        return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
    }
    public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public void SetParent(Transform p, bool worldPositionStays)
    {
        bool was = gameObject.activeInHierarchy;
        Vector3 pos = position, scale = lossyScale, ps = p == null ? Vector3.one : p.lossyScale;
        Quaternion rot = rotation;
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            _ls = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        if (was != gameObject.activeInHierarchy)
        {
            Engine.Propagate(gameObject, !was);
        }
    }
    internal void CopyLocal(Transform src) => (_lp, _lr, _ls) = (src._lp, src._lr, src._ls);
}
