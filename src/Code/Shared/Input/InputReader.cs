/*
 * Turns Input System callbacks into per-poll key bitmasks, a summed mouse delta and a
 * scroll-driven body height for the player's input packet. Callbacks set bits in shared static
 * fields between polls. PollGameKeys and PollMouseDelta each return what has built up since their
 * last call and then reset it, so each should be called once per input tick. SetGameplayEnabled
 * and ApplyBindings change which actions fire and which keys they are bound to.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using static UnityEngine.InputSystem.InputActionRebindingExtensions;

namespace Code.Shared
{
    public static class InputReader
    {
        private static readonly InputSystem_Actions _inputActions;
        private static Vector2 _rawMouseDelta;
        /// <summary>
        /// Keys pressed at any point since the last poll, including ones already released, so a tap
        /// shorter than a tick is still reported as held once.
        /// </summary>
        private static GameKeys _stickyHeldKeys;
        /// <summary>
        /// Keys that are physically down right now; set on performed and cleared on canceled.
        /// </summary>
        private static GameKeys _currentHeldKeys;
        /// <summary>
        /// Keys that were performed since the last poll, cleared on every poll.
        /// </summary>
        private static GameKeys _clickedKeys;

        // Bound directly here rather than added to the .inputactions asset.
        private static readonly InputAction _debugCyclePawn
            = new InputAction("DebugCyclePawn", InputActionType.Button, "<Keyboard>/q");

        /// <summary>
        /// Scroll is scaled by this before it is subtracted from the lowered fraction; a scroll y
        /// of 1 moves the fraction from 0.5 to 0.41.
        /// </summary>
        private const float BodyScrollPerNotch = 0.09f;
        /// <summary>
        /// Fraction from 0 (full height) to 1 (fully lowered).
        /// </summary>
        private static float _bodyLowered;

        public static InputSystem_Actions.PlayerActions PlayerActions => _inputActions.Player;
        public static InputActionAsset Asset => _inputActions.asset;

        static InputReader()
        {
            _inputActions = new InputSystem_Actions();

            foreach ((InputAction action, GameKeys key) in new (InputAction, GameKeys)[]
            {
                (_inputActions.Player.Fire,     GameKeys.Fire),
                (_inputActions.Player.Forward,  GameKeys.Forward),
                (_inputActions.Player.Right,    GameKeys.Right),
                (_inputActions.Player.Back,     GameKeys.Back),
                (_inputActions.Player.Left,     GameKeys.Left),
                (_inputActions.Player.Jump,     GameKeys.Jump),
                (_inputActions.Player.Item1,    GameKeys.Item1),
                (_inputActions.Player.Item2,    GameKeys.Item2),
                (_inputActions.Player.Item3,    GameKeys.Item3),
                (_inputActions.Player.Item4,    GameKeys.Item4),
                (_inputActions.Player.Item5,    GameKeys.Item5),
                (_inputActions.Player.Item6,    GameKeys.Item6),
                (_inputActions.Player.Interact, GameKeys.Interact),
                (_inputActions.Player.Dash,     GameKeys.Dash),
                (_inputActions.Player.Crouch,   GameKeys.Crouch),
                (_inputActions.Player.Noclip,   GameKeys.Noclip),
                (_inputActions.Player.AltLook, GameKeys.AltLook),
                (_inputActions.Player.GripLeftHand, GameKeys.GripLeftHand),
                (_inputActions.Player.GripRightHand, GameKeys.GripRightHand),
            })
            {
                // A performed event sets the key in all three masks; canceled only clears the
                // current mask, so sticky and clicked bits last until the next poll.
                GameKeys capturedKey = key;
                action.performed += _ =>
                {
                    _stickyHeldKeys    |= capturedKey;
                    _currentHeldKeys   |= capturedKey;
                    _clickedKeys       |= capturedKey;
                };
                action.canceled += _ => _currentHeldKeys &= ~capturedKey;
            }

            // Deltas from several events add up until PollMouseDelta takes and clears them.
            _inputActions.Player.Look.performed += ctx => _rawMouseDelta += ctx.ReadValue<Vector2>();

            // The debug action stays enabled on its own, so it is checked against the Player map
            // here to ignore it while gameplay input is off.
            _debugCyclePawn.performed += _ => { if (_inputActions.Player.enabled) _clickedKeys |= GameKeys.DebugCyclePawn; };
            _debugCyclePawn.Enable();

            _inputActions.Enable();
        }

        /// <summary>
        /// Only toggles the Player map; the debug action and any other maps are left as they are.
        /// </summary>
        public static void SetGameplayEnabled(bool enabled)
        {
            if (enabled) _inputActions.Player.Enable();
            else         _inputActions.Player.Disable();
        }

        // Applies an active game's binding overrides. An empty string or a game with no
        // saved overrides clears back to the .inputactions asset.
        public static void ApplyBindings(GameType game)
        {
            // Overrides are cleared first so switching games never keeps bindings from the
            // previous game.
            _inputActions.asset.RemoveAllBindingOverrides();
            string json = ClientSettings.Current.BindingsFor(game);
            if (!string.IsNullOrEmpty(json)) _inputActions.asset.LoadBindingOverridesFromJson(json);
        }

        public static Vector2 PollMouseDelta()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
                _bodyLowered = Mathf.Clamp01(_bodyLowered - mouse.scroll.ReadValue().y * BodyScrollPerNotch);
            Vector2 d = _rawMouseDelta;
            _rawMouseDelta = Vector2.zero;
            return d;
        }

        public static bool AltLookHeld          => _inputActions.Player.AltLook.IsPressed();
        public static bool PushToTalkHeld        => _inputActions.Player.PushToTalk.IsPressed();
        public static bool InventoryPressedThisFrame => _inputActions.Player.Inventory.WasPressedThisFrame();

        /// <summary>
        /// Builds the packet from the key state gathered since the last poll and starts the next
        /// poll with only the keys that are still down.
        /// </summary>
        public static PlayerInputPacket PollGameKeys()
        {
            // The fraction is truncated to a byte: 0.41 × 255 = 104.55 becomes 104.
            PlayerInputPacket input = new PlayerInputPacket { stickyHeldKeys = _stickyHeldKeys, clickedKeys = _clickedKeys, bodyLowered = (byte)(_bodyLowered * 255f) };
            // A jump pressed and released within one poll is sent as a click only, not as a held
            // jump.
            if ((input.clickedKeys & GameKeys.Jump) != 0 && (_currentHeldKeys & GameKeys.Jump) == 0)
                input.stickyHeldKeys &= ~GameKeys.Jump;
            _clickedKeys = GameKeys.None;
            // Keys still down carry over as held, so a release shows up on the next poll.
            _stickyHeldKeys = _currentHeldKeys;
            return input;
        }
    }
}
