using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Code.Shared
{
    /// <summary>One per World root - the skybox of that world.</summary>
    public sealed class WorldAtmosphere : MonoBehaviour
    {
        public Material Skybox;
    }

    /// <summary>
    /// Pulls skybox and sun out of the world the player is viewing.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class WorldAtmosphereApplier : MonoBehaviour
    {
        Skybox _mainSkybox;

        void LateUpdate()
        {
            var camera = PersistentCameraController.Camera;
            if (camera == null)
                return;
            // A view override takes precedence over the world the player stands in.
            var world = ClientLogic.GetWorld(LocalWorld.ViewServerIdOverride ?? LocalWorld.StandingServerId);
            if (world == null)
                return;

            RenderSettings.sun = world.Sun;
            if (_mainSkybox == null)
                _mainSkybox = camera.gameObject.AddComponent<Skybox>();
            _mainSkybox.material = world.SkyboxMaterial;
        }
    }

    /// <summary>
    /// Which rendering layers an object belongs to, and which it samples lights from. Each world gets its
    /// own bit, so one world's lights don't reach another.
    /// </summary>
    public static class WorldRenderingLayers
    {
        public const uint Default = 1u;
        public const uint Portrait = 128u;

        /// <summary>
        /// Bit 0 is Default, so server 0 maps to 2 and server 1 to 4. Server ids 0 to 5 stay clear
        /// of Portrait's bit 7.
        /// </summary>
        public static uint WorldBit(byte serverId) => 1u << (1 + serverId);

        /// <summary>
        /// A sun lights objects in both Default and its own world.
        /// </summary>
        public static uint SunMask(byte serverId) => Default | WorldBit(serverId);

        public static void Tag(GameObject root, uint mask)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                renderer.renderingLayerMask = mask;
            foreach (var terrain in root.GetComponentsInChildren<Terrain>(true))
                terrain.renderingLayerMask = mask;
        }

        public static void MaskLight(Light light, uint mask)
        {
            light.GetUniversalAdditionalLightData().renderingLayers = (RenderingLayerMask)mask;
        }
    }

    /// <summary>
    /// Shadow policy for one world's geometry: a Climber world casts no shadows at all; every other
    /// world keeps its own settings.
    /// </summary>
    public static class WorldStyle
    {
        public static void ApplyTo(GameObject worldRoot, GameType game)
        {
            if (worldRoot == null)
                return;

            // Only Climber is changed; shadows already turned off on another world's renderers are
            // not restored.
            if (game != GameType.Climber)
                return;

            foreach (var renderer in worldRoot.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (var terrain in worldRoot.GetComponentsInChildren<Terrain>(true))
                terrain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}
