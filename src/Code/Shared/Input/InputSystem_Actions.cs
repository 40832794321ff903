/*
 * Builds the Player input map in code: a ScriptableObject action asset holding one "Player" map,
 * with every action a Button bound to one default keyboard or mouse control, except Look.
 * PlayerActions wraps that map and finds each action by name on every access. Enable on the
 * wrapper enables the whole asset, while PlayerActions can enable or disable just its map.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Code.Shared
{
    public class InputSystem_Actions
    {
        /// <summary>
        /// Created through ScriptableObject.CreateInstance, because an InputActionAsset is a
        /// ScriptableObject and cannot be constructed with new.
        /// </summary>
        public InputActionAsset asset { get; }
        private readonly InputActionMap _player;

        public InputSystem_Actions()
        {
            asset = ScriptableObject.CreateInstance<InputActionAsset>();
            _player = asset.AddActionMap("Player");
            // Fire and GripLeftHand are both bound to the left mouse button, so one click triggers
            // both actions.
            foreach ((string name, string binding) in new[]
            {
                ("Fire", "<Mouse>/leftButton"), ("Forward", "<Keyboard>/w"), ("Right", "<Keyboard>/d"),
                ("Back", "<Keyboard>/s"), ("Left", "<Keyboard>/a"), ("Jump", "<Keyboard>/space"),
                ("Item1", "<Keyboard>/1"), ("Item2", "<Keyboard>/2"), ("Item3", "<Keyboard>/3"),
                ("Item4", "<Keyboard>/4"), ("Item5", "<Keyboard>/5"), ("Item6", "<Keyboard>/6"),
                ("Interact", "<Keyboard>/e"), ("Dash", "<Keyboard>/leftShift"), ("Crouch", "<Keyboard>/leftCtrl"),
                ("Noclip", "<Keyboard>/n"), ("AltLook", "<Keyboard>/leftAlt"), ("GripLeftHand", "<Mouse>/leftButton"),
                ("GripRightHand", "<Mouse>/rightButton"), ("PushToTalk", "<Keyboard>/v"), ("Inventory", "<Keyboard>/tab"),
            })
                _player.AddAction(name, InputActionType.Button, binding);
            // Look is a Value action, so it reports the mouse's per-frame delta as a Vector2
            // instead of a pressed state.
            _player.AddAction("Look", InputActionType.Value, "<Mouse>/delta");
        }

        public void Enable() => asset.Enable();

        /// <summary>
        /// A new wrapper is returned on each access; it only stores the map reference.
        /// </summary>
        public PlayerActions Player => new PlayerActions(_player);

        public readonly struct PlayerActions
        {
            private readonly InputActionMap _map;
            public PlayerActions(InputActionMap map) => _map = map;

            /// <summary>
            /// The second argument throws on a missing name, so each property name here must match
            /// an action added in the constructor.
            /// </summary>
            public InputAction Fire => _map.FindAction("Fire", true);
            public InputAction Forward => _map.FindAction("Forward", true);
            public InputAction Right => _map.FindAction("Right", true);
            public InputAction Back => _map.FindAction("Back", true);
            public InputAction Left => _map.FindAction("Left", true);
            public InputAction Jump => _map.FindAction("Jump", true);
            public InputAction Item1 => _map.FindAction("Item1", true);
            public InputAction Item2 => _map.FindAction("Item2", true);
            public InputAction Item3 => _map.FindAction("Item3", true);
            public InputAction Item4 => _map.FindAction("Item4", true);
            public InputAction Item5 => _map.FindAction("Item5", true);
            public InputAction Item6 => _map.FindAction("Item6", true);
            public InputAction Interact => _map.FindAction("Interact", true);
            public InputAction Dash => _map.FindAction("Dash", true);
            public InputAction Crouch => _map.FindAction("Crouch", true);
            public InputAction Noclip => _map.FindAction("Noclip", true);
            public InputAction AltLook => _map.FindAction("AltLook", true);
            public InputAction GripLeftHand => _map.FindAction("GripLeftHand", true);
            public InputAction GripRightHand => _map.FindAction("GripRightHand", true);
            public InputAction PushToTalk => _map.FindAction("PushToTalk", true);
            public InputAction Inventory => _map.FindAction("Inventory", true);
            public InputAction Look => _map.FindAction("Look", true);

            /// <summary>
            /// Gives the raw InputActionMap for callers that need the Input System's own API.
            /// </summary>
            public InputActionMap Get() => _map;
            public void Enable() => _map.Enable();
            public void Disable() => _map.Disable();
            public bool enabled => _map.enabled;
        }
    }
}
