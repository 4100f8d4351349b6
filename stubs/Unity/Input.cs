// Stand-in for the Input System package (UnityEngine.InputSystem): Keyboard, Mouse, Gamepad, Touchscreen, Pointer and their controls, set by the host.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>Host-only Set(value) takes effect at the start of the next frame.</summary>
    public abstract class InputControl<T>
    {
        /// <summary>
        /// Controls add themselves to a list for their value type when they are built, and the host
        /// writes to them with Set. BeginFrame runs at the start of each Frame and shifts each
        /// control's pending value to current and current to previous, which is what the this-frame
        /// button checks compare. Delta controls such as scroll then reset their pending value to
        /// zero. AddDevice makes a device the static current one, and RemoveDevice clears that only
        /// if it still is.
        /// </summary>
        internal static readonly List<InputControl<T>> All = new();
        protected T _pending, _value, _previous;
        protected InputControl() => All.Add(this);
        public void Set(T value) => _pending = value;
        public T ReadValue() => _value;
        internal virtual void Apply() => (_previous, _value) = (_value, _pending);
    }

    public sealed class ButtonControl : InputControl<bool>
    {
        public bool isPressed => _value;
        public bool wasPressedThisFrame => _value && !_previous;
        public bool wasReleasedThisFrame => !_value && _previous;
    }

    public sealed class Vector2Control : InputControl<Vector2>
    {
        readonly bool _delta;
        internal Vector2Control(bool delta = false) => _delta = delta;
        internal override void Apply()
        {
            base.Apply();
            _pending = _delta ? Vector2.zero : _pending;
        }
    }

    public sealed class TouchControl
    {
        public ButtonControl press { get; } = new();
        public Vector2Control position { get; } = new();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        internal virtual void MakeCurrent(bool on) { }
        protected static T Pick<T>(bool on, T self, T current) where T : class => on ? self : current == self ? null : current;
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; private set; }
        public ButtonControl press { get; protected set; } = new();
        public Vector2Control position { get; protected set; } = new();
        internal override void MakeCurrent(bool on) => current = Pick(on, this, current);
    }

    public sealed class Mouse : Pointer
    {
        public static new Mouse current { get; private set; }
        public Vector2Control scroll { get; } = new(true);
        internal override void MakeCurrent(bool on)
        {
            base.MakeCurrent(on);
            current = Pick(on, this, current);
        }
    }

    public sealed class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; private set; }
        public TouchControl[] touches { get; } = Enumerable.Range(0, 10).Select(_ => new TouchControl()).ToArray();
        public Touchscreen() => (press, position) = (touches[0].press, touches[0].position);
        internal override void MakeCurrent(bool on)
        {
            base.MakeCurrent(on);
            current = Pick(on, this, current);
        }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        public ButtonControl leftShoulder { get; } = new();
        public ButtonControl rightShoulder { get; } = new();
        public Vector2Control rightStick { get; } = new();
        internal override void MakeCurrent(bool on) => current = Pick(on, this, current);
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        public Vector2 imeCursorPosition { get; private set; }
        public void SetIMECursorPosition(Vector2 position) => imeCursorPosition = position;
        internal override void MakeCurrent(bool on) => current = Pick(on, this, current);
    }

    public static class InputSystem
    {
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T();
            d.MakeCurrent(true);
            return d;
        }
        public static void RemoveDevice(InputDevice device) => device.MakeCurrent(false);
        internal static void BeginFrame()
        {
            InputControl<bool>.All.ForEach(c => c.Apply());
            InputControl<Vector2>.All.ForEach(c => c.Apply());
        }
        internal static void Clear()
        {
            InputControl<bool>.All.Clear();
            InputControl<Vector2>.All.Clear();
            new InputDevice[] { Pointer.current, Mouse.current, Touchscreen.current, Gamepad.current, Keyboard.current }.ToList().ForEach(d => d?.MakeCurrent(false));
        }
    }
}
