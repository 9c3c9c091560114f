/*
 * Drives the game's pickup, inventory panel, key presses and the quantity dialog, then checks
 * where items end up. Player pickups and auto pickup go into the store, stacking items of the same
 * kind and keeping unique items apart. Another humanoid, or a player whose store panel is not
 * built, keeps the game's own pickup. Ctrl+right-click, or a move-all key when one is set, moves a
 * whole stack. Ctrl+X opens a dialog whose OK moves a chosen amount, and bag tooltips gain the
 * hotkey hints. Tests that change a hotkey put it back in finally, so later tests see the
 * defaults.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 8–11: pickup, auto pickup, bag or chest to store, the bag tooltip hint.</summary>
    public class IntoStoreTests : HostTest
    {
        /// <summary>
        /// The exact text appended to a bag slot's tooltip under the default hotkeys. It is
        /// compared whole, so changing a default shortcut or the wording breaks the tooltip test.
        /// </summary>
        private const string Hints = "\n\n<color=orange>[Mouse1 + LeftControl]</color> Move stack to InfinityInventory\n"
            + "<color=orange>[X + LeftControl]</color> Move quantity to InfinityInventory";

        /// <summary>
        /// A spawn point well away from the player, unlike the one unit used in the auto pickup
        /// test, so the ground items here are taken only by the explicit Pickup calls.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(50f, 0f, 0f);

        /// <summary>
        /// Walks the grid's children, which Transform enumerates, and picks the element at column x
        /// of row 0 by its InventoryElement position, not by child order.
        /// </summary>
        private static GameObject Slot(string grid, int x) =>
            InventoryGui.instance.transform.Find("root/" + grid).Cast<Transform>()
                .First(t => t.GetComponent<InventoryElement>().Position.x == x && t.GetComponent<InventoryElement>().Position.y == 0).gameObject;

        private static GameObject BagSlot(int x) => Slot("Player/PlayerGrid", x);
        private static GameObject ChestSlot(int x) => Slot("Container/ContainerGrid", x);

        /// <summary>
        /// Returns the item itself, so tests can later check its m_stack or its identity in the
        /// bag.
        /// </summary>
        private ItemDrop.ItemData PutInBag(string prefab, int stack)
        {
            var item = NewItem(prefab, stack);
            Player.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>Opens the inventory, with a chest holding the given item when one is given.</summary>
        private static Container Open(ItemDrop.ItemData chestItem = null)
        {
            Container chest = null;
            if (chestItem != null)
            {
                chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>();
                chest.GetInventory().AddItem(chestItem);
            }
            // The frames that follow let the panel build its grid slots before Slot looks them up.
            InventoryGui.instance.Show(chest, 1);
            Frames();
            return chest;
        }

        private static MoveAmountToCustomDialog CtrlX()
        {
            Press(KeyCode.X, KeyCode.LeftControl);
            // Current is null when the press opened no dialog, so callers can assert on it
            // directly.
            return MoveAmountToCustomDialog.Current;
        }

        private static GameObject DialogPart(MoveAmountToCustomDialog dialog, string path) => dialog.transform.Find(path).gameObject;

        [Fact]
        public void PickupGoesToStoreMergingStackablesAndKeepingUniquesApart()
        {
            PutInBag("Stone", 3);
            var wood = SpawnGroundItem("Wood", 10, Far);
            // The bag holds 3 stone beforehand to show that pickups skip the bag.
            Assert.True(Player.Pickup(wood.gameObject));
            foreach (var (prefab, stack) in new[] { ("Wood", 5), ("SwordIron", 1), ("SwordIron", 1) })
                Assert.True(Player.Pickup(SpawnGroundItem(prefab, stack, Far).gameObject));
            Frames();

            // 10 + 5 wood merge into one entry of 15, and the two swords stay as two entries, so
            // the store holds 3 entries.
            Assert.Equal(15, Store.Single(s => s.SharedName == "$item_wood").Stack);
            Assert.Equal(2, Store.Count(s => s.SharedName == "$item_sword_iron"));
            Assert.Equal(3, Store.Count);
            Assert.Equal(3, Player.GetInventory().GetAllItems().Single().m_stack);
            // The picked up ground object is destroyed, so Unity's overloaded == reports it as
            // null.
            Assert.True(wood == null);
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
            Assert.Contains("Picked up: $item_wood x10", Player.Messages);
            Assert.Contains("$item_wood", Player.KnownItems);
        }

        [Fact]
        public void PickupByAnotherHumanoidOrBeforeThePanelExistsStaysVanilla()
        {
            var other = new GameObject("Greyling", typeof(Humanoid)).GetComponent<Humanoid>();
            // A humanoid that is not the player keeps its pickup in its own inventory.
            Assert.True(other.Pickup(SpawnGroundItem("Wood", 3, Far).gameObject));
            Assert.Equal(3, other.GetInventory().CountItems("$item_wood"));
            Assert.Empty(Store);

            // The front canvas is gone and the store's UI not yet made: the bag takes the pickup.
            Object.Destroy(GUIManager.CustomGUIFront);
            ResourceInventoryMod.ResetUI();
            Frames();
            var stone = SpawnGroundItem("Stone", 4, Far);
            Assert.True(Player.Pickup(stone.gameObject));
            Frames();
            Assert.True(stone == null);
            Assert.Equal(4, Player.GetInventory().CountItems("$item_stone"));
            Assert.Empty(Store);
            // This log line is the only sign that the fallback path was taken.
            Assert.Contains(Log, l => l.Contains("UI not ready, using vanilla pickup"));
        }

        [Fact]
        public void AutoPickupFillsTheStoreWhateverTheBagsRoomAndWeight()
        {
            // 32 stacks of 50 stone fill every slot and overload the player, which the next two
            // asserts confirm.
            for (int i = 0; i < 32; i++) PutInBag("Stone", 50);
            Assert.False(Player.GetInventory().CanAddItem(NewItem("Wood", 10)));
            Assert.True(Player.GetInventory().GetTotalWeight() > Player.GetMaxCarryWeight());

            // One unit from the player, close enough for auto pickup within the two frames that
            // follow.
            var wood = SpawnGroundItem("Wood", 10, Player.transform.position + new Vector3(1f, 0f, 0f));
            Frames(2);

            Assert.True(wood == null);
            Assert.Equal(10, Store.Single(s => s.SharedName == "$item_wood").Stack);
            // The bag still holds exactly its 32 stone stacks, so nothing went into it.
            Assert.Equal(32, Player.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void CtrlRightClickMovesTheStackFromBagAndChest()
        {
            PutInBag("Wood", 20);
            var chest = Open(NewItem("Stone", 30));
            UI.Show();

            Click(BagSlot(0), KeyCode.Mouse1, KeyCode.LeftControl);
            Click(ChestSlot(0), KeyCode.Mouse1, KeyCode.LeftControl);
            // Each click makes one store cell: the wood from the bag and the stone from the chest.
            Assert.Equal(2, Cells().Count);

            Assert.Empty(Player.GetInventory().GetAllItems());
            Assert.Empty(chest.GetInventory().GetAllItems());
            Assert.Equal(20, Store.Single(s => s.SharedName == "$item_wood").Stack);
            Assert.Equal(30, Store.Single(s => s.SharedName == "$item_stone").Stack);
        }

        [Fact]
        public void MoveAllBoundToAKeyMovesTheHoveredSlotAndLeavesRightClickVanilla()
        {
            // The hotkey is global config, so the old value is restored even when an assert fails.
            var old = ResourceInventoryMod.HotkeyQuickMoveAll.Value;
            try
            {
                ResourceInventoryMod.HotkeyQuickMoveAll.Value = new KeyboardShortcut(KeyCode.G);
                var berries = PutInBag("Raspberry", 5);
                var chest = Open(NewItem("Stone", 30));

                PointAt(Center(ChestSlot(0)));
                // With the pointer over the chest slot, G moves its 30 stone.
                Press(KeyCode.G);
                Assert.Empty(chest.GetInventory().GetAllItems());
                Assert.Equal(30, Store.Single().Stack);

                // Ctrl+RMB is the game's own right click now: the berry is eaten, not stored.
                Click(BagSlot(0), KeyCode.Mouse1, KeyCode.LeftControl);
                // 5 berries become 4 because one was eaten.
                Assert.Equal(4, berries.m_stack);
                Assert.Single(Store);

                // A point over no slot: G moves nothing.
                PointAt(new Vector2(5f, 5f));
                Press(KeyCode.G);
                Assert.Equal(4, berries.m_stack);
                Assert.Single(Store);
            }
            finally
            {
                ResourceInventoryMod.HotkeyQuickMoveAll.Value = old;
            }
        }

        [Fact]
        public void CtrlXOpensTheQuantityDialogNearThePointerAndOkMovesTheChosenAmount()
        {
            var wood = PutInBag("Wood", 13);
            Open();
            var pointer = Center(BagSlot(0));
            PointAt(pointer);

            var dialog = CtrlX();
            Assert.NotNull(dialog);
            Assert.True(GUIManager.IsInputBlocked);
            var panel = DialogPart(dialog, "Panel");
            // The panel opens within 400 pixels of the pointer.
            Assert.True((Center(panel) - pointer).magnitude < 400f);

            // The click lands at the slider's centre, which the test expects to pick 7 of the 13
            // wood.
            Click(DialogPart(dialog, "Panel/Slider"));
            Assert.Equal("7", DialogPart(dialog, "Panel/ValueText").GetComponent<TMPro.TextMeshProUGUI>().text);
            Click(DialogPart(dialog, "Panel/OKButton"));

            Assert.Null(MoveAmountToCustomDialog.Current);
            Assert.False(GUIManager.IsInputBlocked);
            Assert.True(panel == null);
            Assert.Equal(6, wood.m_stack);
            // The same item object stays in the bag with 13 - 7 = 6, rather than being replaced by
            // a new one.
            Assert.Same(wood, Player.GetInventory().GetAllItems().Single());
            Assert.Equal(7, Store.Single().Stack);
        }

        [Fact]
        public void QuantityDialogClosesWithoutMovingAnythingAndMovesADraggedItem()
        {
            var wood = PutInBag("Wood", 13);
            var stone = NewItem("Stone", 9);
            var chest = Open(stone);
            PointAt(Center(ChestSlot(0)));

            // The dialog is closed three ways in turn (Escape, Cancel, a click outside at 5,5),
            // and none of them moves anything or leaves input blocked.
            Assert.NotNull(CtrlX());
            Press(KeyCode.Escape);
            Assert.Null(MoveAmountToCustomDialog.Current);
            Click(DialogPart(CtrlX(), "Panel/CancelButton"));
            Assert.Null(MoveAmountToCustomDialog.Current);
            CtrlX();
            Click(new Vector2(5f, 5f));
            Assert.Null(MoveAmountToCustomDialog.Current);
            Assert.False(GUIManager.IsInputBlocked);
            Assert.Empty(Store);
            Assert.Equal(9, stone.m_stack);

            // The stack left its chest before OK: nothing is stored.
            PointAt(Center(ChestSlot(0)));
            var dialog = CtrlX();
            chest.GetInventory().RemoveItem(stone);
            Click(DialogPart(dialog, "Panel/OKButton"));
            Assert.Empty(Store);

            // Part of the stack was taken from the chest before OK: only what is left is moved.
            var coal = NewItem("Coal", 9);
            chest.GetInventory().AddItem(coal);
            PointAt(Center(ChestSlot(0)));
            dialog = CtrlX();
            chest.GetInventory().RemoveItem(coal, 5);
            Click(DialogPart(dialog, "Panel/OKButton"));
            Assert.Equal(4, Store.Single().Stack);
            Assert.Empty(chest.GetInventory().GetAllItems());
            // Emptied so that the next part's Single check sees only its own entry.
            Store.Clear();

            // An item in hand: the dialog opens at the pointer, wherever that is.
            Click(BagSlot(0));
            PointAt(new Vector2(300f, 900f));
            dialog = CtrlX();
            Assert.True((Center(DialogPart(dialog, "Panel")) - new Vector2(300f, 900f)).magnitude < 400f);
            Click(DialogPart(dialog, "Panel/OKButton"));
            Assert.Equal(13, Store.Single().Stack);
            Assert.Empty(Player.GetInventory().GetAllItems());
            // The whole item moved, so its own stack stays 13 and the bag is left empty.
            Assert.Equal(13, wood.m_stack);
        }

        [Fact]
        public void BagTooltipEndsWithTheCurrentMoveHotkeysOtherTooltipsUnchanged()
        {
            var wood = PutInBag("Wood", 13);
            Open();
            // The game's own tooltip for the item, which the bag slot's text must begin with.
            string vanilla = Localization.instance.Localize(wood.GetTooltip());

            PointAt(Center(BagSlot(0)));
            var tooltip = BagSlot(0).GetComponent<UITooltip>();
            Assert.Equal("Wood", tooltip.m_topic);
            Assert.Equal(vanilla + Hints, tooltip.m_text);

            var old = ResourceInventoryMod.HotkeyQuickMoveQuantity.Value;
            try
            {
                ResourceInventoryMod.HotkeyQuickMoveQuantity.Value = new KeyboardShortcut(KeyCode.Q, KeyCode.LeftAlt);
                // Moving the pointer off the slot and back makes the tooltip rebuild with the new
                // hotkey.
                PointAt(new Vector2(5f, 5f));
                PointAt(Center(BagSlot(0)));
                Assert.EndsWith("<color=orange>[Q + LeftAlt]</color> Move quantity to InfinityInventory", tooltip.m_text);
            }
            finally
            {
                ResourceInventoryMod.HotkeyQuickMoveQuantity.Value = old;
            }

            // A tooltip that is not on a bag slot keeps the text it was given, with no hints
            // added.
            var other = new GameObject("Tip", typeof(UITooltip)).GetComponent<UITooltip>();
            other.Set("Topic", "Plain text");
            Assert.Equal("Plain text", other.m_text);
        }
    }
}
