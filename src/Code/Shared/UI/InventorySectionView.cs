/*
 * Shows one contiguous slot range of an inventory entity. Bind spawns one slot widget per index,
 * then listens to the entity's OnSlotChanged: a single-slot change updates one widget and a
 * negative index refreshes the whole range. Clear, which Bind and OnDestroy both call,
 * unsubscribes and destroys the widgets.
 */
using System;
using System.Collections.Generic;
using LiteEntitySystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace Code.Shared
{
    public sealed class InventorySectionView : MonoBehaviour
    {
        public EntitySharedReference InventoryReference => _inventoryReference;
        [SerializeField] private GameObject _slotPrefab;
        [SerializeField] private Transform _slotContainer;
        private EntitySharedReference _inventoryReference;
        private InventoryEntity _inventoryEntity;
        private int _start;
        private readonly List<BaseInventorySlotUI> _slots = new();

        public void Bind(EntitySharedReference inventoryReference, EntityManager entityManager, int start, int count)
        {
            Clear();
            _inventoryReference = inventoryReference;
            _start = start;
            // The lookup result is not checked: widgets are still created for an unknown entity,
            // but then no handler is attached and RefreshAll does nothing, so they are never
            // refreshed here.
            entityManager.TryGetEntityById<InventoryEntity>(inventoryReference, out _inventoryEntity);
            var parent = _slotContainer != null ? _slotContainer : transform;
            for (var i = 0; i < count; i++)
            {
                var ui = Instantiate(_slotPrefab, parent).GetComponent<BaseInventorySlotUI>();
                ui.Init(inventoryReference, start + i);
                _slots.Add(ui);
            }
            if (_inventoryEntity != null)
                _inventoryEntity.OnSlotChanged += OnSlotChanged;
            RefreshAll();
        }

        private void OnSlotChanged(int index)
        {
            if (_inventoryEntity == null)
                return;
            if (index < 0)
            {
                RefreshAll();
                return;
            }
            // Maps a global index to a widget position; e.g. with start 4 and 3 widgets, index 5
            // updates widget 1, while index 8 gives 4 and is ignored.
            var localIndex = index - _start;
            if (localIndex >= 0 && localIndex < _slots.Count)
                _slots[localIndex].UpdateDisplay(_inventoryEntity.GetSlot(index));
        }

        private void RefreshAll()
        {
            if (_inventoryEntity == null)
                return;
            for (var i = 0; i < _slots.Count; i++)
            {
                var inventoryIndex = _start + i;
                // Widgets past the entity's SlotCount are left as created.
                if (inventoryIndex < _inventoryEntity.SlotCount)
                    _slots[i].UpdateDisplay(_inventoryEntity.GetSlot(inventoryIndex));
            }
        }

        /// <summary>
        /// Highlights only the widget whose inventory index matches; an index outside the range
        /// clears every highlight.
        /// </summary>
        public void SetHeld(int inventoryIndex)
        {
            foreach (var slot in _slots)
                if (slot != null)
                    slot.SetHeld(slot.InventoryIndex == inventoryIndex);
        }

        public void Clear()
        {
            if (_inventoryEntity != null)
                _inventoryEntity.OnSlotChanged -= OnSlotChanged;
            _inventoryEntity = null;
            for (var i = 0; i < _slots.Count; i++)
                if (_slots[i] != null)
                    Destroy(_slots[i].gameObject);
            _slots.Clear();
        }

        private void OnDestroy() => Clear();
    }
}
