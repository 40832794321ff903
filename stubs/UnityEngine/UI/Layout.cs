// Stand-in for Unity's RectOffset, LayoutGroup and GridLayoutGroup (UnityEngine.UI): layout settings held, no layout pass.
namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;
    }
}

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : MonoBehaviour
    {
        [field: SerializeField] public RectOffset padding { get; set; } = new();
    }

    public class GridLayoutGroup : LayoutGroup
    {
        [field: SerializeField] public Vector2 cellSize { get; set; } = new(100f, 100f);
        [field: SerializeField] public Vector2 spacing { get; set; }
    }
}
