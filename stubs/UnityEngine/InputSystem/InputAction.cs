// Stand-in for Unity's InputAction, InputBinding and InputActionType (UnityEngine.InputSystem): actions hold a pressed state and a value.
// Host entry: action.SetPressed(bool) and action.SetValue<T>(T) (or the device controls in Devices.cs, routed to the actions bound to them).
// Only enabled actions take input; a press raises started and performed, a release or Disable raises canceled, a value raises performed.
// Edges follow frames: WasPressedThisFrame is true in the frame (Time.frameCount) the action was pressed (a press between frames, in the next one).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public Guid id { get; set; }
        public string effectivePath => overridePath ?? path;

        public string ToDisplayString()
        {
            string control = effectivePath ?? "";
            control = Regex.Replace(control.Substring(control.LastIndexOf('/') + 1), @"(\B[A-Z])", " $1");
            return control.Length > 0 ? char.ToUpperInvariant(control[0]) + control.Substring(1) : control;
        }
    }

    public sealed class InputAction
    {
        public readonly struct CallbackContext
        {
            public CallbackContext(InputAction action) => this.action = action;
            public InputAction action { get; }
            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
        }

        static readonly List<InputAction> _all = new();
        internal readonly List<InputBinding> _bindings = new();
        object _value;
        bool _pressed;
        int _pressedFrame = -1;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
            _all.Add(this);
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started, performed, canceled;

        public void Enable() => enabled = true;

        public void Disable()
        {
            SetPressed(false);
            _value = null;
            enabled = false;
        }

        public bool IsPressed() => _pressed;
        public bool WasPressedThisFrame() => _pressedFrame == Time.frameCount;
        public TValue ReadValue<TValue>() where TValue : struct => _value is TValue v ? v : default;

        public void SetPressed(bool pressed)
        {
            if (!enabled || pressed == _pressed) return;
            _pressed = pressed;
            _value = pressed ? 1f : 0f;
            if (pressed)
            {
                _pressedFrame = EngineLoop.InputFrame;
                started?.Invoke(new CallbackContext(this));
                performed?.Invoke(new CallbackContext(this));
            }
            else canceled?.Invoke(new CallbackContext(this));
        }

        void Set(object value)
        {
            if (!enabled) return;
            if (type == InputActionType.Button && value is float f)
            {
                SetPressed(f >= 0.5f);
                return;
            }
            _value = value;
            performed?.Invoke(new CallbackContext(this));
        }

        internal void AddBinding(string path)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes($"{name}/{_bindings.Count}"));
            _bindings.Add(new InputBinding { path = path, id = new Guid(hash) });
        }

        internal static void Route(string path, object value)
        {
            foreach (var action in _all.ToArray())
                if (action._bindings.Exists(b => string.Equals(b.effectivePath, path, StringComparison.OrdinalIgnoreCase)))
                    action.Set(value);
        }
    }
}
