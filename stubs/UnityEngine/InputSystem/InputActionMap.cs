// Stand-in for Unity's InputActionMap, InputActionAsset and InputActionSetupExtensions (UnityEngine.InputSystem): named actions grouped and enabled together.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        internal readonly List<InputAction> _actions = new();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public bool enabled => _actions.Exists(a => a.enabled);

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Matches action names only, ignoring case; unlike Unity, this does not accept an
            // action ID.
            var action = _actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            return action;
        }

        public void Enable() => _actions.ForEach(a => a.Enable());
        public void Disable() => _actions.ForEach(a => a.Disable());
        public IEnumerator<InputAction> GetEnumerator() => _actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> _maps = new();

        public void Enable() => _maps.ForEach(m => m.Enable());

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (var map in _maps)
                foreach (var action in map._actions)
                    yield return action;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// Neither this nor AddAction rejects an empty or duplicate name, unlike Unity, which
        /// throws in both cases.
        /// </summary>
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset._maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = map };
            map._actions.Add(action);
            return action;
        }
    }
}
