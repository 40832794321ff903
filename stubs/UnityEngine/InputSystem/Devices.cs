// Stand-in for Unity's input devices and controls (UnityEngine.InputSystem): one Keyboard and one Mouse, whose controls the host sets.
// Host entry: Keyboard.current["w"] / escapeKey and Mouse.current["leftButton"] .SetPressed(bool); Mouse.current.delta / position / scroll .SetValue(Vector2).
// delta and scroll read zero after the frame they were set in; a change between frames belongs to the next frame. A control's change goes to the actions whose effective binding path names it ("<Keyboard>/w"); a button press also ends a running interactive rebind, in the frame the press belongs to.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string path { get; internal set; }
    }

    public abstract class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> _controls = new(StringComparer.OrdinalIgnoreCase);

        public InputControl this[string name] => _controls.TryGetValue(name, out var c) ? c : Add<ButtonControl>(name);

        protected T Add<T>(string name) where T : InputControl, new()
        {
            var control = new T { path = $"{path}/{name}" };
            _controls[name] = control;
            return control;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();

        Keyboard() => path = "<Keyboard>";

        public ButtonControl escapeKey => (ButtonControl)this["escape"];
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();

        Mouse()
        {
            path = "<Mouse>";
            position = Add<Vector2Control>("position");
            delta = Add<Vector2Control>("delta");
            scroll = Add<Vector2Control>("scroll");
            delta._perFrame = scroll._perFrame = true;
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        TValue _value;
        int _frame;
        internal bool _perFrame;

        public TValue ReadValue() => _perFrame && _frame != Time.frameCount ? default : _value;

        public virtual void SetValue(TValue value)
        {
            _value = value;
            _frame = EngineLoop.InputFrame;
            InputAction.Route(path, value);
        }
    }

    public class ButtonControl : InputControl<float>
    {
        int _pressedFrame = -1;

        public bool isPressed => ReadValue() >= 0.5f;
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        public void SetPressed(bool pressed) => SetValue(pressed ? 1f : 0f);

        public override void SetValue(float value)
        {
            bool was = isPressed;
            base.SetValue(value);
            if (was || !isPressed) return;
            _pressedFrame = EngineLoop.InputFrame;
            EngineLoop.AtInputUpdate(() => InputActionRebindingExtensions.RebindingOperation.OnControlPressed(path));
        }
    }

    public class Vector2Control : InputControl<Vector2> { }
}
