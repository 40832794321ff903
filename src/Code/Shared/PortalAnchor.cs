using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Committed portal-surface placeholder: a blocker plane of <see cref="Size"/> and a
    /// frame around that rectangle.
    /// </summary>
    public class PortalAnchor : MonoBehaviour
    {
        // Mirrors the portal's Id.
        public byte Id;

        /// <summary>
        /// Read only in Awake. Changing Size later resizes neither the blocker nor the frame.
        /// </summary>
        public Vector2 Size = new Vector2(2.5f, 3f);

        public const float FrameWidth = 0.15f;
        public const float FrameDepth = 0.3f;

        public BoxCollider Blocker { get; private set; }
        public GameObject Frame { get; private set; }

        private void Awake()
        {
            // The reach-ability plane. Built in Awake so it exists before any Start();
            // starts disabled.
            Blocker = gameObject.AddComponent<BoxCollider>();
            // Centred on the anchor and 0.1 thick along local Z.
            Blocker.size = new Vector3(Size.x, Size.y, 0.1f);
            // Starts disabled and is never enabled here.
            Blocker.enabled = false;

            // Rectangle frame around the trigger bounds: left, right and top beams.
            Frame = new GameObject("Frame");
            // worldPositionStays false puts the frame exactly at the anchor's origin.
            Frame.transform.SetParent(transform, false);

            float innerW = Size.x;
            float innerH = Size.y;
            // With defaults, outerH = 3 + 0.15 = 3.15. Side beams then span y ±1.575.
            float outerH = innerH + FrameWidth;

            // With defaults, side beam centres sit at ±(2.5 + 0.15) / 2 = ±1.325. Their inner
            // faces are at ±1.25, flush with the blocker's edges.
            AddBeam(new Vector3(-(innerW + FrameWidth) / 2, 0, 0), new Vector3(FrameWidth, outerH, FrameDepth));
            AddBeam(new Vector3((innerW + FrameWidth) / 2, 0, 0), new Vector3(FrameWidth, outerH, FrameDepth));
            // With defaults, the top beam's centre is at y 1.575. Its lower face sits at 1.5, on
            // the blocker's top edge.
            AddBeam(new Vector3(0, (innerH + FrameWidth) / 2, 0), new Vector3(innerW + FrameDepth, FrameWidth, FrameDepth));
        }

        private void AddBeam(Vector3 localPosition, Vector3 scale)
        {
            GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
            beam.name = "FrameBeam";
            // Parented with false so that localPosition and localScale below are relative to
            // Frame.
            beam.transform.SetParent(Frame.transform, false);
            beam.transform.localPosition = localPosition;
            beam.transform.localScale = scale;
            // Keep the collider but hide the mesh entirely.
            beam.GetComponent<Renderer>().enabled = false;
        }
    }
}
