/*
 * Drives the inventory screen for the local pawn. While shown, it builds the pawn's own panel and,
 * when there is one, an external inventory panel from addressable prefabs, and turns slot drag
 * events into transfer or drop requests on the pawn. Panels load asynchronously, so each side
 * keeps a generation counter that the load callback checks to discard stale results. Show
 * subscribes to slot, pawn and inventory events and Hide undoes all of it, so the two are meant to
 * be called in pairs.
 */
using LiteEntitySystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Code.Shared
{
    public sealed class InventoryUIManager : BaseUIElement
    {
        [SerializeField] private Transform _ownContainer;
        [SerializeField] private Transform _externalContainer;
        [SerializeField] private Canvas _dragCanvas;
        private BasePlayablePawnLogic _pawn;
        private GameObject _ownPanel;
        private GameObject _externalPanel;
        private EntitySharedReference _externalRef;
        /// <summary>
        /// Bumped each time the matching panel is destroyed; a load started under an older value is
        /// thrown away when it completes.
        /// </summary>
        private int _ownGeneration;
        private int _externalGeneration;
        private GameObject _dragIcon;
        private EntitySharedReference _dragSourceInventory;
        /// <summary>
        /// -1 means no drag is in progress; the drop handlers ignore events while it holds.
        /// </summary>
        private int _dragSourceIndex = -1;

        public override void Show()
        {
            base.Show();
            CursorLockStateHandler.AddUnlockFlag(CursorUnlockFlag.InventoryMenu);
            BaseInventorySlotUI.StartDragSlot += OnStartDrag;
            BaseInventorySlotUI.DropDragSlot += OnDrop;
            BaseInventorySlotUI.EndDragSlot += OnEndDrag;
            LocalPawnEventDispatcher.OnPawnChanged += OnPawnChanged;
            // Builds both panels immediately for the current pawn instead of waiting for the next
            // change event.
            OnPawnChanged(LocalPawnEventDispatcher.CurrentPawn);
        }

        public override void Hide()
        {
            base.Hide();
            CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.InventoryMenu);
            BaseInventorySlotUI.StartDragSlot -= OnStartDrag;
            BaseInventorySlotUI.DropDragSlot -= OnDrop;
            BaseInventorySlotUI.EndDragSlot -= OnEndDrag;
            LocalPawnEventDispatcher.OnPawnChanged -= OnPawnChanged;
            CancelDrag();
            DestroyOwnPanel();
            DestroyExternalPanel();
            // Cleared before SetPawn(null), which would leave nothing to call it on.
            _pawn?.ClearPendingExternalInventory();
            SetPawn(null);
        }

        private void OnPawnChanged(BasePlayablePawnLogic pawn)
        {
            SetPawn(pawn);
            RebuildOwnPanel();
            RebuildExternalPanel();
        }

        private void SetPawn(BasePlayablePawnLogic pawn)
        {
            // Returning on the same pawn keeps RebuildExternalPanel from being subscribed twice.
            if (_pawn == pawn)
                return;
            if (_pawn != null)
                _pawn.OnAccessibleInventoriesChanged -= RebuildExternalPanel;
            _pawn = pawn;
            if (_pawn != null)
                _pawn.OnAccessibleInventoriesChanged += RebuildExternalPanel;
        }

        private void RebuildOwnPanel()
        {
            DestroyOwnPanel();
            if (_pawn == null || _ownContainer == null)
                return;
            var own = _pawn.OwnInventory;
            if (own == null)
                return;
            if (!InventoryPresetRegistry.Panels.TryGetValue(own.Preset, out var address))
                return;
            // Captured after DestroyOwnPanel has bumped the counter, e.g. to 3; if Hide or another
            // rebuild bumps it to 4 before the load finishes, the callback sees 3 != 4 and
            // destroys the new object.
            var requested = _ownGeneration;
            // Copied now so the callback binds the pawn that made the request, even if _pawn
            // changes meanwhile.
            var inventoryRef = _pawn.InventoryRef;
            var entityManager = _pawn.EntityManager;
            AddressableCache.InstantiateAsset(address, _ownContainer, go =>
            {
                if (requested != _ownGeneration)
                {
                    Destroy(go);
                    return;
                }
                _ownPanel = go;
                if (go.TryGetComponent(out InventoryPanel panel))
                    panel.Bind(inventoryRef, entityManager);
            });
        }

        private void RebuildExternalPanel()
        {
            var accessible = _pawn?.AccessibleInventories;
            // With two or more accessible inventories, entry 1 is the external side; otherwise the
            // pawn's pending external inventory is used, or an invalid default when there is no
            // pawn.
            var transfer = accessible != null && accessible.Count > 1;
            var externalRef = transfer ? accessible[1].inventory : _pawn?.PendingExternalInventory ?? default;
            // Any failure tears down the current external panel; outside a transfer, the entity
            // must also have SyncGroup1 enabled.
            if (_pawn == null ||
                _externalContainer == null ||
                !externalRef.IsValid ||
                !_pawn.EntityManager.TryGetEntityById(externalRef, out InventoryEntity external) ||
                (!transfer && !external.IsSyncGroupEnabled(SyncGroup.SyncGroup1)) ||
                !InventoryPresetRegistry.Panels.TryGetValue(external.Preset, out var address))
            {
                DestroyExternalPanel();
                return;
            }
            // Keeps an existing panel for the same inventory, so repeated accessibility events do
            // not reload it; a load that is still pending does not count and gets restarted.
            if (_externalPanel != null && _externalRef == externalRef)
                return;
            DestroyExternalPanel();
            _externalRef = externalRef;
            var requested = _externalGeneration;
            var entityManager = _pawn.EntityManager;
            AddressableCache.InstantiateAsset(address, _externalContainer, go =>
            {
                if (requested != _externalGeneration)
                {
                    Destroy(go);
                    return;
                }
                _externalPanel = go;
                if (go.TryGetComponent(out InventoryPanel panel))
                    panel.Bind(externalRef, entityManager, showBody: false);
            });
        }

        private void DestroyOwnPanel()
        {
            _ownGeneration++;
            if (_ownPanel != null)
            {
                Destroy(_ownPanel);
                _ownPanel = null;
            }
        }

        private void DestroyExternalPanel()
        {
            _externalGeneration++;
            _externalRef = default;
            if (_externalPanel != null)
            {
                Destroy(_externalPanel);
                _externalPanel = null;
            }
        }

        private void OnStartDrag(BaseInventorySlotUI slot)
        {
            _dragSourceInventory = slot.InventoryReference;
            _dragSourceIndex = slot.InventoryIndex;
            CreateDragIcon(slot.IconSprite);
        }

        private void OnDrop(BaseInventorySlotUI targetSlot)
        {
            // A drop with no active drag or no pawn only cleans up.
            if (_dragSourceIndex < 0 || _pawn == null)
            {
                CancelDrag();
                return;
            }
            _pawn.RequestTransfer(new TransferRequest
            {
                srcInventory = _dragSourceInventory,
                dstInventory = targetSlot.InventoryReference,
                srcSlot = (byte)_dragSourceIndex,
                dstSlot = (byte)targetSlot.InventoryIndex,
                count = 0
            });
            // Resetting the index here makes a later EndDragSlot for this drag return early, so a
            // drop onto a slot is not also sent as a world drop.
            CancelDrag();
        }

        private void OnEndDrag(PointerEventData eventData)
        {
            if (_dragSourceIndex < 0)
                return;
            // The drag icon neither blocks nor targets raycasts, so this is whatever lies under
            // the pointer beneath the icon.
            var target = eventData.pointerCurrentRaycast.gameObject;
            // Dropped over the panel but off a slot changes nothing; only a drop outside the panel drops the item.
            if (target == null || target.GetComponentInParent<InventoryPanel>() == null)
                _pawn?.RequestDrop(new DropItemRequest
                {
                    srcInventory = _dragSourceInventory,
                    srcSlot = (byte)_dragSourceIndex
                });
            CancelDrag();
        }

        private void CreateDragIcon(Sprite sprite)
        {
            if (_dragCanvas == null)
                return;
            // The icon is built under the drag canvas at 64x64 and 0.8 alpha. Without a drag
            // canvas no icon is shown, but the drag still works.
            _dragIcon = new GameObject("DragIcon", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _dragIcon.transform.SetParent(_dragCanvas.transform, false);
            var image = _dragIcon.GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            image.enabled = sprite != null;
            var group = _dragIcon.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.alpha = 0.8f;
            _dragIcon.GetComponent<RectTransform>().sizeDelta = new Vector2(64, 64);
        }

        /// <summary>
        /// Moves the icon to the mouse each frame by converting the screen point into the drag
        /// canvas's local space; with no mouse device the icon stays put.
        /// </summary>
        private void Update()
        {
            if (_dragIcon == null || _dragCanvas == null)
                return;
            var mouse = Mouse.current;
            if (mouse == null)
                return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _dragCanvas.transform as RectTransform, mouse.position.ReadValue(), _dragCanvas.worldCamera, out var pos);
            _dragIcon.transform.localPosition = pos;
        }

        /// <summary>
        /// Called on every drag exit and from Hide; with no drag active it only resets the fields.
        /// </summary>
        private void CancelDrag()
        {
            if (_dragIcon != null)
            {
                Destroy(_dragIcon);
                _dragIcon = null;
            }
            _dragSourceInventory = default;
            _dragSourceIndex = -1;
        }
    }
}
