/*
 * Draws a cross-shaped crosshair from a center dot and four bars placed symmetrically around the
 * center, and shows a mask object while the local pawn's target is unreachable. Init applies the
 * serialized defaults, and each setter moves or resizes the child rects and then resizes the mask
 * to span the whole cross. Start subscribes to the dispatcher's reachability event and OnDestroy
 * unsubscribes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Code.Shared
{
    /// <summary>
    /// Cross-shaped UI crosshair visualization
    /// </summary>
    public class CrosshairUI : MonoBehaviour
    {
        [SerializeField] private RectTransform _dot = null;
        [SerializeField] private RectTransform _upBar = null;
        [SerializeField] private RectTransform _rightBar = null;
        [SerializeField] private RectTransform _downBar = null;
        [SerializeField] private RectTransform _leftBar = null;
        [SerializeField] private RectTransform _xMask = null;

        [SerializeField] private float _defaultGap = 2f;
        [SerializeField] private float _defaultBarLength = 4f;
        [SerializeField] private float _defaultBarThickness = 1f;

        private const float DEFAULT_BAR_LENGTH = 4f;
        private const float DEFAULT_BAR_THICKNESS = 1f;
        private const float MIN_GAP = 1f;
        public const float MAX_GAP = 20f;

        private float _gap;
        private float _barLength;
        private float _barThickness;

        /// <summary>
        /// The stored gap stays raw and only the layout uses the clamped value, so a gap of 30 lays
        /// out as 20.
        /// </summary>
        private float ClampedGap => Mathf.Clamp(_gap, MIN_GAP, MAX_GAP);
        private float BarDistanceFromCenter => ClampedGap + _barThickness;
        /// <summary>
        /// Full cross width, for example gap 2, thickness 1 and length 4 give a distance of 3 and a
        /// total of (3 + 4) * 2 = 14.
        /// </summary>
        private float TotalSize => (BarDistanceFromCenter + _barLength) * 2f;
        
        private void Init()
        {
            // Bar dimensions must be set before the gap, because SetGap reads _barThickness
            // through BarDistanceFromCenter.
            SetBarDimensions(_defaultBarThickness, _defaultBarLength);
            SetGap(_defaultGap);
        }

        /// <summary>
        /// Unity calls this when inspector values change, so edits to the defaults show without
        /// entering play mode.
        /// </summary>
        private void OnValidate()
        {
            Init();
        }

        private void Start()
        {
            Init();
            // Starts with the mask hidden until the first reachability event arrives.
            OnTargetReachableChanged(isReachable:true);
            LocalPawnEventDispatcher.OnTargetReachableChanged += OnTargetReachableChanged;
        }

        private void OnDestroy()
        {
            LocalPawnEventDispatcher.OnTargetReachableChanged -= OnTargetReachableChanged;
        }

        private void SetGap(float gap)
        {
            _gap = gap;
            float barDistanceFromCenter = BarDistanceFromCenter;
            _upBar.anchoredPosition = new Vector2(0, barDistanceFromCenter);
            _downBar.anchoredPosition = new Vector2(0, -barDistanceFromCenter);
            _rightBar.anchoredPosition = new Vector2(barDistanceFromCenter, 0);
            _leftBar.anchoredPosition = new Vector2(-barDistanceFromCenter, 0);
            
            UpdateXMaskSize();
        }

        private void SetBarDimensions(float thickness, float length)
        {
            _barThickness = thickness;
            _barLength = length;
            _dot.sizeDelta = new Vector2(thickness, thickness);

            Vector2 verticalDimensions = new Vector2(thickness, length);
            Vector2 horizontalDimensions = new Vector2(length, thickness);
            
            _upBar.sizeDelta = verticalDimensions;
            _downBar.sizeDelta = verticalDimensions;
            _rightBar.sizeDelta = horizontalDimensions;
            _leftBar.sizeDelta = horizontalDimensions;
            
            UpdateXMaskSize();
        }

        private void UpdateXMaskSize()
        {
            _xMask.sizeDelta = new Vector2(TotalSize, TotalSize);
        }

        private void OnTargetReachableChanged(bool isReachable)
        {
            // The mask is visible only while the target is not reachable.
            _xMask.gameObject.SetActive(!isReachable);
        }
    }
}
