// Stand-in for Unity's Graphic, Image and RawImage (UnityEngine.UI): they hold what is set on them; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        [field: SerializeField] public Texture texture { get; set; }
        [field: SerializeField] public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
