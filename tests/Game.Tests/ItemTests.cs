/*
 * Checks Koth held items end to end: hotbar keys equip and toggle items that have a held form,
 * weapons wear until they stop firing, and dropping and picking up keep wear and take only what
 * fits. A chest grants and revokes access to its inventory. ControlledPawn and Press drive a
 * controlled pawn through queued packets and server ticks, Pellets snapshots projectile ids so new
 * shots are found by set difference, and Leave ends a test that published a local pawn.
 */
using System.Collections.Generic;
using System.Linq;
using Code.Shared;
using Code.Shared.Koth;
using LiteEntitySystem;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ItemTests
    {
        // A Koth pawn controlled by the joined player, its input fed the way stubs/GameServer relays it.
        private static BasePlayablePawnLogic ControlledPawn(TestWorld world, out BasePawnController controller, out Queue<PlayerInputPacket> relay)
        {
            controller = world.RelayedController(out relay);
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(world.Server, GameType.Koth);
            controller.ResumeControl(pawn);
            return pawn;
        }

        // The server alone, one tick per relayed key press.
        private static void Press(TestWorld world, Queue<PlayerInputPacket> relay, params GameKeys[] keys)
        {
            foreach (GameKeys key in keys)
                relay.Enqueue(new PlayerInputPacket { clickedKeys = key });
            world.TickServer(1, relay);
        }

        // The pawn goes, so the joined client stops publishing it as the local pawn to later tests.
        private static void Leave(TestWorld world, BasePlayablePawnLogic pawn)
        {
            pawn.Destroy();
            world.Tick(2);
        }

        private static HashSet<ushort> Pellets(TestWorld world) =>
            world.Server.GetEntities<ShotgunProjectileEntity>().Select(p => p.Id).ToHashSet();

        [Fact]
        public void HotbarKeysEquipAndToggleOnlyItemsWithAHeldForm()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePlayablePawnLogic pawn = ControlledPawn(world, out _, out Queue<PlayerInputPacket> relay);

            // Item2 equips the test wand from slot 1; the tuple pairs held type with held slot.
            Press(world, relay, GameKeys.Item2);
            Assert.Equal((HeldItemType.TestWand, 1), (pawn.HeldItemType, pawn.HeldSlot));
            // Item3 and Item4 have no held form, so the wand stays equipped.
            Press(world, relay, GameKeys.Item3, GameKeys.Item4);
            Assert.Equal((HeldItemType.TestWand, 1), (pawn.HeldItemType, pawn.HeldSlot));
            Press(world, relay, GameKeys.Item1);
            Assert.Equal((HeldItemType.Shotgun, 0), (pawn.HeldItemType, pawn.HeldSlot));
            // In the pawn's right fist, held at its grip, muzzle and all.
            Transform fist = pawn.HeldItemRig.HolderTransform, muzzle = world.Server.GetEntities<HeldItemEntity>().Single().MuzzleTransform;
            // The muzzle's grandparent is the fist transform, and the weapon's grip point sits on
            // the fist within 1e-4.
            Assert.Same(fist, muzzle.parent.parent);
            Assert.True(Vector3.Distance(fist.position, muzzle.parent.GetComponentInChildren<GripPoint>().transform.position) < 1e-4f);

            Press(world, relay, GameKeys.Item1);
            Assert.Equal(HeldItemType.None, pawn.HeldItemType);
            // Moving slot 2 to 9 while nothing is held equips nothing.
            pawn.ServerApplyTransfer(new TransferRequest { srcInventory = pawn.InventoryRef, dstInventory = pawn.InventoryRef, srcSlot = 2, dstSlot = 9 });
            Assert.Equal(HeldItemType.None, pawn.HeldItemType);

            Press(world, relay, GameKeys.Item2);
            // Moving the held wand out of slot 1 unequips it and carries it to slot 10.
            pawn.ServerApplyTransfer(new TransferRequest { srcInventory = pawn.InventoryRef, dstInventory = pawn.InventoryRef, srcSlot = 1, dstSlot = 10 });
            Assert.Equal(HeldItemType.None, pawn.HeldItemType);
            Assert.Equal(ItemType.KothTestWand, pawn.OwnInventory.GetSlot(10).itemType);
        }

        [Fact]
        public void AWornOutWeaponStopsFiringAndWearingWhileAnotherStillFires()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePlayablePawnLogic pawn = ControlledPawn(world, out _, out Queue<PlayerInputPacket> relay);
            InventoryEntity inventory = pawn.OwnInventory;
            // The third argument is durability: one use left.
            inventory.SetSlot(0, new ItemStack(ItemType.KothShotgun, 1, 1));

            HashSet<ushort> before = Pellets(world);
            Press(world, relay, GameKeys.Item1, GameKeys.Fire);
            // That one shot spawns 8 new pellets and takes durability to 0.
            Assert.Equal(8, Pellets(world).Except(before).Count());
            Assert.Equal(0, inventory.GetSlot(0).durability);

            // With 25 empty packets ahead of Fire, the press comes 25 ticks later, after the first
            // shot.
            for (int i = 0; i < 25; i++)
                relay.Enqueue(new PlayerInputPacket());
            before = Pellets(world);
            Press(world, relay, GameKeys.Fire);
            // At 0 durability Fire spawns nothing and does not wear further, but the shotgun stays
            // held.
            Assert.Empty(Pellets(world).Except(before));
            Assert.Equal(new ItemStack(ItemType.KothShotgun, 1, 0), inventory.GetSlot(0));
            Assert.Equal(HeldItemType.Shotgun, pawn.HeldItemType);

            ushort wand = inventory.GetSlot(1).durability;
            // Switching to the wand and firing still wears it by one.
            Press(world, relay, GameKeys.Item2, GameKeys.Fire);
            Assert.Equal(wand - 1, inventory.GetSlot(1).durability);
        }

        [Fact]
        public void DroppedStackKeepsItsWearAndPickingUpTakesWhatFits()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePlayablePawnLogic pawn = ControlledPawn(world, out BasePawnController controller, out Queue<PlayerInputPacket> relay);
            InventoryEntity inventory = pawn.OwnInventory;
            inventory.SetSlot(0, new ItemStack(ItemType.KothShotgun, 1, 4));
            InventoryEntity chest = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothChest));
            chest.TryAddItem(ItemType.KothHealthPotion, 40);
            Press(world, relay, GameKeys.Item1);
            // Three ticks let the client see the controller before requests go through its
            // replica.
            world.Tick(3);

            Assert.True(world.Client.TryGetEntityById(controller, out BasePawnController replica));
            // Both drops are requested from the client: the pawn's own slot and the chest's slot.
            replica.RequestDrop(new DropItemRequest { srcInventory = pawn.InventoryRef, srcSlot = 0 });
            replica.RequestDrop(new DropItemRequest { srcInventory = chest, srcSlot = 0 });
            world.Tick(2);

            // Only the shotgun drops, with its wear of 4; the chest request leaves the chest's 32
            // potions in place.
            DroppedItemEntity dropped = Assert.Single(world.Server.GetEntities<DroppedItemEntity>());
            Assert.Equal(new ItemStack(ItemType.KothShotgun, 1, 4), dropped.Stack);
            Assert.True(inventory.GetSlot(0).IsEmpty);
            Assert.Equal(HeldItemType.None, pawn.HeldItemType);
            Assert.Equal(32, chest.GetSlot(0).stackSize);

            // Picking up the single shotgun returns it to slot 0 with wear intact and destroys the
            // dropped entity.
            dropped.Interact(pawn);
            Assert.True(dropped.IsDestroyed);
            Assert.Equal(new ItemStack(ItemType.KothShotgun, 1, 4), inventory.GetSlot(0));

            // Slots from 3 on are filled with wands so that slot 2 is the only one potions can
            // join.
            for (int i = 3; i < inventory.SlotCount; i++)
                inventory.SetSlot(i, new ItemStack(ItemType.KothTestWand));
            DroppedItemEntity potions = world.Server.AddEntity<DroppedItemEntity>(
                e => e.Initialize(pawn.RawPosition, new ItemStack(ItemType.KothHealthPotion, 40)));
            potions.Interact(pawn);
            // 40 dropped, 9 left and 32 in slot 2 means 31 were taken, so slot 2 already held one
            // potion; the rest stays on the ground.
            Assert.Equal(32, inventory.GetSlot(2).stackSize);
            Assert.False(potions.IsDestroyed);
            Assert.Equal(9, potions.StackSize);
            Leave(world, pawn);
        }

        [Fact]
        public void AChestOpensToItsOpenerAndClosesOnTheSecondPressOrWhenLeft()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePlayablePawnLogic pawn = ControlledPawn(world, out BasePawnController controller, out _);
            ChestEntity chest = world.Server.AddEntity<ChestEntity>(
                c => c.Initialize(pawn.RawPosition + Vector3.forward, Quaternion.identity, Vector3.one));
            world.Server.TryGetEntityById(chest.InventoryRef, out InventoryEntity loot);
            loot.TryAddItem(ItemType.KothHealthPotion, 5);
            world.Tick(2);
            Assert.True(world.Client.TryGetEntityById(chest.InventoryRef, out InventoryEntity seen));
            // The chest's inventory replicates but shows no slots before anyone opens it.
            Assert.Equal(0, seen.SlotCount);

            // Interacting opens it: the client sees its 5 potions.
            chest.Interact(pawn);
            world.Tick(2);
            Assert.Equal(5, seen.GetSlot(0).stackSize);
            // The opener's own client holds its grants: its UI opens on the chest's.
            world.Client.TryGetEntityById(pawn, out BasePlayablePawnLogic ownView);
            Assert.Equal(chest.InventoryRef, ownView.AccessibleInventories[^1].inventory);
            world.Client.TryGetEntityById(controller, out BasePawnController replica);
            var take = new TransferRequest { srcInventory = chest.InventoryRef, dstInventory = pawn.InventoryRef, srcSlot = 0, dstSlot = 9, count = 2 };
            // The client asks to move 2 potions to slot 9, and the server carries it out.
            replica.RequestTransfer(take);
            world.Tick(2);
            Assert.Equal(2, pawn.OwnInventory.GetSlot(9).stackSize);

            // A second Interact closes it: the pawn keeps only its own inventory, the same request
            // now moves nothing so the chest stays at 3, SyncGroup1 is off on the client, and the
            // client's pawn view drops the grant too.
            chest.Interact(pawn);
            Assert.Single(pawn.AccessibleInventories);
            replica.RequestTransfer(take);
            world.Tick(2);
            Assert.Equal(3, loot.GetSlot(0).stackSize);
            Assert.False(seen.IsSyncGroupEnabled(SyncGroup.SyncGroup1));
            Assert.Single(ownView.AccessibleInventories);

            chest.Interact(pawn);
            // A third Interact reopens it; moving the chest 10 units away and ticking closes it
            // again.
            Assert.Equal(2, pawn.AccessibleInventories.Count);
            chest.Position = pawn.RawPosition + Vector3.forward * 10f;
            world.Tick(2);
            Assert.Single(pawn.AccessibleInventories);
            Leave(world, pawn);
        }
    }
}
