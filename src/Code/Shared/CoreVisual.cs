/*
 * Loads an entity's core asset synchronously under a parent, and on clients also loads its visual
 * asset beneath the core. When the visual finishes loading, its skinned meshes are rebound to the
 * core's skeleton and the entity style is applied. Without a visual asset, the style is applied to
 * the core straight away. Destroy releases both.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public sealed class CoreVisual
    {
        private readonly AddressableGameObject _core = new AddressableGameObject();
        private readonly AddressableGameObject _visual = new AddressableGameObject();

        public GameObject CoreObject => _core.GameObject;
        public bool IsLoaded => _core.IsLoaded;

        public void Load(EntityManager em, AddressableName core, AddressableName visual, Transform parent, GameType gameType)
        {
            _core.LoadSync(core, parent);
            if (em.IsClient)
            {
                byte serverId = em.GetSingleton<UnityPhysicsManager>().ServerId;
                if (visual != default)
                {
                    _visual.Load(visual, _core.GameObject.transform);
                    _visual.OnLoaded(v => SkinnedMeshRebinder.RebindToSkeleton(v, _core.GameObject.transform));
                    _visual.OnLoaded(_ => EntityStyle.ApplyTo(_core.GameObject, gameType, serverId, true));
                }
                else
                {
                    EntityStyle.ApplyTo(_core.GameObject, gameType, serverId, true);
                }
            }
        }

        public void Destroy()
        {
            _core.Destroy();
            _visual.Destroy();
        }
    }
}
