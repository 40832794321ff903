using System.Collections.Generic;
using Code.Shared;
using Code.Shared.Climber;
using Code.Shared.Koth;
using LiteEntitySystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class PhysicsTests
    {
        /// <summary>
        /// Where a Koth pawn spawns relative to the server root. The jump test compares the pawn's
        /// x and z with it exactly.
        /// </summary>
        private static readonly Vector3 KothSpawnPoint = new Vector3(5, 33.4f, 565.44f);

        private static BoxCollider Box(Transform parent, Vector3 position, Vector3 size, string layer = "Default", bool trigger = false)
        {
            var go = new GameObject($"Box_{layer}") { layer = LayerMask.NameToLayer(layer) };
            // The box is not placed in parent space; the world position is set after parenting. A
            // null parent leaves the box at the scene root.
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        private sealed class CollisionLog : ICollisionListener
        {
            public readonly List<Collision> Heard = new List<Collision>();
            public void OnEntityCollision(Collision collision) => Heard.Add(collision);
        }

        // A Koth pawn falls through a trigger and an Interactable box (the layer collision matrix leaves them out of its
        // controller's and its ground check's layers), lands on the ground box, jumps and lands on it again; a slide that
        // ends under a low ceiling leaves it crouched on the ground.
        [Fact]
        public void HumanoidPawnStandsJumpsAndLandsOnABoxCollider()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            // top is the ground surface, one unit below the spawn point. The ground box is centred
            // half a unit lower, so its upper face sits at top.
            Vector3 top = world.ServerRoot.position + KothSpawnPoint - Vector3.up;
            Box(world.ServerRoot, top - Vector3.up * 0.5f, new Vector3(20f, 1f, 20f));
            // The trigger at +0.7 and the Interactable box at +0.3 both lie between the spawn
            // height and the ground, so the pawn must pass through them to land.
            Box(world.ServerRoot, top + Vector3.up * 0.7f, new Vector3(4f, 0.2f, 4f), trigger: true);
            Box(world.ServerRoot, top + Vector3.up * 0.3f, new Vector3(4f, 0.2f, 4f), "Interactable");
            BasePawnController controller = world.RelayedController(out Queue<PlayerInputPacket> relay);
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(world.Server, GameType.Koth);
            controller.ResumeControl(pawn);

            world.TickServer(20);
            Assert.InRange(pawn.RawPosition.y, top.y, top.y + 0.1f);
            Assert.Equal(0f, pawn.RawVelocity.y);

            // Sending the pawn's own look keeps its facing unchanged through the jump.
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Jump, look = pawn.RawLook });
            world.TickServer(4, relay);
            Assert.True(pawn.RawPosition.y > top.y + 1f, $"{pawn.RawPosition}");

            world.TickServer(30);
            Assert.InRange(pawn.RawPosition.y, top.y, top.y + 0.1f);
            Assert.Equal(0f, pawn.RawVelocity.y);
            // x and z must match exactly: neither landing nor jumping may drift the pawn sideways.
            Assert.Equal((KothSpawnPoint.x, KothSpawnPoint.z), (pawn.RawPosition.x, pawn.RawPosition.z));

            // Jump, air-dash along -x and land sliding (crouch held) under a ceiling too low to stand in, then let go of crouch.
            Box(world.ServerRoot, top + new Vector3(-8f, 1.75f, 0f), new Vector3(8f, 0.2f, 8f));
            // A yaw of 270 faces -x, toward the ceiling.
            var look = new Vector2(270f, 0f);
            const GameKeys sliding = GameKeys.Forward | GameKeys.Crouch;
            relay.Enqueue(new PlayerInputPacket { stickyHeldKeys = sliding, clickedKeys = GameKeys.Jump, look = look });
            relay.Enqueue(new PlayerInputPacket { stickyHeldKeys = sliding, look = look });
            relay.Enqueue(new PlayerInputPacket { stickyHeldKeys = sliding, clickedKeys = GameKeys.Dash, look = look });
            // The first 8 of these packets still hold crouch; the last 6 let go of it while under
            // the ceiling.
            for (int i = 0; i < 14; i++)
                relay.Enqueue(new PlayerInputPacket { stickyHeldKeys = i < 8 ? sliding : GameKeys.Forward, look = look });
            // 17 ticks consume the 3 + 14 queued packets.
            world.TickServer(17, relay);
            Assert.InRange(pawn.RawPosition.y, top.y, top.y + 0.1f);
            // Below height 2 the controller is still crouched, because the ceiling blocks standing
            // up.
            Assert.True(pawn.UnityObject.GetComponent<CharacterController>().height < 2f);
        }

        // A Halls pawn spawned at its coordinates stands on the ground its world has below them; with none there, it starts at
        // them at the world's base height, not at the scene's origin.
        [Fact]
        public void PawnSpawnedByCoordinatesStandsOnTheGroundBelowThemOrStartsAtThemWithNone()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Halls));
            BasePlayablePawnLogic falling = PawnSpawner.Spawn(world.Server, GameType.Halls);
            // y and z are zero because nothing lies below, so the pawn keeps the coordinates' own
            // height.
            Assert.InRange(falling.RawPosition.x, -25f, 25f);
            Assert.Equal((0f, 0f), (falling.RawPosition.y, falling.RawPosition.z));

            // The box's top is at 1.5 + 0.5 = 2. It spans x from -30 to 30, which covers any spawn
            // x in -25..25.
            Box(world.ServerRoot, world.ServerRoot.position + new Vector3(0f, 1.5f, 0f), new Vector3(60f, 1f, 4f));
            BasePlayablePawnLogic standing = PawnSpawner.Spawn(world.Server, GameType.Halls);
            Assert.InRange(standing.RawPosition.x, -25f, 25f);
            Assert.Equal(2f, standing.RawPosition.y, 3);
        }

        // Grab edges come from the ground layers only, with triggers ignored; a shot passes out of what it starts in and
        // past the controller layer, and lands on a trigger hurtbox.
        [Fact]
        public void QueriesKeepToLayerMasksTheCollisionMatrixTriggersAndStartOverlaps()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            // The ledge spans x -501..-499, y 0..1 and z -499..-497. Its near top edge is at z
            // -499, y 1.
            BoxCollider ledge = Box(null, new Vector3(-500f, 0.5f, -498f), new Vector3(2f, 1f, 2f));
            try
            {
                var eye = new Vector3(-500f, 1.2f, -500f);
                Vector3 look = new Vector3(0f, -0.2f, 1f).normalized;
                // From eye height 1.2, looking forward and slightly down, the edge found is the
                // ledge's near top edge at (-500, 1, -499).
                Assert.True(ClimberGrabEdges.TryFindEdge(eye, look, out Vector3 edge, out _, out _));
                Assert.True(Vector3.Distance(new Vector3(-500f, 1f, -499f), edge) < 0.01f, $"{edge}");
                ledge.isTrigger = true;
                Assert.False(ClimberGrabEdges.TryFindEdge(eye, look, out _, out _, out _));
                ledge.isTrigger = false;
                ledge.gameObject.layer = LayerMask.NameToLayer("Interactable");
                Assert.False(ClimberGrabEdges.TryFindEdge(eye, look, out _, out _, out _));
            }
            finally
            {
                // The ledge has no parent in the test world, so it is destroyed here.
                Object.DestroyImmediate(ledge.gameObject);
            }

            SeagullPawn gull = world.Server.AddEntity<SeagullPawn>(p => p.Spawn(new Vector3(0, 10, 0)));
            Vector3 at = world.ServerRoot.position + new Vector3(0, 10.5f, 0);
            // With its hurtbox made a trigger, the gull must still take the shot.
            gull.CoreAddressable.GameObject.GetComponent<Collider>().isTrigger = true;
            // This box is centred on the pellet's start point, so the shot begins inside it.
            Box(world.ServerRoot, at + Vector3.back * 2f, Vector3.one);
            var pellet = (ShotgunProjectileEntity)ProjectileSpawner.SpawnKind(world.Server, GameEntities.ShotgunProjectile);
            // At 40 per second, one 0.05 s tick covers the 2 units from the box to the gull.
            pellet.InitTransfer(new Vector3(0, 10.5f, -2f), new Vector3(0, 0, 40f), 1f);
            world.TickServer(1);
            Assert.True(gull.NormalInjury > 0);
        }

        // A body in a physics scene of its own falls onto a box there, stops on it with its speed into it removed, and its
        // CollisionLink hears the contact when it lands and while it rests; the default scene's step leaves it be.
        [Fact]
        public void RigidbodyStopsOnABoxInItsOwnSceneAndItsCollisionLinkHearsTheContact()
        {
            // LocalPhysicsMode.Physics3D gives the scene a physics scene of its own. Only that
            // scene's Simulate moves the bodies in it.
            Scene scene = SceneManager.CreateScene("Bodies", new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            BoxCollider ground = Box(null, Vector3.zero, new Vector3(4f, 1f, 4f));
            var ball = new GameObject("Ball");
            ball.transform.position = new Vector3(0f, 3f, 0f);
            ball.AddComponent<SphereCollider>().radius = 0.25f;
            Rigidbody body = ball.AddComponent<Rigidbody>();
            var log = new CollisionLog();
            ball.AddComponent<CollisionLink>().Listener = log;
            SceneManager.MoveGameObjectToScene(ground.gameObject, scene);
            SceneManager.MoveGameObjectToScene(ball, scene);
            try
            {
                // Physics.Simulate steps the default physics scene only, so the ball stays at its
                // start.
                Physics.Simulate(0.05f);
                Assert.Equal(new Vector3(0f, 3f, 0f), body.position);
                for (int i = 0; i < 20; i++)
                    scene.GetPhysicsScene().Simulate(0.05f);
                // The ground's top is at 0.5 and the radius is 0.25, so the ball rests with its
                // centre at 0.75.
                Assert.InRange(body.position.y, 0.75f, 0.76f);
                Assert.Equal(0f, body.linearVelocity.y);
                // The log holds the landing first, then contacts heard while the ball rests.
                Assert.InRange(log.Heard.Count, 2, 10);
                Collision landing = log.Heard[0];
                Assert.Same(ground, landing.collider);
                // A fall of about 2.25 under the default gravity reaches roughly 6.6 per second,
                // which is above the 5 checked here.
                Assert.True(landing.relativeVelocity.y > 5f, $"{landing.relativeVelocity}");
                // The first contact is on the ground's top face, directly below the ball.
                Assert.True(Vector3.Distance(new Vector3(0f, 0.5f, 0f), landing.GetContact(0).point) < 0.01f);
            }
            finally
            {
                Object.DestroyImmediate(ground.gameObject);
                Object.DestroyImmediate(ball);
            }
        }
    }
}
