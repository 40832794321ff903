/*
 * Maps between the concrete projectile classes and their GameEntities kinds in both directions, so
 * a projectile's kind can be recorded and the same class spawned again on a server. Any other
 * class or kind throws ArgumentOutOfRangeException.
 */
using System;
using Code.Shared.Koth;
using LiteEntitySystem;

namespace Code.Shared
{
    public static class ProjectileSpawner
    {
        public static GameEntities KindOf(BaseProjectileEntity projectile) => projectile switch
        {
            ShotgunProjectileEntity => GameEntities.ShotgunProjectile,
            TestWandProjectileEntity => GameEntities.TestWandProjectile,
            _ => throw new ArgumentOutOfRangeException(nameof(projectile)),
        };

        public static BaseProjectileEntity SpawnKind(ServerEntityManager server, GameEntities kind) => kind switch
        {
            GameEntities.ShotgunProjectile => server.AddEntity<ShotgunProjectileEntity>(),
            GameEntities.TestWandProjectile => server.AddEntity<TestWandProjectileEntity>(),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }
}
