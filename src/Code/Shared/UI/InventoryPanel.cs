/*
 * Looks up an inventory entity, finds its preset's section layout, and hands each section's slot
 * range to the section view at the same position, hiding body-role sections when asked. Every bind
 * first clears all views, so a rebind starts from empty views.
 */
using LiteEntitySystem;
using UnityEngine;
using UnityEngine.UI;

namespace Code.Shared
{
    // Binds an inventory preset to its section views.
    public sealed class InventoryPanel : MonoBehaviour
    {
        [SerializeField] private InventorySectionView[] _sectionViews;

        public void Bind(EntitySharedReference inventoryRef, EntityManager entityManager, bool showBody = true)
        {
            Clear();
            if (!entityManager.TryGetEntityById<InventoryEntity>(inventoryRef, out var inventory))
                return;
            if (!InventoryPresetRegistry.Presets.TryGetValue(inventory.Preset, out var definition) || definition.Sections == null)
                return;
            // A count mismatch only warns; e.g. 3 views and 2 sections binds views 0 and 1 and
            // leaves view 2 cleared.
            if (_sectionViews.Length != definition.Sections.Length)
                Debug.LogWarning($"{name}: {_sectionViews.Length} section views for {definition.Sections.Length} sections in {inventory.Preset}.");
            for (int count = Mathf.Min(_sectionViews.Length, definition.Sections.Length), i = 0; i < count; i++)
            {
                if (_sectionViews[i] == null)
                    continue;
                var section = definition.Sections[i];
                // Body sections are hidden rather than bound when showBody is false; every other
                // role stays visible.
                var visible = showBody || section.Role != SlotRole.Body;
                _sectionViews[i].gameObject.SetActive(visible);
                if (visible)
                    _sectionViews[i].Bind(inventoryRef, entityManager, section.Start, section.Count);
            }
        }

        public void Clear()
        {
            for (int i = 0; i < _sectionViews.Length; i++)
                if (_sectionViews[i] != null)
                    _sectionViews[i].Clear();
        }

    }
}
