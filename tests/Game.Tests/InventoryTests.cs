/*
 * Checks InventoryEntity.Transfer on server-side inventories: a count moves part of a stack and 0
 * moves all of it. Like stacks merge up to 32, a whole unlike stack swaps places while a partial
 * one stays put, and climber body slots refuse wrong or worn-out parts and keep the head.
 */
using Code.Shared;
using Xunit;

namespace Game.Tests
{
    public class InventoryTests
    {
        [Fact]
        public void StacksSplitMergeAndSwapBetweenInventories()
        {
            using var world = new TestWorld();
            InventoryEntity chest = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothChest));
            InventoryEntity own = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothPlayerDefault));
            chest.TryAddItem(ItemType.KothHealthPotion, 20);
            chest.TryAddItem(ItemType.KothShotgun, 1);

            // Moving 5 of 20 potions to slot 9 leaves 15 behind.
            InventoryEntity.Transfer(chest, 0, own, 9, 5);
            Assert.Equal(15, chest.GetSlot(0).stackSize);
            Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 5), own.GetSlot(9));

            // A count of 0 moves the whole stack, merging the 5 back into the 15.
            InventoryEntity.Transfer(own, 9, chest, 0, 0);
            Assert.Equal(20, chest.GetSlot(0).stackSize);
            Assert.True(own.GetSlot(9).IsEmpty);

            // Two unlike whole stacks in one chest trade slots.
            InventoryEntity.Transfer(chest, 0, chest, 1, 0);
            Assert.Equal(ItemType.KothShotgun, chest.GetSlot(0).itemType);
            Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 20), chest.GetSlot(1));
        }

        [Fact]
        public void StacksMergeUpToTheirMaxAndNeverSplitOntoAnotherKind()
        {
            using var world = new TestWorld();
            InventoryEntity chest = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothChest));
            chest.SetSlot(0, new ItemStack(ItemType.KothHealthPotion, 30));
            chest.SetSlot(1, new ItemStack(ItemType.KothHealthPotion, 10));
            chest.SetSlot(2, new ItemStack(ItemType.KothTestWand));

            // 30 + 10 fill slot 0 to its cap of 32 and leave 8 in the source.
            InventoryEntity.Transfer(chest, 1, chest, 0, 0);
            Assert.Equal(32, chest.GetSlot(0).stackSize);
            Assert.Equal(8, chest.GetSlot(1).stackSize);

            // A partial move onto a slot of another type does nothing to either slot.
            InventoryEntity.Transfer(chest, 1, chest, 2, 3);
            Assert.Equal(8, chest.GetSlot(1).stackSize);
            Assert.Equal(ItemType.KothTestWand, chest.GetSlot(2).itemType);
        }

        [Fact]
        public void BodySlotsTakeOnlyTheirOwnUsablePartAndKeepTheHead()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            InventoryEntity body = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.ClimberBody));
            InventoryEntity chest = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothChest));
            body.SetSlot(0, new ItemStack(ItemType.ClimberKnightHead));
            chest.SetSlot(0, new ItemStack(ItemType.ClimberKnightLeftArm));
            // The third ItemStack argument is durability; this arm is worn out at 0.
            chest.SetSlot(1, new ItemStack(ItemType.ClimberSkeletonLeftArm, 1, 0));

            // Slot 3 refuses a left arm, the worn-out arm is refused by slot 2, and only the
            // usable left arm is accepted there.
            InventoryEntity.Transfer(chest, 0, body, 3, 0);
            Assert.True(body.GetSlot(3).IsEmpty);
            InventoryEntity.Transfer(chest, 1, body, 2, 0);
            Assert.True(body.GetSlot(2).IsEmpty);
            InventoryEntity.Transfer(chest, 0, body, 2, 0);
            Assert.Equal(ItemType.ClimberKnightLeftArm, body.GetSlot(2).itemType);

            // The head cannot be taken out of slot 0.
            InventoryEntity.Transfer(body, 0, chest, 5, 0);
            Assert.Equal(ItemType.ClimberKnightHead, body.GetSlot(0).itemType);
            Assert.True(chest.GetSlot(5).IsEmpty);
        }
    }
}
