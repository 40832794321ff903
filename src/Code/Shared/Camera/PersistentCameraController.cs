/*
 * Drives a single game camera through a static instance. Awake adds the Camera and AudioListener,
 * and the static members work through that instance and do nothing, or return a default, when
 * there is none. Each LateUpdate copies the target's rotation, and either its position or a
 * collision-shortened shoulder position. SetTarget applies the new view at once instead of waiting
 * for the next LateUpdate.
 */
using UnityEngine;

namespace Code.Shared
{
    // The one game camera: follows the local pawn's view, at the head or over the shoulder.
    public class PersistentCameraController : MonoBehaviour
    {
        private const float MaxAimDistance = 1000f;

        private static PersistentCameraController _instance;

        public static Camera Camera => _instance != null ? _instance._camera : null;

        private Camera _camera;
        private Transform _target;
        private bool _overShoulder;

        private void Awake()
        {
            // A later Awake takes over the instance, and OnDestroy clears it only if this object
            // is still the current one.
            _instance = this;
            _camera = gameObject.AddComponent<Camera>();
            gameObject.AddComponent<AudioListener>();
        }

        public static void SetTarget(Transform target, bool overShoulder)
        {
            if (_instance == null) return;
            _instance._target = target;
            _instance._overShoulder = overShoulder;
            _instance.Follow();
        }

        public static void SetNearClipPlane(float distance)
        {
            if (_instance != null) _instance._camera.nearClipPlane = distance;
        }

        // How far the crosshair ray from the camera runs before it meets fire geometry in the pawn's world.
        public static float GetAimDistance(BasePlayablePawnLogic pawn)
        {
            // Without a camera, the 1000 maximum is returned, so callers still get a finite
            // distance.
            if (_instance == null) return MaxAimDistance;
            Transform view = _instance.transform;
            // The ray is cast in the pawn's own physics scene, so only geometry in that world
            // stops the aim.
            PhysicsScene scene = pawn.EntityManager.GetSingleton<UnityPhysicsManager>().PhysicsScene;
            return scene.Raycast(view.position, view.forward, out RaycastHit hit, MaxAimDistance, CameraUtils.FireGeometryLayers)
                ? hit.distance
                : MaxAimDistance;
        }

        private void LateUpdate() => Follow();

        private void Follow()
        {
            // With no target, the camera stays where it last was.
            if (_target == null) return;
            Quaternion rotation = _target.rotation;
            Vector3 position = _overShoulder
                ? CameraUtils.GetCameraPositionFromHead(_target.position, rotation, CameraUtils.CameraCollisionLayers)
                : _target.position;
            transform.SetPositionAndRotation(position, rotation);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
