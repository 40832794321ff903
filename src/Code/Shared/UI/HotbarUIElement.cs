/*
 * Shows the hotbar part of the local pawn's inventory. It rebinds when the pawn changes, hides
 * while a fullscreen UI layer is open, highlights the held slot and fades toward an idle opacity
 * when nothing is held.
 */
using System;
using UnityEngine;

namespace Code.Shared
{
    public sealed class HotbarUIElement : MonoBehaviour
    {
        [SerializeField] private InventorySectionView _hotbarView;
        [SerializeField] private CanvasGroup          _fadeGroup;
        [SerializeField] private float                _idleAlpha = 1f;

        void OnEnable()
        {
            LocalPawnEventDispatcher.OnPawnChanged += Rebuild;
            UIManager.OnFullscreenLayerVisibilityChanged += ApplyVisibility;
            // Both events fire only on changes, so the current pawn and layer state are applied
            // once here.
            Rebuild(LocalPawnEventDispatcher.CurrentPawn);
            ApplyVisibility(UIManager.AnyFullscreenLayerOpen);
        }

        void OnDisable()
        {
            LocalPawnEventDispatcher.OnPawnChanged -= Rebuild;
            UIManager.OnFullscreenLayerVisibilityChanged -= ApplyVisibility;
            if (_hotbarView != null) _hotbarView.Clear();
        }

        private void Update()
        {
            BasePlayablePawnLogic pawn = LocalPawnEventDispatcher.CurrentPawn;
            bool holding = pawn != null && pawn.HeldItemType != HeldItemType.None;
            
            // -1 marks that no slot is held.
            if (_hotbarView != null) _hotbarView.SetHeld(holding ? pawn.HeldSlot : -1);
            if (_fadeGroup == null) return;

            // Moves the alpha by 4 per second, so a full fade between 0 and 1 takes 0.25 seconds.
            _fadeGroup.alpha = Mathf.MoveTowards(_fadeGroup.alpha, holding ? 1f : _idleAlpha, 4f * Time.deltaTime);
        }
        
        private void ApplyVisibility(bool anyFullscreenLayerOpen)
        {
            if (_hotbarView != null) _hotbarView.gameObject.SetActive(!anyFullscreenLayerOpen);
        }

        private void Rebuild(BasePlayablePawnLogic pawn)
        {
            if (_hotbarView == null) return;

            _hotbarView.Clear();
            if (pawn == null) return;

            InventoryEntity inv = pawn.OwnInventory;
            // If any part of the lookup is missing, the view stays cleared.
            if (inv == null || !InventoryPresetRegistry.Presets.TryGetValue(inv.Preset, out InventoryPresetDefinition def)
                || def.Sections == null) return;

            foreach (InventorySection section in def.Sections)
            {
                if (section.Role != SlotRole.Hotbar) continue;
                _hotbarView.Bind(pawn.InventoryRef, pawn.EntityManager, section.Start, section.Count);
                // Only the first hotbar section in the preset is bound.
                break;
            }
        }
    }
}
