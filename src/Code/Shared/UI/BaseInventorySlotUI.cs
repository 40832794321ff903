/*
 * Displays one inventory slot's item stack as an icon, a count and an optional durability bar, and
 * turns Unity drag events into static callbacks that other code subscribes to. Init binds the slot
 * to an inventory reference and index. UpdateDisplay then redraws the slot from whatever stack it
 * is given. Icon sprites load asynchronously through Addressables into a cache shared by every
 * slot, so each sprite name is fetched at most once after its first load completes.
 */
using System;
using System.Collections.Generic;
using LiteEntitySystem;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace Code.Shared
{
    public abstract class BaseInventorySlotUI : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IPointerDownHandler
    {
        /// <summary>
        /// Static, so one loaded sprite serves every slot showing the same item type.
        /// </summary>
        private static readonly Dictionary<AddressableName, Sprite> _spriteCache = new();
        
        public EntitySharedReference InventoryReference { get; private set; }
        public int InventoryIndex { get; private set; }

        [SerializeField] protected Image       _iconImage;
        [SerializeField] protected TMP_Text    _countText;
        [SerializeField] protected Graphic     _heldHighlight;
        [SerializeField] protected Color       _heldColor = new Color(1f, 1f, 1f, 0.85f);
        [SerializeField] protected GameObject  _durabilityBar;
        [SerializeField] protected Image       _durabilityFill;
        /// <summary>
        /// Captured in Awake from the highlight's authored colour, so SetHeld(false) can restore
        /// it.
        /// </summary>
        private Color _restColor;
        private bool  _held;
        /// <summary>
        /// Latest sprite requested by this slot. A load that finishes late checks it so it cannot
        /// replace a newer icon.
        /// </summary>
        private AddressableName _requestedSprite;

        public static Action<BaseInventorySlotUI> StartDragSlot;
        public static Action<BaseInventorySlotUI> DropDragSlot;
        public static Action<PointerEventData>      EndDragSlot;
        
        public Sprite IconSprite => _iconImage != null ? _iconImage.sprite : null;

        public void Init(EntitySharedReference inventoryReference, int inventoryIndex)
        {
            InventoryReference = inventoryReference;
            InventoryIndex = inventoryIndex;
        }

        protected virtual void Awake()
        {
            if (_heldHighlight != null) _restColor = _heldHighlight.color;
        }

        public void SetHeld(bool held)
        {
            // Skips the colour write when the held state has not changed.
            if (_held == held) return;
            _held = held;
            if (_heldHighlight != null) _heldHighlight.color = held ? _heldColor : _restColor;
        }

        public virtual void UpdateDisplay(ItemStack stack)
        {
            if (stack.IsEmpty)
            {
                if (_iconImage != null) _iconImage.enabled = false;
                if (_countText != null) _countText.text = "";
                if(_durabilityBar != null) _durabilityBar.SetActive(false);
                return;
            }

            if (_iconImage != null)
            {
                _iconImage.enabled = true;
                // The definition is looked up here and again for the count, because either widget
                // may be missing.
                ItemDefinition def = ItemRegistry.Items.TryGetValue(stack.itemType, out ItemDefinition foundDef)
                    ? foundDef : default;
                if (def.ItemStackImage.HasValue) LoadSprite(def.ItemStackImage.Value);
                else _iconImage.sprite = null;
            }

            if (_countText != null)
            {
                ItemDefinition def = ItemRegistry.Items.TryGetValue(stack.itemType, out ItemDefinition foundDef)
                    ? foundDef : default;
                // Hides the count only for a single item that cannot stack. A lone item whose type
                // stacks to 64 shows "1", while a stack of 3 always shows "3".
                _countText.text  = stack.stackSize > 1 || def.MaxStackSize > 1 ? stack.stackSize.ToString() : "";
            }
            
            if(_durabilityBar != null)
            {
                bool hasDurability = ItemDurability.Max(in stack) > 0;
                _durabilityBar.SetActive(hasDurability);
                if(hasDurability && _durabilityFill != null)
                {
                    float fraction = ItemDurability.Fraction(in stack);
                    // Moves the fill's top anchor to the durability fraction and keeps its width
                    // full. For example, 0.25 puts the top edge a quarter of the way up the
                    // parent.
                    _durabilityFill.rectTransform.anchorMax = new Vector2(1f, fraction);
                    _durabilityFill.color = ItemDurability.Color(fraction);
                }
            }
        }
        
        /// <summary>
        /// async void, so the caller does not wait. A cached sprite is applied at once; otherwise
        /// it is applied after the load if this name is still the one requested.
        /// </summary>
        private async void LoadSprite(AddressableName name)
        {
            _requestedSprite = name;
            if (_spriteCache.TryGetValue(name, out Sprite cached))
            {
                if (_iconImage != null) _iconImage.sprite = cached;
                return;
            }
            
            AsyncOperationHandle<Sprite> op = Addressables.LoadAssetAsync<Sprite>(AddressableNames.ToPath(name));
            Sprite sprite = await op.Task;
            _spriteCache[name] = sprite;
            if (_iconImage != null && sprite != null && _requestedSprite == name) _iconImage.sprite = sprite;
        }

        /// <summary>
        /// Unity sends begin and end drag events only to objects that also implement IDragHandler,
        /// which is why the empty OnDrag is needed.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { }
        public void OnBeginDrag(PointerEventData eventData) => StartDragSlot?.Invoke(this);
        public void OnDrag(PointerEventData eventData) { }
        public void OnEndDrag(PointerEventData eventData) => EndDragSlot?.Invoke(eventData);
        public void OnDrop(PointerEventData eventData) => DropDragSlot?.Invoke(this);
    }
}
