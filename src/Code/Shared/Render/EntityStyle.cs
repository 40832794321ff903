using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Code.Shared
{
    // Visual identity of a game/world, applied to replicated entities as they spawn:
    // Koth entities get the retro style, all others only their world's rendering layer.
    public static class EntityStyle
    {
        // Every depth-writing renderer styled by ApplyTo, with its game.
        public static readonly List<(Renderer renderer, byte game)> RegionRenderers = new();

        // Unlit+fog equivalents of transparent-queue materials (particles, weapon
        // effects), keyed by texture + additive mode.
        private static readonly Dictionary<(Texture, bool), Material> _lofiTransparentMaterials = new();
        private static readonly int AdditiveId = Shader.PropertyToID("_Additive");

        public static void ApplyTo(GameObject root, GameType game, byte serverId, bool blobShadow = true)
        {
            if (root == null)
                return;

            // The mask is replaced, not combined, so any layers the prefab's renderers had are
            // dropped.
            var worldLayer = WorldRenderingLayers.WorldBit(serverId);
            // Inactive children are included, so parts enabled later are styled too.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Registration happens before ApplyKoth swaps materials, so classification uses
                // the prefab's original materials.
                if (WritesDepth(renderer))
                    RegionRenderers.Add((renderer, (byte)game));
                renderer.renderingLayerMask = worldLayer;
            }

            if (game != GameType.Koth)
                return; // layering-only fallback

            ApplyKoth(root, blobShadow);
        }

        // Strips shadow casting, replaces transparent-queue materials with Lofi/UnlitFog
        // equivalents, optionally attaches a blob shadow and samples the pawn animation
        // at 30 Hz.
        private static void ApplyKoth(GameObject root, bool blobShadow)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                if (!WritesDepth(renderer))
                    renderer.sharedMaterial = LofiTransparentMaterialFor(renderer);
            }

            if (blobShadow)
                LofiBlobShadow.AttachTo(root, 0.75f);

            var animator = root.GetComponentInChildren<PawnAnimator>();
            // 1/30 s is about 0.033 s between animation samples.
            if (animator != null)
                animator.SampleInterval = 1f / 30f;
        }

        // Particles, trails, lines and transparent-queue materials do not write depth.
        private static bool WritesDepth(Renderer renderer)
        {
            return renderer is not (ParticleSystemRenderer or TrailRenderer or LineRenderer)
                   && (renderer.sharedMaterial == null || renderer.sharedMaterial.renderQueue < (int)RenderQueue.Transparent);
        }

        // Lofi/UnlitFog equivalent of a transparent-queue material, keeping its texture;
        // particles blend additively. Once per (texture, blend mode); shared.
        private static Material LofiTransparentMaterialFor(Renderer renderer)
        {
            var source = renderer.sharedMaterial;
            var texture = source != null ? source.mainTexture : null;
            var additive = renderer is ParticleSystemRenderer;
            // A null texture is a valid key, so all untextured sources with the same blend mode
            // share one material.
            var key = (texture, additive);
            // A destroyed cached material reads as null and is rebuilt.
            if (!_lofiTransparentMaterials.TryGetValue(key, out var material) || material == null)
            {
                material = new Material(Shader.Find("Lofi/UnlitFog")) { mainTexture = texture };
                material.SetFloat(AdditiveId, additive ? 1 : 0);
                // A cached material is shared by every renderer with the same key, so changing it
                // changes all of them.
                _lofiTransparentMaterials[key] = material;
            }

            return material;
        }
    }
}
