// Stand-in for Unity's Canvas, CanvasGroup and RectTransformUtility (UnityEngine): a screen-space canvas whose local space is screen pixels.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        [field: SerializeField] public float scaleFactor { get; set; } = 1f;
        [field: SerializeField] public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
