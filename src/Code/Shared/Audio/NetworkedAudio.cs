/*
 * Client-side entry points that turn entity sound requests into AudioEventManager one-shots:
 * positions are converted from physics space to world space through the UnityPhysicsManager
 * singleton, and each sound is tagged with the entity's game.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public static class NetworkedAudio
    {
        public struct PlaySoundData
        {
            public byte soundEffect;
            public Vector3 position;
            public float volume;
        }

        public static void OnReceive(EntityLogic entity, PlaySoundData data)
        {
            if (!entity.EntityManager.IsClient) return;
            Vector3 world = entity.EntityManager.GetSingleton<UnityPhysicsManager>().ToWorld(data.position);
            // A volume of zero or less falls back to full, so an unset volume plays at 1.
            Play(entity, (SoundEffect)data.soundEffect, world, data.volume > 0f ? data.volume : 1f, null);
        }

        public static void PlayLocal(EntityLogic entity, SoundEffect sound, Vector3 position)
        {
            if (!entity.EntityManager.IsClient) return;
            Play(entity, sound, entity.EntityManager.GetSingleton<UnityPhysicsManager>().ToWorld(position), 1f, null);
        }

        /// <summary>
        /// The follow target's world position is used directly, with no conversion; Play still
        /// rejects non-clients.
        /// </summary>
        public static void PlayLocal(EntityLogic entity, SoundEffect sound, Transform followTarget) =>
            Play(entity, sound, followTarget.position, 1f, followTarget);

        private static void Play(EntityLogic entity, SoundEffect sound, Vector3 worldPosition, float volume, Transform followTarget)
        {
            EntityManager manager = entity.EntityManager;
            // Nothing plays while rolling back, so resimulated ticks don't repeat their sounds.
            if (!manager.IsClient || manager.InRollBackState || sound == SoundEffect.None) return;
            // The entity must implement IHasGameType, or this cast throws.
            AudioEventManager.PlaySoundEffect(sound, worldPosition, volume, followTarget, ((IHasGameType)entity).Game);
        }
    }
}
