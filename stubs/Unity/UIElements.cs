// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): elements, styles, events, scheduler, panel. Only what Gii's views call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
}

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new();
        private readonly List<string> _classes = new();
        private readonly List<(Delegate key, Action<EventBase> call)> _callbacks = new();
        private Scheduler _schedule;
        internal IPanel _panel;

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public InlineStyle style { get; } = new();
        public Scheduler schedule => _schedule ??= new Scheduler();
        public IPanel panel => parent != null ? parent.panel : _panel;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer._children.Count;
        public VisualElement this[int index] => contentContainer._children[index];
        public IEnumerable<VisualElement> Children() => contentContainer._children;

        /// <summary>Absolute rect: left/top summed over the ancestors, own width/height.</summary>
        public Rect worldBound
        {
            get
            {
                float x = 0f, y = 0f;
                for (var e = this; e != null; e = e.parent)
                {
                    x += e.style.left.value;
                    y += e.style.top.value;
                }
                return new Rect(x, y, style.width.value, style.height.value);
            }
        }

        public void Add(VisualElement child) => contentContainer.Attach(child);
        public void Remove(VisualElement child) => contentContainer.Detach(child);
        public void Clear() => contentContainer._children.ToList().ForEach(contentContainer.Detach);
        public void AddToClassList(string className) => _classes.Add(className);
        public bool ClassListContains(string className) => _classes.Contains(className);

        private void Attach(VisualElement child)
        {
            child.parent?._children.Remove(child);
            child.parent = this;
            _children.Add(child);
        }

        private void Detach(VisualElement child)
        {
            if (!_children.Remove(child))
            {
                throw new ArgumentException("Not a child of this element.");
            }
            child.parent = null;
        }

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            if (this is T t && (name == null || name == this.name) && (className == null || ClassListContains(className)))
            {
                return t;
            }
            return _children.Select(c => c.Q<T>(name, className)).FirstOrDefault(f => f != null);
        }

        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase
        {
            _callbacks.Add((callback, e =>
            {
                if (e is T t)
                {
                    callback(t);
                }
            }));
        }

        public void UnregisterCallback<T>(EventCallback<T> callback) where T : EventBase =>
            _callbacks.RemoveAll(c => c.key.Equals(callback));

        /// <summary>Runs this element's callbacks, then its ancestors' (bubbling).</summary>
        public void SendEvent(EventBase evt)
        {
            for (var e = this; e != null; e = e.parent)
            {
                foreach (var c in e._callbacks.ToArray())
                {
                    c.call(evt);
                }
            }
        }

        /// <summary>Makes this the panel's focused element; FocusOutEvent to the old one, FocusInEvent to this.</summary>
        public void Focus()
        {
            var fc = panel?.focusController;
            var old = fc?.focusedElement;
            if (fc != null && old != this)
            {
                fc.focusedElement = this;
                old?.SendEvent(FocusOutEvent.GetPooled());
                SendEvent(FocusInEvent.GetPooled());
            }
        }

        /// <summary>
        /// There is no pickingMode here, unlike Unity, so every displayed element can be picked.
        /// Children are tried last-first, so the one added last wins.
        /// </summary>
        internal VisualElement Pick(Vector2 p)
        {
            if (style.display == DisplayStyle.None)
            {
                return null;
            }
            var hit = Enumerable.Reverse(_children).Select(c => c.Pick(p)).FirstOrDefault(h => h != null);
            return hit ?? (worldBound.Contains(p) ? this : null);
        }

        internal void RunScheduled(float now)
        {
            _schedule?.Run(now);
            foreach (var c in _children.ToArray())
            {
                c.RunScheduled(now);
            }
        }

        /// <summary>The element's own children (a ScrollView's content container is one).</summary>
        public readonly struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) => _owner = owner;
            public int childCount => _owner._children.Count;
            public VisualElement this[int index] => _owner._children[index];
            public void Add(VisualElement child) => _owner.Attach(child);
            public void Remove(VisualElement child) => _owner.Detach(child);
        }
    }

    /// <summary>The inline style of an element (the members Gii's views set).</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Position> position;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleLength left, top, width, height, fontSize;
        public StyleLength marginTop, marginBottom, paddingTop, paddingBottom;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleColor color;
        public StyleBackground backgroundImage;
        public StyleRotate rotate;
    }

    public struct StyleLength
    {
        public float value;
        public StyleLength(float v) => value = v;
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color v) => value = v;
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    /// <summary>An enum style value; an unset one (default) equals no value, so `style.display != DisplayStyle.Flex` until set.</summary>
    public struct StyleEnum<T> where T : struct
    {
        private readonly bool _set;
        public T value { get; }
        public StyleEnum(T v)
        {
            value = v;
            _set = true;
        }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public override bool Equals(object o) => o is StyleEnum<T> s && _set == s._set && value.Equals(s.value);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
    }

    public struct Background
    {
        public Texture2D texture;
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleBackground(Texture2D v) => value = new Background { texture = v };
    }

    public struct Angle
    {
        public float value;
        public AngleUnit unit;
        public Angle(float value, AngleUnit unit = AngleUnit.Degree)
        {
            this.value = value;
            this.unit = unit;
        }
    }

    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle angle) => this.angle = angle;
    }

    public struct StyleRotate
    {
        public Rotate value;
        public StyleRotate(Rotate v) => value = v;
    }

    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase : IDisposable
    {
        /// <summary>
        /// Unity's Dispose returns a pooled event to its pool. Here it does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Unity reuses pooled instances. This returns a fresh event on every call.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent>
    {
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public char character { get; private set; }
        public KeyCode keyCode { get; private set; }
        public EventModifiers modifiers { get; private set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public static KeyDownEvent GetPooled(char c, KeyCode keyCode, EventModifiers modifiers) =>
            new KeyDownEvent { character = c, keyCode = keyCode, modifiers = modifiers };
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    /// <summary>schedule.Execute items: run on the next UIDocument.Update, then every interval if Every(ms) was set.</summary>
    public sealed class Scheduler
    {
        private readonly List<ScheduledItem> _items = new();

        public ScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem { _action = action, _next = Time.realtimeSinceStartup };
            _items.Add(item);
            return item;
        }

        internal void Run(float now)
        {
            foreach (var item in _items.Where(i => now >= i._next).ToArray())
            {
                item._action();
                // Every(0), the default, makes an item run once and be removed.
                item._next = now + item._intervalMs / 1000f;
                if (item._intervalMs <= 0)
                {
                    _items.Remove(item);
                }
            }
        }
    }

    public sealed class ScheduledItem
    {
        internal Action _action;
        internal float _next;
        internal long _intervalMs;

        public ScheduledItem Every(long intervalMs)
        {
            _intervalMs = intervalMs;
            return this;
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public sealed class FocusController
    {
        public VisualElement focusedElement { get; internal set; }
    }

    internal sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; } = new VisualElement();
        public FocusController focusController { get; } = new FocusController();
        public Panel() => visualTree._panel = this;
        public VisualElement Pick(Vector2 point) => visualTree.Pick(point);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>The panel is laid out for a 1920-wide screen and scales with the screen width.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float s = 1920f / Screen.width;
            return new Vector2(screenPosition.x * s, screenPosition.y * s);
        }
    }
}
