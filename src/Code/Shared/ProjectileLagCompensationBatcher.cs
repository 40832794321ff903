/*
 * Runs projectile flight on the server in groups by owner, so that each player's shots are tested
 * against lag-compensated state. Projectiles register on construction and queue their removal on
 * destruction. Each Update first applies the queued removals. On the server it then regroups the
 * live projectiles by owner id, and for each group with a player it turns compensation on,
 * advances every projectile one tick, and turns it off again. Clients only apply removals.
 */
using System.Collections.Generic;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class ProjectileLagCompensationBatcher : SingletonEntityLogic
    {
        public ushort ViewerTick { get; private set; }

        public ProjectileLagCompensationBatcher(EntityParams entityParams) : base(entityParams)
        {
        }

        private readonly List<BaseProjectileEntity> _projectiles = new();
        private readonly Dictionary<ushort, List<BaseProjectileEntity>> _projectilesByOwner = new();
        private readonly List<BaseProjectileEntity> _toRemove = new();

        public void Register(BaseProjectileEntity projectile)
        {
            _projectiles.Add(projectile);
        }

        public void Unregister(BaseProjectileEntity projectile)
        {
            // Removal waits until the next Update so that the lists walked there do not change
            // while a projectile destroys itself mid-update.
            _toRemove.Add(projectile);
        }

        protected override void Update()
        {
            foreach (BaseProjectileEntity projectile in _toRemove)
            {
                _projectiles.Remove(projectile);
            }

            _toRemove.Clear();

            if (EntityManager.IsClient)
            {
                return;
            }

            if (_projectiles.Count == 0)
            {
                return;
            }

            // Per-owner lists are kept between ticks and only cleared, so owners that currently
            // have no projectiles remain as empty groups, which are skipped below.
            foreach (List<BaseProjectileEntity> p in _projectilesByOwner.Values)
            {
                p.Clear();
            }
            
            foreach (BaseProjectileEntity projectile in _projectiles)
            {
                byte ownerId = projectile.OwnerId;

                if (!_projectilesByOwner.TryGetValue(ownerId, out List<BaseProjectileEntity> projectiles))
                {
                    projectiles = new List<BaseProjectileEntity>();
                    _projectilesByOwner[ownerId] = projectiles;
                }
                
                projectiles.Add(projectile);
            }

            foreach (KeyValuePair<ushort, List<BaseProjectileEntity>> kv in _projectilesByOwner)
            {
                List<BaseProjectileEntity> projectiles = kv.Value;

                if (projectiles.Count == 0)
                {
                    continue;
                }

                byte id = (byte) kv.Key;

                NetPlayer player = ServerManager.GetPlayer(id);
                // When no player exists for the owner id, the projectiles still fly, just without
                // compensation.
                if (player == null)
                {
                    foreach (BaseProjectileEntity projectile in projectiles)
                    {
                        projectile.DoProjectileUpdate();
                    }

                    continue;
                }

                // ViewerTick holds this player's StateATick while the group is simulated.
                ViewerTick = player.StateATick;

                // A single call on the first projectile serves the whole group, since its members
                // share one owner.
                projectiles[0].EnableLagCompensationForOwner();

                // Force sync projectile entity transforms.
                Physics.SyncTransforms();

                foreach (BaseProjectileEntity projectile in projectiles)
                {
                    projectile.DoProjectileUpdate();
                }

                projectiles[0].DisableLagCompensationForOwner();

                // Bring back to normal.
                Physics.SyncTransforms();
            }
        }
    }
}
