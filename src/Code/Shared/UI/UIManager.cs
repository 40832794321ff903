/*
 * Keeps a fixed table of UI layers, one per UILayerName value, and shows, hides and tracks them.
 * Awake fills the table and subscribes to LocalPawnEventDispatcher. A game type change closes
 * every layer, reapplies input bindings, chooses which layers serve as HUD, escape menu and
 * inventory, and then opens the HUD. Each layer's prefab is loaded through AddressableGameObject
 * the first time it is shown. Every show or hide recomputes AnyFullscreenLayerOpen, and
 * OnFullscreenLayerVisibilityChanged is raised only when that value flips. Update turns the
 * inventory input and the Escape key into layer changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Code.Shared
{
    [RequireComponent(typeof(Canvas))]
    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance;
        /// <summary>
        /// The table is indexed by (int)UILayerName, so the enum values must run from 0 to this
        /// count minus one without gaps.
        /// </summary>
        private static readonly int UI_LAYER_COUNT = Enum.GetValues(typeof(UILayerName)).Length;
        /// <summary>
        /// Static and shared by every instance; its entries stay null until Awake fills them.
        /// </summary>
        private static UILayer[] _uiLayers = new UILayer[UI_LAYER_COUNT];
        public static UILayerName? HudLayer { get; set; } = null;
        public static UILayerName? EscapeMenuLayer { get; set; } = null;
        public static UILayerName? InventoryLayer { get; set; } = null;
        private BasePlayablePawnLogic _pawn;
        private bool _hadExternal;
        /// <summary>
        /// -1 matches no frame, because Time.frameCount is never negative, so no toggle is
        /// suppressed at start.
        /// </summary>
        private static int _suppressedToggleFrame = -1;

        // Something deliberately opened that holds the cursor (inventory, escape menu, ... — the Hud
        // is not one).
        public static bool AnyFullscreenLayerOpen { get; private set; }
        public static event Action<bool> OnFullscreenLayerVisibilityChanged;

        private void Awake()
        {
            // Check if instance already exists
            if (Instance != null)
            {
                // Destroys only this component, not the duplicate's GameObject.
                Destroy(this);
                return;
            }

            // If not, set instance to this
            Instance = this;

            // Don't destroy the GameObject this script is attached to
            DontDestroyOnLoad(gameObject);

            // Layers and Addressables
            Dictionary<UILayerName, UILayer> layerDict = new()
            {
                { UILayerName.KothHud, new UILayer(AddressableName.Koth__UI__Hud, 1, UILayerType.BaseHud, false) },
                { UILayerName.KothEscapeMenu, new UILayer(AddressableName.Koth__UI__Escape, 2, UILayerType.Escape, true) },
                { UILayerName.KothInventory, new UILayer(AddressableName.Koth__UI__Inventory, 3, UILayerType.Secondary, true) },
                { UILayerName.ClimberHud, new UILayer(AddressableName.Climber__UI__Hud, 1, UILayerType.BaseHud, false) },
            };
            // Every enum value needs an entry in layerDict, or the indexer throws
            // KeyNotFoundException.
            foreach (UILayerName name in Enum.GetValues(typeof(UILayerName)))
                _uiLayers[(int)name] = layerDict[name];

            LocalPawnEventDispatcher.OnGameTypeChanged += OnGameTypeChanged;
            LocalPawnEventDispatcher.OnPawnChanged += OnLocalPawnChanged;
            // Handles a pawn that already exists before this subscription was made.
            OnLocalPawnChanged(LocalPawnEventDispatcher.CurrentPawn);
        }

        private void OnDestroy()
        {
            LocalPawnEventDispatcher.OnGameTypeChanged -= OnGameTypeChanged;
            LocalPawnEventDispatcher.OnPawnChanged -= OnLocalPawnChanged;
            if (_pawn != null)
                _pawn.OnAccessibleInventoriesChanged -= OnPawnAccessChanged;
        }

        // Opens the inventory when an external inventory becomes accessible and closes it when
        // access goes away. Edge-based, so one the player has closed is not reopened until access
        // actually changes.
        private void OnLocalPawnChanged(BasePlayablePawnLogic pawn)
        {
            if (_pawn != null)
                _pawn.OnAccessibleInventoriesChanged -= OnPawnAccessChanged;
            _pawn = pawn;
            // Resetting this means a new pawn that already has external access counts as a rising
            // edge on the call below, so the inventory opens.
            _hadExternal = false;
            if (_pawn != null)
                _pawn.OnAccessibleInventoriesChanged += OnPawnAccessChanged;
            OnPawnAccessChanged();
        }

        private void OnPawnAccessChanged()
        {
            if (_pawn == null || InventoryLayer == null)
                return;
            // Exactly one accessible inventory, or none, does not count as external access.
            var hasExternal = _pawn.AccessibleInventories.Count > 1;
            if (hasExternal && !_hadExternal)
                SetLayerEnabled(InventoryLayer.Value, true);
            else if (!hasExternal && _hadExternal)
                SetLayerEnabled(InventoryLayer.Value, false);
            // Saved so that the next call only reacts to a change, not to the current state.
            _hadExternal = hasExternal;
        }

        private void Update()
        {
            var currKeyboard = Keyboard.current;
            if (currKeyboard == null)
                return;
            // Skipped on the frame SuppressMenuToggle was called, so the same press cannot close a
            // layer and then toggle it open again.
            if (InputReader.InventoryPressedThisFrame && _suppressedToggleFrame != Time.frameCount)
            {
                if (InventoryLayer != null)
                    SetLayerEnabled(InventoryLayer.Value, !GetLayerEnabled(InventoryLayer.Value));
            }
            // Escape is ignored while the escape menu captures a key rebind.
            if (currKeyboard.escapeKey.wasPressedThisFrame && !EscapeMenu.CapturingRebind)
                Escape();
        }

        private void OnGameTypeChanged(GameType gameType)
        {
            // Hides every layer, the HUD included, so layers from the previous mode do not stay on
            // screen.
            CloseAllLayers();
            InputReader.ApplyBindings(gameType);
            switch (gameType)
            {
                case GameType.Koth:
                    HudLayer = UILayerName.KothHud;
                    EscapeMenuLayer = UILayerName.KothEscapeMenu;
                    InventoryLayer = UILayerName.KothInventory;
                    break;
                case GameType.Climber:
                    HudLayer = UILayerName.ClimberHud;
                    EscapeMenuLayer = null;
                    // The inventory layer is shared with Climber.
                    InventoryLayer = UILayerName.KothInventory;
                    break;
                default:
                    HudLayer = null;
                    EscapeMenuLayer = null;
                    InventoryLayer = null;
                    break;
            }
            if (HudLayer != null)
                SetLayerEnabled(HudLayer.Value, true);
        }

        private static void CloseAllLayers()
        {
            for (int i = 0; i < _uiLayers.Length; i++)
                HideLayer((UILayerName)i);
        }

        // Hides a layer and recomputes the shared fullscreen state. Every exit —
        // SetLayerEnabled(false), Escape, CloseAllLayers — goes through here.
        private static void HideLayer(UILayerName layer)
        {
            // Setting enabled to false also stops a load that is still pending from showing the
            // element when it finishes.
            UILayer uiLayer = _uiLayers[(int)layer];
            uiLayer.enabled = false;
            uiLayer.element?.Hide();
            RecomputeFullscreenState();
        }

        private static void RecomputeFullscreenState()
        {
            var anyOpen = false;
            for (var i = 0; i < _uiLayers.Length; i++)
            {
                var layer = _uiLayers[i];
                if (layer != null && layer.enabled && layer.fullscreen)
                {
                    anyOpen = true;
                    break;
                }
            }
            // Leaving early here keeps the event from firing when the fullscreen state has not
            // changed.
            if (anyOpen == AnyFullscreenLayerOpen)
                return;
            AnyFullscreenLayerOpen = anyOpen;
            OnFullscreenLayerVisibilityChanged?.Invoke(anyOpen);
        }

        private static void ShowLayer(UILayerName layer)
        {
            UILayer uiLayer = _uiLayers[(int)layer];
            uiLayer.enabled = true;
            // A null addressable means this is the first show. Later shows reuse the element. If
            // the load is still pending, element is null and Show is skipped, and the OnLoaded
            // callback shows it instead.
            if (uiLayer.addressable == null)
            {
                uiLayer.addressable = new AddressableGameObject();
                // The prefab is parented under the singleton, so Instance must already be set.
                uiLayer.addressable.Load(uiLayer.addressableName, Instance.transform);
                uiLayer.addressable.OnLoaded(go =>
                {
                    uiLayer.element = go.GetComponent<BaseUIElement>();
                    if (uiLayer.element == null)
                    {
                        Debug.LogError($"[UI] {uiLayer.addressableName} has no BaseUIElement");
                        return;
                    }
                    // The load is async and the layer may have been closed again in the meantime —
                    // never show something that is no longer enabled.
                    if (uiLayer.enabled)
                        uiLayer.element.Show();
                    // The position is reset even when the layer was closed again before loading
                    // finished.
                    uiLayer.element.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                });
            }
            else
                uiLayer.element?.Show();
            // Only fires when fullscreen openness actually changes (e.g. an overlay opening on top
            // of one already open).
            RecomputeFullscreenState();
        }

        public static void SetLayerEnabled(UILayerName layer, bool enable)
        {
            // Asking for the current state does nothing, so no recompute and no event happen.
            if (GetLayerEnabled(layer) == enable)
                return;
            if (enable)
                ShowLayer(layer);
            else
                HideLayer(layer);
        }

        // The press that closed a layer this frame must not toggle it again.
        public static void SuppressMenuToggle() => _suppressedToggleFrame = Time.frameCount;

        public static bool GetLayerEnabled(UILayerName layer)
        {
            return _uiLayers[(int)layer].enabled;
        }

        public static void Escape()
        {
            // Close highest priority open escapable layer
            UILayerName? closeLayer = null;
            // -1 is below every priority in the table (1 to 3), so any open non-HUD layer can win.
            int closeLayerPriority = -1;
            for (int i = 0; i < _uiLayers.Length; i++)
            {
                UILayer layer = _uiLayers[i];
                // Picks the open non-HUD layer with the highest priority. Because of the strict >,
                // equal priorities keep the lower index. Example: with the escape menu (priority
                // 2) and the inventory (priority 3) open, the first press closes the inventory,
                // the second closes the escape menu, and a third opens the escape menu again.
                if (layer.enabled && layer.layerType != UILayerType.BaseHud && layer.layerPriority > closeLayerPriority)
                {
                    closeLayerPriority = layer.layerPriority;
                    closeLayer = (UILayerName)i;
                }
            }
            if (closeLayer != null)
            {
                SetLayerEnabled(closeLayer.Value, false);
                return;
            }

            // Nothing to close: open the escape menu layer
            if (EscapeMenuLayer != null)
                SetLayerEnabled(EscapeMenuLayer.Value, true);
        }


        /// <summary>
        /// BaseHud layers are never closed by Escape. Escape and Secondary are treated the same
        /// here.
        /// </summary>
        private enum UILayerType
        {
            BaseHud,
            Escape,
            Secondary,
        }

        private class UILayer
        {
            public AddressableName addressableName;
            public UILayerType layerType;
            public int layerPriority;
            /// <summary>
            /// Only fullscreen layers count toward AnyFullscreenLayerOpen.
            /// </summary>
            public bool fullscreen;
            public bool enabled;
            /// <summary>
            /// Created on the first show and never cleared, so each layer's prefab is loaded at
            /// most once.
            /// </summary>
            public AddressableGameObject addressable;
            public BaseUIElement element;
            /// <summary>
            /// A null layer type falls back to Secondary.
            /// </summary>
            public UILayer(AddressableName _menuAddressableName, int _layerPriority, UILayerType? _layerType = null, bool _fullscreen = false)
            {
                this.addressableName = _menuAddressableName;
                this.layerPriority = _layerPriority;
                this.layerType = _layerType ?? UILayerType.Secondary;
                this.fullscreen = _fullscreen;
            }
        }
    }
}
