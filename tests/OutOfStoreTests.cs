/*
 * Tests taking items out of the store through the open panel. Pointer clicks with modifier keys,
 * and hotkeys over a cell, move items to the bag or to an open chest, drop them, destroy them, eat
 * them or mark them for cooking. Open fills the store through AddItemFromPickup, shows the
 * inventory and clicks the Items button, so every action runs against the real panel. CellOf looks
 * cells up again after each action because cells are rebuilt. Counts are read back with Stored and
 * InBag, and chat lines through Player.Messages; refusal tests check that a failed action leaves
 * both sides unchanged.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 12–18: a player over a cell of the open panel takes items out of the store.</summary>
    public class OutOfStoreTests : HostTest
    {
        /// <summary>Puts stacks into the store, opens the inventory (unless a chest has) and the panel
        /// with the Items button, and returns the cell showing the first stack.</summary>
        private GameObject Open(params (string prefab, int stack)[] items)
        {
            // Items enter through the same pickup entry the game uses, in the given order, so the
            // first item listed is the first one picked up.
            foreach (var (prefab, stack) in items) UI.AddItemFromPickup(NewItem(prefab, stack));
            // Skipping Show when the inventory is already open keeps any chest that the test
            // opened beforehand.
            if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null, 1);
            // The frame lets the inventory lay out and activate the Items button before it is
            // clicked.
            Frames();
            Click(InventoryGui.instance.transform.Find("root/Player/ResourceButton").gameObject);
            return CellOf(items[0].prefab);
        }

        /// <summary>
        /// Looks the cell up by prefab each time, since cells are rebuilt after store changes;
        /// returns null when no cell shows that prefab.
        /// </summary>
        private GameObject CellOf(string prefab) => Cells().FirstOrDefault(c => SlotOf(c).PrefabName == prefab);

        /// <summary>
        /// Dialogs and the persistent tooltip live under the custom GUI root, so lookups start
        /// there; null when the child is absent.
        /// </summary>
        private static GameObject Front(string name) => GUIManager.CustomGUIFront.transform.Find(name)?.gameObject;

        /// <summary>Clicks the dialog's slider where it gives the wanted value.</summary>
        private static void Slide(GameObject dialog, int value)
        {
            var slider = dialog.GetComponentInChildren<Slider>();
            var corners = new Vector3[4];
            ((RectTransform)slider.transform).GetWorldCorners(corners);
            // f is the value's position between the slider's ends. Corner 0 is bottom-left and
            // corner 2 top-right, so for minValue 1, maxValue 120 and value 80, f = 79/119 ≈ 0.66
            // and the click lands two thirds along the slider at mid-height. The assertion
            // confirms the click produced exactly that value.
            float f = (value - slider.minValue) / (slider.maxValue - slider.minValue);
            Click(new Vector2(Mathf.Lerp(corners[0].x, corners[2].x, f), (corners[0].y + corners[2].y) / 2f));
            Assert.Equal(value, (int)slider.value);
        }

        private static string TooltipBody() =>
            Front("ResourceTooltipPersistent").transform.Find("Body").GetComponent<TMPro.TextMeshProUGUI>().text;

        private static GameObject Button(GameObject dialog, string name) =>
            dialog.transform.Find("Panel/" + name).gameObject;

        private void FillBag(string prefab)
        {
            var bag = Player.GetInventory();
            while (bag.GetEmptySlots() > 0) bag.AddItem(NewItem(prefab, NewItem(prefab, 1).m_shared.m_maxStackSize));
        }

        /// <summary>A cooking station in the world that cooks raw meat and tasty mead base.</summary>
        private static void Station()
        {
            // The station converts raw meat and tasty mead base, which gives the store two
            // cookable items for the priority tests.
            var station = new GameObject("piece_cookingstation").AddComponent<CookingStation>();
            foreach (var (from, to) in new[] { ("RawMeat", "CookedMeat"), ("MeadBaseTasty", "MeadTasty") })
                station.m_conversion.Add(new CookingStation.ItemConversion
                {
                    m_from = ObjectDB.instance.GetItemPrefab(from).GetComponent<ItemDrop>(),
                    m_to = ObjectDB.instance.GetItemPrefab(to).GetComponent<ItemDrop>()
                });
        }

        [Fact]
        public void MoveToBag()
        {
            // The bag starts with 45 wood and the store with 120; a right click moves one piece,
            // leaving 119 stored and 46 in the bag.
            Player.GetInventory().AddItem(NewItem("Wood", 45));
            var cell = Open(("Wood", 120));
            Click(cell, KeyCode.Mouse1);
            Assert.Equal(119, Stored("$item_wood"));
            Assert.Equal(46, InBag("$item_wood"));

            // Shift+right click opens the quantity dialog. Moving 80 leaves 39 stored and puts 126
            // in the bag, laid out as stacks of 50, 50 and 26.
            Click(CellOf("Wood"), KeyCode.Mouse1, KeyCode.LeftShift);
            var dialog = Front("MoveAmountDialog");
            Assert.NotNull(dialog);
            Slide(dialog, 80);
            Click(Button(dialog, "OKButton"));
            Assert.Null(Front("MoveAmountDialog"));
            Assert.Equal(39, Stored("$item_wood"));
            Assert.Equal("39", Amount(CellOf("Wood")));
            Assert.Equal(new[] { 50, 50, 26 }, Player.GetInventory().GetAllItems().Select(i => i.m_stack));
        }

        [Fact]
        public void Drop()
        {
            // With the player at (10, 0, 0), the dropped item appears at (10, 1, 2.3): one unit up
            // and 2.3 along the z axis.
            Player.transform.position = new Vector3(10f, 0f, 0f);
            var cell = Open(("Wood", 30));
            // Ctrl+left click drops one piece. Shift+left click below drops the remaining 29 as a
            // single ground stack and empties the store.
            Click(cell, KeyCode.Mouse0, KeyCode.LeftControl);
            Assert.Equal(29, Stored("$item_wood"));
            var ground = Object.FindObjectsOfType<ItemDrop>().Single();
            Assert.Equal(1, ground.m_itemData.m_stack);
            Assert.Equal(new Vector3(10f, 1f, 2.3f), ground.transform.position);

            Click(CellOf("Wood"), KeyCode.Mouse0, KeyCode.LeftShift);
            Assert.Empty(Store);
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_stack == 29);
        }

        [Fact]
        public void Delete()
        {
            var cell = Open(("Wood", 30), ("Stone", 5));
            // Delete while typing in the search field edits the text, not the store.
            Click(Panel.transform.Find("SearchInputField").gameObject);
            PointAt(Center(cell));
            Press(KeyCode.Delete);
            Assert.Equal(30, Stored("$item_wood"));
            // Clicking the viewport takes focus away from the search field; Delete then destroys
            // the whole stack under the pointer, leaving the 5 stone as the only cell and a
            // message naming the amount.
            Click(Panel.transform.Find("ResourceViewport").gameObject);
            PointAt(Center(cell));
            Press(KeyCode.Delete);
            Assert.Equal(0, Stored("$item_wood"));
            Assert.Equal(5, Stored("$item_stone"));
            Assert.Single(Cells());
            Assert.Contains("Destroyed: Wood x30", Player.Messages);
        }

        [Fact]
        public void UseConsumable()
        {
            var cell = Open(("Raspberry", 5));
            PointAt(Center(cell));
            // Space eats one raspberry straight from the store: it appears in the player's foods,
            // the store drops from 5 to 4, and the bag never holds it.
            Press(KeyCode.Space);
            Assert.Equal("$item_raspberries", Player.m_foods.Single().m_name);
            Assert.Equal(4, Stored("$item_raspberries"));
            Assert.Equal(0, InBag("$item_raspberries"));
            Assert.Equal("4", Amount(cell));
        }

        [Fact]
        public void CookingPriority()
        {
            Station();
            Open(("RawMeat", 5), ("MeadBaseTasty", 3), ("Wood", 3));
            Assert.Equal("$item_meat_raw", ResourceUI.PrioritizedItemForCooking); // the first cookable picked up
            // R over another cookable cell moves the priority to it and posts a message. That
            // cell's amount gains the coloured meat sign, while the cell that lost priority shows
            // a plain count again.
            PointAt(Center(CellOf("MeadBaseTasty")));
            Press(KeyCode.R);
            Assert.Equal("$item_mead_base_tasty", ResourceUI.PrioritizedItemForCooking);
            Assert.Contains("Prioritized for cooking: Tasty mead base", Player.Messages);
            Assert.Equal("<color=#FFFFFF>3</color> <color=#FF8C00>🍖</color>", Amount(CellOf("MeadBaseTasty")));
            Assert.Equal("5", Amount(CellOf("RawMeat")));
            // Pointing away and back makes the tooltip show again, now with the priority line.
            PointAt(Vector2.zero);
            PointAt(Center(CellOf("MeadBaseTasty")));
            Assert.Contains("★ Prioritized for cooking ★", TooltipBody());

            // R over an item that cannot be cooked is refused with a message and leaves the
            // priority where it was.
            PointAt(Center(CellOf("Wood")));
            Press(KeyCode.R);
            Assert.Contains("This item cannot be cooked", Player.Messages);
            Assert.Equal("$item_mead_base_tasty", ResourceUI.PrioritizedItemForCooking);
        }

        [Fact]
        public void QuickMoveToChest()
        {
            var chest = new GameObject("Chest").AddComponent<Container>();
            InventoryGui.instance.Show(chest, 1);
            var cell = Open(("Wood", 30));
            PointAt(Center(cell));
            // Ctrl+C with a chest open moves all 30 wood into the chest and empties the store.
            Press(KeyCode.C, KeyCode.LeftControl);
            Assert.Empty(Store);
            Assert.Equal(30, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void ByNameCalls()
        {
            // Two additions by shared name, 40 and then 75 wood, fill stacks up to 50 each, giving
            // 50, 50 and 15; testItems reports their total of 115.
            UI.AddTestItem("$item_wood", 40);
            UI.AddTestItem("$item_wood", 75);
            Assert.Equal(new[] { 50, 50, 15 }, Store.Select(s => s.Stack));
            Assert.Equal(115, UI.testItems["$item_wood"]);

            // Moving 5 by name puts 5 in the bag. A dialog created with a maximum of 30 then moves
            // 12 on Return, for 17 in all.
            UI.MoveItemToInventory("$item_wood", 5);
            Assert.Equal(5, InBag("$item_wood"));

            var dialog = MoveAmountDialog.Create(null, "$item_wood", 30, UI);
            Slide(dialog.gameObject, 12);
            Press(KeyCode.Return);
            Assert.Equal(17, InBag("$item_wood"));
        }

        [Fact]
        public void QuantityDialogClosesWithoutMoving()
        {
            var cell = Open(("Wood", 30));
            // The dialog is closed three ways: Escape, the Cancel button, and a click on the
            // overlay near the screen corner. Each time, game input is blocked while the dialog is
            // open and released once it closes, and nothing moves.
            foreach (var close in new[] { "Escape", "CancelButton", "Overlay" })
            {
                Click(CellOf("Wood"), KeyCode.Mouse1, KeyCode.LeftShift);
                var dialog = Front("MoveAmountDialog");
                Assert.True(GUIManager.IsInputBlocked);
                if (close == "Escape") Press(KeyCode.Escape);
                else if (close == "Overlay") Click(new Vector2(20, 20));
                else Click(Button(dialog, close));
                // The frame lets the closed dialog be destroyed before it is looked up again.
                Frames();
                Assert.Null(Front("MoveAmountDialog"));
                Assert.False(GUIManager.IsInputBlocked);
            }
            Assert.Equal(30, Stored("$item_wood"));
            Assert.Equal(0, InBag("$item_wood"));
        }

        [Fact]
        public void UniqueMovesWholeAndFullBagRefuses()
        {
            var sword = Open(("SwordIron", 1), ("Wood", 30));
            // A sword is not split, so Shift+right click moves it whole and opens no dialog.
            Click(sword, KeyCode.Mouse1, KeyCode.LeftShift);
            Assert.Null(Front("MoveAmountDialog"));
            Assert.Equal(1, InBag("$item_sword_iron"));
            Assert.Equal(0, Stored("$item_sword_iron"));

            // With every bag slot full of stone, moving the wood and the sword both fail with one
            // no-room message each, and the store keeps both.
            FillBag("Stone");
            UI.AddItemFromPickup(NewItem("SwordIron", 1));
            Click(CellOf("Wood"), KeyCode.Mouse1);
            Click(CellOf("SwordIron"), KeyCode.Mouse1);
            Assert.Equal(2, Player.Messages.Count(m => m == "$msg_noroom"));
            Assert.Equal(30, Stored("$item_wood"));
            Assert.Equal(1, Stored("$item_sword_iron"));
            Assert.Equal(0, InBag("$item_wood"));
        }

        [Fact]
        public void DropRules()
        {
            Open(("SwordIron", 1), ("Wood", 1));
            // Shift+left click on the single sword drops nothing. Ctrl+left click then drops both
            // the wood and the sword, leaving two ground items and no cells.
            Click(CellOf("SwordIron"), KeyCode.Mouse0, KeyCode.LeftShift);
            Assert.Equal(1, Stored("$item_sword_iron"));
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());

            Click(CellOf("Wood"), KeyCode.Mouse0, KeyCode.LeftControl);
            Click(CellOf("SwordIron"), KeyCode.Mouse0, KeyCode.LeftControl);
            Assert.Empty(Store);
            Assert.Empty(Cells());
            Assert.Equal(2, Object.FindObjectsOfType<ItemDrop>().Length);

            // With no local player nothing can be dropped, so the store keeps the item.
            UI.AddItemFromPickup(NewItem("Stone", 3));
            // Object.Destroy takes effect at the end of the frame, so a frame passes before the
            // drop is tried.
            Object.Destroy(Player.gameObject);
            Frames();
            Click(CellOf("Stone"), KeyCode.Mouse0, KeyCode.LeftControl);
            Assert.Equal(3, Stored("$item_stone"));
        }

        [Fact]
        public void UseRefusals()
        {
            Open(("Raspberry", 1), ("Wood", 3));
            // Wood is not food: Space eats nothing and all 3 stay stored.
            PointAt(Center(CellOf("Wood")));
            Press(KeyCode.Space);
            Assert.Empty(Player.m_foods);
            Assert.Equal(3, Stored("$item_wood"));

            // While raspberries are already among the player's foods, eating is refused and the
            // store keeps its last one. Once foods are cleared, the same key eats it and the
            // emptied stack's cell goes away.
            Player.m_foods.Add(new Player.Food { m_name = "$item_raspberries" });
            PointAt(Center(CellOf("Raspberry")));
            Press(KeyCode.Space);
            Assert.Equal(1, Stored("$item_raspberries"));
            Assert.Equal(0, InBag("$item_raspberries"));

            Player.m_foods.Clear();
            Press(KeyCode.Space);
            Assert.Equal(0, Stored("$item_raspberries"));
            Assert.Single(Cells());
        }

        [Fact]
        public void PriorityRestoredOnPickup()
        {
            Station();
            Open(("RawMeat", 2));
            Assert.Equal("$item_meat_raw", ResourceUI.PrioritizedItemForCooking);
            // Dropping the whole raw meat stack leaves nothing cookable in the store.
            Click(CellOf("RawMeat"), KeyCode.Mouse0, KeyCode.LeftShift);
            Assert.Empty(Store);

            Wait(2f); // past the 1 s cache of the next cookable name
            // Mead base picked up afterwards becomes the prioritized item, and its cell shows the
            // meat sign.
            Player.Pickup(SpawnGroundItem("MeadBaseTasty", 4, Vector3.zero).gameObject);
            Frames();
            Assert.Equal("$item_mead_base_tasty", ResourceUI.PrioritizedItemForCooking);
            Assert.Contains("🍖", Amount(CellOf("MeadBaseTasty")));
        }

        [Fact]
        public void ChestRefusals()
        {
            var cell = Open(("Wood", 30), ("SwordIron", 1));
            PointAt(Center(cell));
            // No chest is open yet, so Ctrl+C leaves the wood stored.
            Press(KeyCode.C, KeyCode.LeftControl);
            Assert.Equal(30, Stored("$item_wood"));

            var chest = new GameObject("Chest").AddComponent<Container>();
            InventoryGui.instance.Show(chest, 1);
            // Once a chest is open, the sword goes in.
            PointAt(Center(CellOf("SwordIron")));
            Press(KeyCode.C, KeyCode.LeftControl);
            Assert.Equal(1, chest.GetInventory().CountItems("$item_sword_iron"));

            while (chest.GetInventory().GetEmptySlots() > 0) chest.GetInventory().AddItem(NewItem("Stone", 50));
            // With the chest full of stone, the wood is refused with a no-room message and stays
            // stored.
            PointAt(Center(CellOf("Wood")));
            Press(KeyCode.C, KeyCode.LeftControl);
            Assert.Contains("$msg_noroom", Player.Messages);
            Assert.Equal(30, Stored("$item_wood"));
        }

        [Fact]
        public void ByNameStoreAccess()
        {
            // Assigning testItems rebuilds the store from the map: one slot per name, with Wood
            // first.
            UI.testItems = new System.Collections.Generic.Dictionary<string, int> { { "$item_wood", 120 }, { "$item_stone", 3 } };
            Assert.Equal(2, Store.Count);
            Assert.Equal("Wood", Store[0].PrefabName);
            // A quality-2 wood slot added directly leaves the by-name count at 120.
            Store.Add(new CustomInventorySlot { SharedName = "$item_wood", PrefabName = "Wood", Stack = 5, Quality = 2 });
            Assert.Equal(120, UI.testItems["$item_wood"]);

            // Validation removes the slot whose prefab does not exist and keeps the remaining
            // slots in their order.
            Store.Add(new CustomInventorySlot { SharedName = "$item_gone", PrefabName = "Gone", Stack = 4 });
            UI.ValidateSlotsWhenReady();
            Assert.Equal(new[] { "$item_wood", "$item_stone", "$item_wood" }, Store.Select(s => s.SharedName));

            // After ResetUI the UI is a new object; its ready event fires on the first Show only,
            // not again on a second Show.
            ResourceInventoryMod.ResetUI();
            int ready = 0;
            UI.OnUIReady += () => ready++;
            UI.Show();
            UI.Show();
            Assert.Equal(1, ready);
        }
    }
}
