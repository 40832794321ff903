/*
 * Exercises several worlds in one process. Two real World servers on local ports hand pawns,
 * dropped items and projectiles across a portal, while LiteNetLib clients connect to them as
 * players. A TestWorld checks that physics runs in world space while synced state stays
 * slot-local. The other tests check that dropping a WorldClient removes its scene objects and that
 * cursor unlock flags add up across screens. The portal test drives everything through Run, which
 * steps server polling, the engine, world updates and client polling in a fixed order until a
 * condition holds or about five seconds pass. Shared static state (directory ports, the crossing
 * event, cursor flags) is restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Code.Shared;
using Code.Shared.Koth;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class WorldsTests
    {
        /// <summary>
        /// Compares positions within a distance, 0.001 by default, and puts both vectors in the
        /// failure message.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

        /// <summary>
        /// Forces TestWorld's static constructor to run, so the engine's runtime initializers and
        /// network field types are registered before these tests build any World or WorldClient.
        /// </summary>
        static WorldsTests() => RuntimeHelpers.RunClassConstructor(typeof(TestWorld).TypeHandle);

        // A player's connection to a world as WorldClient opens it (its join packet and session); the world's state goes unread.
        private static NetManager Join(byte serverId, JoinMode mode, ulong session)
        {
            // Only the connected event is handled: the client sends its join packet once and never
            // reads the world's state.
            var listener = new EventBasedNetListener();
            // The game hash is taken from the entity types map built with a null root, so it
            // matches what the server of that id expects.
            var join = new JoinPacket
            {
                GameHash = NetworkGeneral.GetBaseEntityTypesMap(null, serverId).EvaluateEntityClassDataHash(), Mode = (byte)mode, SessionId = session,
            };
            listener.PeerConnectedEvent += peer =>
                NetSend.Send(new NetDataWriter(), new NetPacketProcessor(), peer, join, DeliveryMethod.ReliableOrdered);
            var client = new NetManager(listener) { AutoRecycle = true, IPv6Enabled = true };
            client.Start();
            // Address and port come from the directory, so the ports this test overrides decide
            // where the client connects.
            client.Connect(ServerDirectory.Get(serverId).Address, ServerDirectory.Get(serverId).Port, NetworkGeneral.CurrentGameKey);
            return client;
        }

        // The server program's loop for its worlds until the condition holds, the players' connections polled alongside.
        private static void Run(Func<bool> until, World[] worlds, NetManager[] clients)
        {
            // At most 500 rounds of 10 ms. Each round polls world network events before the engine
            // step and the world updates, then polls the clients so their connect and join traffic
            // moves forward.
            for (int i = 0; i < 500 && !until(); i++)
            {
                Thread.Sleep(10);
                foreach (World world in worlds)
                    world.PollEvents();
                EngineLoop.Step(0.01f);
                foreach (World world in worlds)
                    world.Update();
                foreach (NetManager client in clients)
                    client.PollEvents();
            }
            // Fails the test if the condition never held within the rounds.
            Assert.True(until());
        }

        // Portal 0 joins Koth and Halls. Two Koth players walk through it; the Halls server takes the pawn of the one whose
        // session spectates Halls (within portal distance), which steps out of the Halls exit with its inventory under that
        // player's Halls controller, and refuses the other, whose pawn stands back where it stood before the crossing.
        // Dropped items and projectiles cross the same way, the Koth copies gone.
        [Fact]
        public void PawnsItemsAndProjectilesCrossToTheNextWorldsServerAndARefusedPawnStandsWhereItStood()
        {
            // The clone lets the finally block put back the original entries after ports 0 and 1
            // are overridden for these two World servers.
            ServerDirectory.Entry[] directory = (ServerDirectory.Entry[])ServerDirectory.Servers.Clone();
            ServerDirectory.Servers[0].Port = 9360;
            ServerDirectory.Servers[1].Port = 9361;
            var worlds = new[] { new World(ServerDirectory.Get(0)), new World(ServerDirectory.Get(1)) };
            var (koth, halls) = (worlds[0].Manager, worlds[1].Manager);
            // Session 7 first plays Koth; later the same session spectates Halls, and that is the
            // pawn Halls is expected to accept.
            var clients = new List<NetManager> { Join(0, JoinMode.Play, 7) };
            var relays = new Dictionary<BasePlayablePawnLogic, Queue<PlayerInputPacket>>();
            var stood = new Dictionary<BasePlayablePawnLogic, Vector3>();
            // Records where each pawn stood when it crossed and empties its input relay, so a
            // refused pawn stops walking at that point.
            Action<BasePlayablePawnLogic, PortalEntity, Vector3> crossed = (pawn, _, at) => { stood[pawn] = at; relays[pawn].Clear(); };
            BasePlayablePawnLogic.ServerPortalCrossed += crossed;
            try
            {
                // The first Koth controller is the one for session 7, which is the player later
                // spectating Halls.
                Run(() => koth.GetEntities<BasePawnController>().Any(), worlds, clients.ToArray());
                BasePawnController spectating = koth.GetEntities<BasePawnController>().Single();
                // Session 8 only plays Koth and spectates nothing, so Halls should refuse its
                // pawn.
                clients.Add(Join(0, JoinMode.Play, 8));
                clients.Add(Join(1, JoinMode.Spectate, 7));
                Run(() => koth.GetEntities<BasePawnController>().Count() == 2 && halls.GetEntities<BasePawnController>().Any(),
                    worlds, clients.ToArray());
                BasePawnController alone = koth.GetEntities<BasePawnController>().Single(c => c != spectating);
                BasePawnController hallsController = halls.GetEntities<BasePawnController>().Single();

                PortalEntity entry = koth.GetEntities<PortalEntity>().Single(p => p.PortalId == 0);
                // The spawn point lies 0.15 units out along the portal's front normal and 1.5
                // units below the portal's position.
                Vector3 front = entry.Position + entry.FrontNormal * 0.15f + Vector3.down * 1.5f;
                // Forward is held as a sticky key, with the look yaw turned half a turn from the
                // portal's yaw.
                var forward = new PlayerInputPacket { stickyHeldKeys = GameKeys.Forward, look = new Vector2(entry.Yaw + 180f, 0f) };
                BasePlayablePawnLogic Walk(BasePawnController controller, float aside)
                {
                    BasePlayablePawnLogic pawn = PawnSpawner.Spawn(koth, GameType.Koth);
                    // The two pawns stand 0.7 units to either side along the portal's right axis,
                    // so they do not overlap.
                    pawn.Spawn(front + Quaternion.Euler(0f, entry.Yaw, 0f) * Vector3.right * aside);
                    controller.ResumeControl(pawn);
                    // Twenty forward inputs are queued per pawn; the crossing handler clears
                    // whatever remains.
                    controller.AttachInputRelay(relays[pawn] = new Queue<PlayerInputPacket>(Enumerable.Repeat(forward, 20)));
                    return pawn;
                }
                BasePlayablePawnLogic handed = Walk(spectating, -0.7f), refused = Walk(alone, 0.7f);
                // The potion in slot 2 (stack 5, durability 3) is checked on the Halls side to
                // show the inventory crossed with the pawn.
                handed.OwnInventory.SetSlot(2, new ItemStack(ItemType.KothHealthPotion, 5, 3));
                // Waits for both outcomes: Halls' controller has a pawn, and the refused pawn has
                // crossed and finished migrating back.
                Run(() => hallsController.ControlledEntity != null && stood.ContainsKey(refused) && !refused.IsMigrating,
                    worlds, clients.ToArray());

                Assert.Same(refused, alone.ControlledEntity);
                // Only x and z are compared with the recorded crossing point; y is left free.
                Assert.Equal((stood[refused].x, stood[refused].z), (refused.RawPosition.x, refused.RawPosition.z));
                BasePlayablePawnLogic arrived = hallsController.ControlledEntity;
                PortalEntity exit = halls.GetEntities<PortalEntity>().Single(p => p.PortalId == 0);
                Assert.IsType(handed.GetType(), arrived);
                // The arrived pawn must stand on the exit's front side, within one unit of it.
                Assert.InRange(exit.SideOf(arrived.RawPosition), 0f, 1f);
                // The pawn's look yaw must equal the exit portal's yaw to three decimal places.
                Assert.Equal(0f, Mathf.DeltaAngle(exit.Yaw, arrived.RawLook.x), 3);
                ItemStack potion = arrived.OwnInventory.GetSlot(2);
                Assert.Equal((ItemType.KothHealthPotion, (ushort)5, (ushort)3), (potion.itemType, potion.stackSize, potion.durability));
                // The Koth copy is destroyed and the spectating player's Koth controller is left
                // without a pawn.
                Assert.True(handed.IsDestroyed);
                Assert.Null(spectating.ControlledEntity);

                Vector3 into = -entry.FrontNormal;
                // The item starts one unit above the spawn point and is thrown into the portal at
                // 10 units per second.
                DroppedItemEntity item = koth.AddEntity<DroppedItemEntity>(i =>
                    i.Initialize(front + Vector3.up, new ItemStack(ItemType.KothHealthPotion, 2, 1), into * 10f));
                BaseProjectileEntity pellet = koth.AddEntity<ShotgunProjectileEntity>(p =>
                    p.Init(new ProjectileInitParams(front + Vector3.up * 1.5f, into, default)));
                // item.IsDestroyed confirms the Koth copy is gone, not only that a Halls copy
                // exists.
                Run(() => halls.GetEntities<DroppedItemEntity>().Any() && halls.GetEntities<ShotgunProjectileEntity>().Any() && item.IsDestroyed,
                    worlds, clients.ToArray());
                Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 2, 1), halls.GetEntities<DroppedItemEntity>().Single().Stack);
                // The crossed pellet must appear on the exit's front side.
                Assert.True(exit.SideOf(halls.GetEntities<ShotgunProjectileEntity>().Single().Position) > 0f);
                Assert.True(pellet.IsDestroyed);
            }
            finally
            {
                // The crossing event is static, so the handler is removed before other tests run.
                BasePlayablePawnLogic.ServerPortalCrossed -= crossed;
                clients.ForEach(c => c.Stop());
                foreach (World world in worlds)
                    world.Dispose();
                directory.CopyTo(ServerDirectory.Servers, 0);
            }
        }

        // Each world sits in its own slot: physics steps in world space, the synced state stays slot-local on both sides.
        [Fact]
        public void RigidbodyCubeFallsInItsWorldSlotAndItsReplicaFollowsInTheClientsSlot()
        {
            // The Halls world has its own non-zero-free slot, so slot offsets show up in the
            // positions checked below.
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Halls));
            var start = new Vector3(3f, 20f, -4f);
            SyncedRigidbodyCube cube = world.Server.AddEntity<SyncedRigidbodyCube>(c => c.Initialize(start));
            // Eight ticks, each also delivering the server state to the client.
            world.Tick(8);

            Assert.True(cube.Position.y < start.y - 0.1f, $"{cube.Position}");
            // x and z stay exactly the same, so the cube fell straight down in slot-local
            // coordinates.
            Assert.Equal((start.x, start.z), (cube.Position.x, cube.Position.z));
            // The Rigidbody lives in world space, at the server root's slot position plus the
            // synced slot-local position.
            AssertNear(world.ServerRoot.position + cube.Position, cube.UnityObject.GetComponent<Rigidbody>().position);

            Assert.True(world.Client.TryGetEntityById(cube, out SyncedRigidbodyCube replica));
            Assert.True(replica.Position.y < start.y - 0.1f, $"{replica.Position}");
            Assert.Equal((start.x, start.z), (replica.Position.x, replica.Position.z));
            // The replica's transform is placed at the client root plus its interpolated position,
            // not its latest synced one.
            AssertNear(world.ClientRoot.position + replica.InterpolatedPosition, replica.UnityObject.transform.position);
        }

        // A world the client drops goes from its scene with its light.
        [Fact]
        public void DroppedWorldClientTakesItsWorldAndItsLightFromTheScene()
        {
            var client = new GameObject("ClientLogic");
            try
            {
                var world = new WorldClient(ServerDirectory.Get(ServerDirectory.IdOf(GameType.Halls)), client.transform, false);
                // The light is compared with Unity's ==, so a destroyed object compares equal to
                // null, which Assert.Null would not detect.
                Light sun = world.Sun;
                Assert.False(sun == null);
                world.Destroy();
                Assert.True(world.Root == null);
                Assert.True(sun == null);
            }
            finally
            {
                Object.DestroyImmediate(client);
            }
        }

        // The cursor is free while any unlocking screen is open: the main menu, the inventory, the escape menu.
        [Fact]
        public void CursorStaysFreeUntilTheLastUnlockingScreenCloses()
        {
            // Empty loaders are registered so the scene switches below can complete.
            SceneManager.Register("MenuScene", () => { });
            SceneManager.Register("ClientScene", () => { });
            var ui = new GameObject("Inventory");
            // DontDestroyOnLoad keeps the inventory screen alive across the scene switches.
            Object.DontDestroyOnLoad(ui);
            InventoryUIManager inventory = ui.AddComponent<InventoryUIManager>();
            try
            {
                SceneChangingManager.SwitchToGameScene();
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                SceneChangingManager.SwitchToMenuScene();
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                inventory.Show();
                // Switching to the game clears the main menu flag, but the still-open inventory
                // keeps the cursor free.
                SceneChangingManager.SwitchToGameScene();
                Assert.False(CursorLockStateHandler.HasUnlockFlag(CursorUnlockFlag.MainMenu));
                Assert.True(CursorLockStateHandler.HasUnlockFlag(CursorUnlockFlag.InventoryMenu));
                Assert.False(CursorLockStateHandler.IsLocked);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);

                inventory.Hide();
                // Closing the inventory removes the last unlock flag, so the cursor locks again.
                Assert.True(CursorLockStateHandler.IsLocked);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally
            {
                Object.DestroyImmediate(ui);
                // The flags are static state, so both are cleared in case an assert failed,
                // keeping later tests from inheriting an unlocked cursor.
                CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.InventoryMenu);
                CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.MainMenu);
            }
        }
    }
}
