// Stand-in for Unity's InputActionRebindingExtensions (UnityEngine.InputSystem): binding overrides, their JSON, display strings and interactive rebinding.
// An interactive rebind completes on the next button control the host presses (Devices.cs), or cancels on the canceling path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        record struct Override(string action, string id, string path, string interactions, string processors);
        record OverrideList(List<Override> bindings);
        static readonly JsonSerializerOptions _json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var binding = action._bindings[bindingIndex];
            binding.overridePath = path;
            action._bindings[bindingIndex] = binding;
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (var action in asset)
                for (int i = 0; i < action._bindings.Count; i++) action.ApplyBindingOverride(i, null);
        }

        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var list = new List<Override>();
            foreach (var action in asset)
                foreach (var b in action._bindings)
                    if (b.overridePath != null) list.Add(new Override($"{action.actionMap?.name}/{action.name}", b.id.ToString(), b.overridePath, "", ""));
            return JsonSerializer.Serialize(new OverrideList(list), _json);
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (removeExisting) asset.RemoveAllBindingOverrides();
            foreach (var o in JsonSerializer.Deserialize<OverrideList>(json).bindings)
                foreach (var action in asset)
                {
                    int i = action._bindings.FindIndex(b => b.id.ToString() == o.id);
                    if (i >= 0) action.ApplyBindingOverride(i, o.path);
                }
        }

        public static string GetBindingDisplayString(this InputAction action) =>
            string.Join(" | ", action._bindings.Select(b => b.ToDisplayString()));

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, Math.Max(0, bindingIndex));

        public sealed class RebindingOperation : IDisposable
        {
            static RebindingOperation _running;
            readonly InputAction _action;
            readonly int _bindingIndex;
            string _cancelPath;
            Action<RebindingOperation> _onComplete, _onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                _action = action;
                _bindingIndex = bindingIndex;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                _cancelPath = binding;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                _onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                _onCancel = callback;
                return this;
            }

            public RebindingOperation Start()
            {
                // There is no check that the action is disabled here, unlike Unity, which throws
                // when a rebind starts on an enabled action.
                _running = this;
                return this;
            }

            public void Cancel()
            {
                if (_running != this) return;
                _running = null;
                _onCancel?.Invoke(this);
            }

            public void Dispose()
            {
                if (_running == this) _running = null;
            }

            internal static void OnControlPressed(string path)
            {
                var op = _running;
                if (op == null) return;
                _running = null;
                if (string.Equals(path, op._cancelPath, StringComparison.OrdinalIgnoreCase))
                {
                    op._onCancel?.Invoke(op);
                    return;
                }
                op._action.ApplyBindingOverride(op._bindingIndex, path);
                op._onComplete?.Invoke(op);
            }
        }
    }
}
