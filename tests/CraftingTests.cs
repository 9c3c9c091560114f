/*
 * Checks that the game's count and removal calls on the player's bag also see the mod's store, and
 * that other inventories do not. Counts add the store's stacks to the bag's, filtered by quality
 * when one is given. Removals spend the bag first and touch the store only for the shortfall,
 * including unique and upgraded items.
 */
using System.Linq;
using UnityEngine;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>Job 19: the game's counts and removals on the player's bag see the store.</summary>
    public class CraftingTests : HostTest
    {
        private Inventory Bag => Player.GetInventory();

        /// <summary>
        /// Sets up the same split for each test: 5 wood in the bag and 12 wood in the store.
        /// </summary>
        private void BagWood5StoreWood12()
        {
            Bag.AddItem(NewItem("Wood", 5));
            UI.AddItemFromPickup(NewItem("Wood", 12));
        }

        [Fact]
        public void RequirementsAreCountedAndTakenFromBagThenStore()
        {
            BagWood5StoreWood12();
            // 5 in the bag plus 12 in the store gives a count of 17.
            Assert.Equal(17, Bag.CountItems("$item_wood"));

            // The bag gives up its 5 first and the store the other 5, so the store keeps 12 - 5 =
            // 7.
            Bag.RemoveItem("$item_wood", 10);

            Assert.Equal(0, InBag("$item_wood"));
            Assert.Equal(7, Stored("$item_wood"));
        }

        [Fact]
        public void CountsSeeTheStoreOnlyForTheBagAndByQuality()
        {
            BagWood5StoreWood12();
            var chest = new GameObject("Chest").AddComponent<Container>();
            chest.GetInventory().AddItem(NewItem("Wood", 3));
            Assert.Equal(3, chest.GetInventory().CountItems("$item_wood"));
            // The chest counts only its own 3, and removing them leaves the store's 12 untouched.
            chest.GetInventory().RemoveItem("$item_wood", 3);
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(12, Stored("$item_wood"));

            UI.AddItemFromPickup(NewItem("SwordIron", 1, quality: 3));
            // A quality 3 sword is counted when quality 3 or -1 (any quality) is asked for, and
            // not for quality 1.
            Assert.Equal(1, Bag.CountItems("$item_sword_iron", 3));
            Assert.Equal(1, Bag.CountItems("$item_sword_iron", -1));
            Assert.Equal(0, Bag.CountItems("$item_sword_iron", 1));
        }

        [Fact]
        public void RemovalSpendsTheStoreOnlyForWhatTheBagLacksAsCountedUniqueAndUpgradedToo()
        {
            BagWood5StoreWood12();
            // The bag's 5 already cover the 3, so the store still holds 12.
            Bag.RemoveItem("$item_wood", 3);
            Assert.Equal(2, InBag("$item_wood"));
            Assert.Equal(12, Stored("$item_wood"));

            UI.AddItemFromPickup(NewItem("SwordIron", 1));
            // A stone of quality 2 is still taken by a removal by name alone.
            Store.Add(new CustomInventorySlot { PrefabName = "Stone", SharedName = "$item_stone", Stack = 4, Quality = 2 });
            Bag.RemoveItem("$item_sword_iron", 1);
            Bag.RemoveItem("$item_stone", 4);
            Assert.Equal(0, Stored("$item_sword_iron"));
            Assert.Equal(0, Stored("$item_stone"));
        }
    }
}
