using System.Linq;
using Code.Shared;
using LiteEntitySystem;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class WorldsTests
    {
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

        private static GameObject Anchor(Transform world, Vector3 localPosition, float yaw)
        {
            var anchor = new GameObject("PortalAnchor_0");
            anchor.transform.SetParent(world, false);
            anchor.transform.localPosition = localPosition;
            anchor.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            anchor.AddComponent<PortalAnchor>();
            return anchor;
        }

        // Portal 0 joins Koth and Halls: a Koth pawn that has just walked through the entry (facing +z, entered along -z)
        // is carried to Halls by the transfer packet and steps out of the exit (facing +x) on its front side.
        [Fact]
        public void PawnThroughAPortalArrivesOutOfTheExitByTheTransferPacket()
        {
            using var koth = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            using var halls = new TestWorld(ServerDirectory.IdOf(GameType.Halls));
            GameObject entry = Anchor(koth.ServerRoot, new Vector3(5f, 33.4f, 566f), 0f);
            GameObject exit = Anchor(AddressableCache.GetAssetSync(AddressableNames.WorldOf(GameType.Halls)).transform,
                new Vector3(100f, 10f, -50f), 90f);
            try
            {
                BasePlayablePawnLogic pawn = PawnSpawner.Spawn(koth.Server, GameType.Koth);
                InventoryEntity inventory = pawn.OwnInventory;
                inventory.SetSlot(2, new ItemStack(ItemType.KothHealthPotion, 5, 3));
                PortalEntity portal = koth.Server.AddEntity<PortalEntity>(p => p.Initialize(0));
                Assert.Equal(ServerDirectory.IdOf(GameType.Halls), portal.DestServerId);

                Vector3 stood = pawn.RawPosition + Vector3.forward;
                Assert.True(PortalEntity.TryFindCrossing(koth.Server, stood, pawn.RawPosition, out PortalEntity crossed, out float t));
                Assert.Same(portal, crossed);
                Assert.Equal(0.44f, t, 3);
                Assert.False(PortalEntity.TryFindCrossing(koth.Server, stood + Vector3.right * 3f, pawn.RawPosition + Vector3.right * 3f, out _, out _));

                PawnCrossSnapshot snapshot = pawn.CaptureCrossSnapshot(portal, new Vector2(180f, 10f));
                var sent = new EntityTransferPacket
                {
                    Token = 42, EntityKind = (ushort)PawnSpawner.KindOf(pawn), SessionId = 7,
                    Position = snapshot.Position, Velocity = snapshot.Velocity, Look = snapshot.Look, YawDelta = snapshot.YawDelta,
                    State = snapshot.State,
                    Slots = Enumerable.Range(0, inventory.SlotCount).Select(inventory.GetSlot).ToArray(),
                };
                var writer = new NetDataWriter();
                sent.Serialize(writer);
                var received = new EntityTransferPacket();
                received.Deserialize(new NetDataReader(writer.CopyData()));
                Assert.Equal((42ul, 7ul), (received.Token, received.SessionId));

                BasePlayablePawnLogic arrived = PawnSpawner.SpawnKind(halls.Server, (GameEntities)received.EntityKind);
                arrived.ApplyTransfer(received);
                Assert.IsType(pawn.GetType(), arrived);
                AssertNear(new Vector3(100.56f, 10.05f, -50f), arrived.RawPosition);
                Assert.Equal(0f, Mathf.DeltaAngle(90f, arrived.RawLook.x), 3);
                Assert.Equal(10f, arrived.RawLook.y, 3);
                ItemStack potion = arrived.OwnInventory.GetSlot(2);
                Assert.Equal((ItemType.KothHealthPotion, (ushort)5, (ushort)3), (potion.itemType, potion.stackSize, potion.durability));
                Assert.Equal(ItemType.KothShotgun, arrived.OwnInventory.GetSlot(0).itemType);
            }
            finally
            {
                Object.DestroyImmediate(entry);
                Object.DestroyImmediate(exit);
            }
        }

        // Each world sits in its own slot: physics steps in world space, the synced state stays slot-local on both sides.
        [Fact]
        public void RigidbodyCubeFallsInItsWorldSlotAndItsReplicaFollowsInTheClientsSlot()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Halls));
            var start = new Vector3(3f, 20f, -4f);
            SyncedRigidbodyCube cube = world.Server.AddEntity<SyncedRigidbodyCube>(c => c.Initialize(start));
            world.Tick(8);

            Assert.True(cube.Position.y < start.y - 0.1f, $"{cube.Position}");
            Assert.Equal((start.x, start.z), (cube.Position.x, cube.Position.z));
            AssertNear(world.ServerRoot.position + cube.Position, cube.UnityObject.GetComponent<Rigidbody>().position);

            Assert.True(world.Client.TryGetEntityById(cube, out SyncedRigidbodyCube replica));
            Assert.True(replica.Position.y < start.y - 0.1f, $"{replica.Position}");
            Assert.Equal((start.x, start.z), (replica.Position.x, replica.Position.z));
            AssertNear(world.ClientRoot.position + replica.InterpolatedPosition, replica.UnityObject.transform.position);
        }

        // The cursor is free while any unlocking screen is open: the main menu, the inventory, the escape menu.
        [Fact]
        public void CursorStaysFreeUntilTheLastUnlockingScreenCloses()
        {
            SceneManager.Register("MenuScene", () => { });
            SceneManager.Register("ClientScene", () => { });
            var ui = new GameObject("Inventory");
            Object.DontDestroyOnLoad(ui);
            InventoryUIManager inventory = ui.AddComponent<InventoryUIManager>();
            try
            {
                SceneChangingManager.SwitchToGameScene();
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                SceneChangingManager.SwitchToMenuScene();
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                inventory.Show();
                SceneChangingManager.SwitchToGameScene();
                Assert.False(CursorLockStateHandler.HasUnlockFlag(CursorUnlockFlag.MainMenu));
                Assert.True(CursorLockStateHandler.HasUnlockFlag(CursorUnlockFlag.InventoryMenu));
                Assert.False(CursorLockStateHandler.IsLocked);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);

                inventory.Hide();
                Assert.True(CursorLockStateHandler.IsLocked);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
            finally
            {
                Object.DestroyImmediate(ui);
                CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.InventoryMenu);
                CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.MainMenu);
            }
        }
    }
}
