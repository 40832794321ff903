/*
 * Sizes a GridLayoutGroup's cells as squares. The fixed column count and the rows needed for the
 * current children must fit inside the rect after padding and spacing. Sizes are recalculated on
 * enable, on resize and when children change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Code.Shared
{
    [RequireComponent(typeof(GridLayoutGroup))]
    public sealed class FlexibleGridLayout : MonoBehaviour
    {
        [SerializeField] private int _columns = 6;
        
        private GridLayoutGroup _grid;
        private RectTransform   _rect;
        
        void OnEnable() => Resize();
        void OnRectTransformDimensionsChange() => Resize();
        void OnTransformChildrenChanged() => Resize();
        private void Resize()
        {
            if(_grid == null) _grid = GetComponent<GridLayoutGroup>();
            if(_rect == null) _rect = (RectTransform)transform;
            if(_columns < 1) return;

            // For example, 14 children in 6 columns gives ceil(2.33) = 3 rows. The minimum of 1
            // avoids dividing by zero when the grid is empty.
            int rows = Mathf.Max(1, Mathf.CeilToInt(transform.childCount / (float)_columns));
            Vector2 size = _rect.rect.size;
            RectOffset pad = _grid.padding;
            float cellW = (size.x - pad.left - pad.right  - _grid.spacing.x * (_columns - 1)) / _columns;
            float cellH = (size.y - pad.top  - pad.bottom - _grid.spacing.y * (rows     - 1)) / rows;
            // The smaller side makes squares fit both ways. The result is clamped to 0 when
            // padding and spacing exceed the rect.
            float side = Mathf.Max(0f,Mathf.Min(cellW, cellH));
            _grid.cellSize = new Vector2(side, side);
        }
    }
}
