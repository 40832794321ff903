/*
 * Shows the local pawn in a UI RawImage. It builds a copy of the pawn's model far below the world,
 * renders it with a dedicated camera into a RenderTexture, and animates it in an idle pose every
 * frame. OnEnable runs the whole setup in order: it requires the PlayerPortrait layer and a
 * current pawn, then creates and strips the rig, moves it to that layer, copies the pose, adds the
 * camera with three attached lights, sizes the texture and crops the UVs. Resizing reruns sizing
 * and cropping, and OnDisable destroys everything OnEnable created.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Code.Shared
{
    [RequireComponent(typeof(RawImage))]
    public sealed class PortraitView : MonoBehaviour
    {
        private const int ResolutionStep = 256;
        private const int MaxResolution = 2048;
        private static readonly Vector3 RigPosition = new Vector3(0f, -2500f, 0f);

        private RawImage _image;
        private Camera _camera;
        private RenderTexture _renderTexture;
        private GameObject _rig;
        private PawnAnimator _rigAnimator;
        private bool _rigHoldsItem;

        private void OnEnable()
        {
            int layer = LayerMask.NameToLayer("PlayerPortrait");
            // An early return leaves every field null, and the null checks in DrivePose,
            // UpdateRenderTexture, UpdateUvCrop and OnDisable then make each of them a no-op.
            if (layer < 0)
            {
                return;
            }
            BasePlayablePawnLogic pawn = LocalPawnEventDispatcher.CurrentPawn;
            GameObject source = pawn != null ? pawn.CoreAddressable.GameObject : null;
            if (source == null)
            {
                return;
            }
            _rig = pawn.CreatePortraitRig(RigPosition);
            StripForPortrait(_rig);
            GameObjectLayers.SetRecursive(_rig, layer);
            WorldRenderingLayers.Tag(_rig, WorldRenderingLayers.Portrait);
            SetupPose(source);
            _image = GetComponent<RawImage>();
            GameObject camObj = new GameObject("PortraitCamera");
            _camera = camObj.AddComponent<Camera>();
            // The camera sees only the portrait layer, and the transparent clear colour lets the
            // UI behind show through.
            _camera.cullingMask = 1 << layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            PortraitCameraController controller = camObj.AddComponent<PortraitCameraController>();
            controller.Target = _rig.transform;
            BuildStudioLighting();
            UpdateRenderTexture();
            _image.color = Color.white;
            UpdateUvCrop();
        }

        private void UpdateRenderTexture()
        {
            if (_camera == null)
            {
                return;
            }
            Canvas canvas = GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            Rect rect = ((RectTransform)transform).rect;
            // Rounds the larger side in pixels up to a multiple of 256, clamped to 256..2048. For
            // example, a 300×200 rect at scale 1.5 gives 450, which rounds up to 512.
            int target = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(rect.width, rect.height) * scale / ResolutionStep) * ResolutionStep, ResolutionStep, MaxResolution);
            if (_renderTexture != null)
            {
                // The texture is square, so comparing width alone is enough to keep it when the
                // size is unchanged.
                if (_renderTexture.width == target)
                {
                    return;
                }
                // The camera is detached before the old texture is released and destroyed.
                _camera.targetTexture = null;
                _renderTexture.Release();
                Destroy(_renderTexture);
            }
            _renderTexture = new RenderTexture(target, target, 16, RenderTextureFormat.ARGB32);
            _camera.targetTexture = _renderTexture;
            _image.texture = _renderTexture;
        }

        private void Update()
        {
            DrivePose();
        }

        private void DrivePose()
        {
            if (_rigAnimator == null)
            {
                return;
            }
            // Fixed input rather than networked state, with the tick advancing with real time so
            // the idle animation plays.
            PawnAnimationInput input = new PawnAnimationInput
            {
                isGrounded = true,
                isHoldingItem = _rigHoldsItem,
                currentTick = Time.time / NetworkGeneral.SecondsPerTick,
                maxHorizontalSpeedSquared = 1f,
                itemFireElapsed = 1000000f,
                dashDirection = Vector3.forward
            };
            _rigAnimator.ApplyAnimation(_rigAnimator.CalculateAnimation(input));
        }

        private static void StripForPortrait(GameObject rig)
        {
            // The true argument includes inactive children; joints, colliders, rigidbodies,
            // hurtboxes and blob shadows are all removed.
            foreach (CharacterJoint joint in rig.GetComponentsInChildren<CharacterJoint>(true))
            {
                Destroy(joint);
            }
            foreach (Collider col in rig.GetComponentsInChildren<Collider>(true))
            {
                Destroy(col);
            }
            foreach (Rigidbody rb in rig.GetComponentsInChildren<Rigidbody>(true))
            {
                Destroy(rb);
            }
            foreach (HurtboxLink hurtbox in rig.GetComponentsInChildren<HurtboxLink>(true))
            {
                Destroy(hurtbox);
            }
            foreach (LofiBlobShadow shadow in rig.GetComponentsInChildren<LofiBlobShadow>(true))
            {
                Destroy(shadow);
            }
        }

        private void SetupPose(GameObject source)
        {
            _rigAnimator = _rig.GetComponentInChildren<PawnAnimator>();
            if (_rigAnimator == null)
            {
                return;
            }
            PawnAnimator sourceAnimator = source.GetComponentInChildren<PawnAnimator>();
            if (sourceAnimator != null)
            {
                // Copies the bind pose from the live pawn's animator when it has one.
                _rigAnimator.CopyBindPose(sourceAnimator);
            }
            _rigAnimator.PinGazeToBind = true;
            ItemAnimationSet itemSet = _rig.GetComponentInChildren<ItemAnimationSet>();
            if (itemSet != null)
            {
                _rigAnimator.SetItemClips(itemSet.playerIdleClip, itemSet.playerFireClips, itemSet.playerReloadClip, itemSet.playerStanceYawDegrees);
            }
            SecondaryGripPoint grip = _rig.GetComponentInChildren<SecondaryGripPoint>();
            if (grip != null)
            {
                _rigAnimator.SetSecondaryGripTarget(grip.transform);
            }
            // The rig counts as holding an item only if it has an ItemAnimationSet.
            _rigHoldsItem = itemSet != null;
            // Poses the rig once now, so it is posed before the first Update.
            DrivePose();
        }

        private void BuildStudioLighting()
        {
            // The lights are children of the camera, so these offsets are in camera space and
            // follow it.
            AddStudioLight("KeyLight", new Vector3(-1.6f, 1.2f, 0.3f), 2.2f, new Color(1f, 0.96f, 0.9f));
            AddStudioLight("FillLight", new Vector3(1.8f, -0.3f, 0.5f), 0.9f, new Color(0.85f, 0.9f, 1f));
            AddStudioLight("RimLight", new Vector3(0.4f, 1.6f, 4.5f), 1.6f, Color.white);
        }

        private void AddStudioLight(string name, Vector3 localOffset, float intensity, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_camera.transform, false);
            go.transform.localPosition = localOffset;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 8f;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            // Restricts the light to the same portrait rendering layer the rig was tagged with.
            WorldRenderingLayers.MaskLight(light, WorldRenderingLayers.Portrait);
        }

        private void OnRectTransformDimensionsChange()
        {
            UpdateRenderTexture();
            UpdateUvCrop();
        }

        private void UpdateUvCrop()
        {
            if (_image == null)
            {
                return;
            }
            Rect rect = ((RectTransform)transform).rect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            // Crops the square texture to the rect's aspect. A 400×200 rect gives uvRect (0, 0.25,
            // 1, 0.5), and a 200×400 rect gives (0.25, 0, 0.5, 1).
            float square = rect.width > rect.height ? 1f : rect.width / rect.height;
            float squareV = rect.width > rect.height ? rect.height / rect.width : 1f;
            _image.uvRect = new Rect((1f - square) / 2f, (1f - squareV) / 2f, square, squareV);
        }

        private void OnDisable()
        {
            // Cleared first, so DrivePose does nothing once the rig is destroyed.
            _rigAnimator = null;
            if (_rig != null)
            {
                Destroy(_rig);
            }
            if (_camera != null)
            {
                Destroy(_camera.gameObject);
            }
            if (_image != null)
            {
                // The image lets go of the texture before it is released and destroyed.
                _image.texture = null;
            }
            if (_renderTexture != null)
            {
                _renderTexture.Release();
                Destroy(_renderTexture);
            }
        }
    }
}
