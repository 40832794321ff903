using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    // Blinks an entity during the last seconds before it despawns. The visible gaps
    // between blinks shrink quadratically towards the end of the window; each blink
    // fades out, stays hidden briefly and fades back in. Materials with the URP Lit
    // surface properties get a transparent clone whose _BaseColor alpha is scaled;
    // all others use the shared Hidden/DespawnFlash material driven through _Alpha.
    public class DespawnFlash : MonoBehaviour
    {
        public const float WindowSeconds = 15f;
        public const float FadeSeconds = 0.1f;
        public const float HoldSeconds = 0.15f;
        public const float MaxGapSeconds = 2.2f;
        private const float RescanSeconds = 0.5f;

        /// <summary>
        /// Starts above WindowSeconds, so a freshly added component stays idle until Track sets a
        /// real value.
        /// </summary>
        public float Remaining = float.MaxValue;

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int SrcBlendAlphaId = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int DstBlendAlphaId = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");

        private static readonly Dictionary<Material, Material> _fadeClones = new();
        private static Material _material;
        private readonly List<Renderer> _renderers = new();
        private readonly List<Material[]> _originals = new();
        private readonly List<Material[]> _swapped = new();
        private MaterialPropertyBlock _block;
        private float _sinceScan;
        private bool _active;

        public static void Track(GameObject root, float remaining)
        {
            if (root == null)
                return;
            // An existing component is reused, so repeated calls only overwrite Remaining.
            if (!root.TryGetComponent<DespawnFlash>(out var flash))
                flash = root.AddComponent<DespawnFlash>();
            flash.Remaining = remaining;
        }

        // Visible interval before the next blink, shrinking quadratically with the time
        // left until the end of the window.
        public static float Gap(float toEnd)
        {
            // Worked: toEnd of 15 or more gives 2.2 s, 7.5 gives 0.55 s, 0.25 gives about 0.0006
            // s.
            var t = Mathf.Clamp01(toEnd / WindowSeconds);
            return MaxGapSeconds * t * t;
        }

        // Overall alpha at a given remaining time, walking the gap/fade schedule from
        // the end of the window.
        public static float Alpha(float remaining)
        {
            // e grows with remaining, so the schedule is walked backwards from despawn. The final
            // 0.2 s are hidden, and a branch whose alpha rises with e is one where alpha falls as
            // play time passes.
            var e = remaining - 0.05f;
            if (e <= HoldSeconds) return 0f;
            e -= HoldSeconds;
            if (e <= FadeSeconds) return e / FadeSeconds;
            e -= FadeSeconds;

            // intervals measured from the end of the window during the blink section
            var toEnd = 0.25f;
            // Each pass consumes at least 0.35 s (two fades plus a hold), so 1000 passes cover 350
            // s. That is far past the 15 s window LateUpdate asks about, so the cap only bounds
            // the loop.
            for (var i = 0; i < 1000; i++)
            {
                var gap = Gap(toEnd);
                if (e <= gap) return 1f; // inside a visible gap
                e -= gap;
                toEnd += gap;

                if (e <= FadeSeconds) return 1f - e / FadeSeconds; // fading out
                e -= FadeSeconds;
                toEnd += FadeSeconds;

                if (e <= HoldSeconds) return 0f; // hidden

                e -= HoldSeconds;
                toEnd += HoldSeconds;

                if (e <= FadeSeconds) return e / FadeSeconds; // fading in
                e -= FadeSeconds;
                toEnd += FadeSeconds;
            }

            return 1f;
        }

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            // Leaving the window puts the originals back. Re-entering it starts a fresh Swap,
            // since _active is then false.
            if (Remaining > WindowSeconds)
            {
                if (_active)
                    Restore();
                return;
            }

            _sinceScan += Time.deltaTime;
            // Periodic rescans pick up renderers added under the entity after the window began.
            if (!_active || _sinceScan >= RescanSeconds)
                Swap();

            var alpha = Alpha(Remaining);
            for (var r = 0; r < _renderers.Count; r++)
            {
                var renderer = _renderers[r];
                if (renderer == null)
                    continue;
                var swapped = _swapped[r];
                for (var m = 0; m < swapped.Length; m++)
                {
                    // Null slots and slots left on their original material get no block, so
                    // unfaded materials keep their own properties.
                    if (swapped[m] == null || swapped[m] == _originals[r][m])
                        continue; // no fade material for this slot
                    // The existing block is read first so the texture and color that Swap stored
                    // for the shared material survive.
                    renderer.GetPropertyBlock(_block, m);
                    if (swapped[m] == _material)
                    {
                        _block.SetFloat(AlphaId, alpha);
                    }
                    else
                    {
                        // fade clone's alpha component (see FadeMaterialFor)
                        var color = swapped[m].GetColor(BaseColorId);
                        // The color comes from the clone, not the block, so scaling restarts from
                        // the clone's alpha each frame instead of compounding.
                        color.a *= alpha;
                        _block.SetColor(BaseColorId, color);
                    }
                    renderer.SetPropertyBlock(_block, m);
                }
            }
        }

        private void Swap()
        {
            _sinceScan = 0f;
            _active = true;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is not (MeshRenderer or SkinnedMeshRenderer))
                    continue; // particles and trails are their own concern
                // Without this check a rescan would capture a renderer twice and record its
                // swapped materials as originals.
                if (_renderers.Contains(renderer))
                    continue;
                var materials = renderer.sharedMaterials;
                // A renderer whose first slot is empty or already uses a Hidden/ shader, such as
                // the shared fade material, is left alone entirely.
                if (materials.Length == 0 || materials[0] == null || materials[0].shader.name.StartsWith("Hidden/"))
                    continue;
                _renderers.Add(renderer);
                _originals.Add(materials);

                // Null slots stay null in clones, matching the original array.
                var clones = new Material[materials.Length];
                for (var m = 0; m < materials.Length; m++)
                {
                    var original = materials[m];
                    if (original == null)
                        continue;
                    // A transparent clone of the original is preferred over the shared
                    // fade material; without either the original stays.
                    clones[m] = FadeMaterialFor(original) ?? original;
                    // The shared material knows nothing of the original, so its texture and tint
                    // go through this slot's block. _Color is written as _BaseColor when the
                    // original lacks _BaseColor.
                    if (clones[m] == _material)
                    {
                        renderer.GetPropertyBlock(_block, m);
                        var texture = original.HasProperty(BaseMapId) ? original.GetTexture(BaseMapId) : original.mainTexture;
                        if (texture != null)
                            _block.SetTexture(BaseMapId, texture);
                        if (original.HasProperty(BaseColorId))
                            _block.SetColor(BaseColorId, original.GetColor(BaseColorId));
                        else if (original.HasProperty(ColorId))
                            _block.SetColor(BaseColorId, original.GetColor(ColorId));
                        renderer.SetPropertyBlock(_block, m);
                    }
                }

                _swapped.Add(clones);
                renderer.sharedMaterials = clones;
            }
        }

        private void Restore()
        {
            for (var r = 0; r < _renderers.Count; r++)
            {
                var renderer = _renderers[r];
                // Destroyed renderers are skipped, but the lists are still cleared below so the
                // next window rescans from scratch.
                if (renderer == null)
                    continue;
                renderer.sharedMaterials = _originals[r];
                // every material slot's block is cleared rather than just the ones we wrote
                for (var m = 0; m < _originals[r].Length; m++)
                    renderer.SetPropertyBlock(null, m);
            }

            // Clones and the shared material stay cached in static fields after restoring.
            _renderers.Clear();
            _originals.Clear();
            _swapped.Clear();
            _active = false;
        }

        // Transparent clone of a material that has the URP Lit surface properties,
        // cached per original; other materials fall back to the shared fade material.
        private static Material FadeMaterialFor(Material original)
        {
            // A cached clone that has been destroyed compares equal to null and is rebuilt.
            if (_fadeClones.TryGetValue(original, out var clone) && clone != null)
                return clone;
            // Materials lacking any of these properties are not cached, so this check repeats on
            // every Swap.
            if (!(original.HasProperty(SurfaceId) && original.HasProperty(SrcBlendId)
                  && original.HasProperty(DstBlendId) && original.HasProperty(ZWriteId)
                  && original.HasProperty(BaseColorId)))
                return SharedMaterial();
            // HideAndDontSave keeps the clone out of the hierarchy and scene saving, and Unity
            // does not unload such objects on its own.
            clone = new Material(original)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Outside the editor, changing _Surface alone does not reconfigure URP Lit. The blend
            // factors, render-type tag, keyword and queue are therefore set by hand.
            clone.SetFloat(SurfaceId, 1f);
            clone.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            clone.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (clone.HasProperty(SrcBlendAlphaId))
                clone.SetFloat(SrcBlendAlphaId, (float)UnityEngine.Rendering.BlendMode.One);
            if (clone.HasProperty(DstBlendAlphaId))
                clone.SetFloat(DstBlendAlphaId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            clone.SetFloat(ZWriteId, 1f);
            clone.SetOverrideTag("RenderType", "Transparent");
            clone.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            clone.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            _fadeClones[original] = clone;
            return clone;
        }

        // Shared fade material for arbitrary materials, driven through _Alpha.
        private static Material SharedMaterial()
        {
            if (_material == null)
            {
                // Shader.Find fails for shaders not included in the build. Then FadeMaterialFor
                // returns null, the original material stays, and the lookup is retried on the next
                // call.
                var shader = Shader.Find("Hidden/DespawnFlash");
                if (shader != null)
                    _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }

            return _material;
        }
    }
}
