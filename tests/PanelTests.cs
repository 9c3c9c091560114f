/*
 * Exercises the store's panel end to end through simulated input: pointer position and clicks, the
 * mouse wheel, key presses and typed text. Stock writes slots straight into the store, and
 * OpenPanel shows the inventory and clicks the Items button. Each test therefore sets up the store
 * first and then reads what the panel draws: which cells exist and in what order (Shown), their
 * amount texts and colours, tooltip texts, and the panel's position and scroll. Search and filter
 * changes apply only after a delay, so tests wait about 0.3 s before reading cells. Settings a
 * test changes are restored in finally blocks.
 */
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>The store's panel (JOBS 2-7): Items button, grid, search, type filters, cell
    /// tooltip and settings, run by pointer, wheel, keys and typing.</summary>
    public class PanelTests : HostTest
    {
        /// <summary>
        /// Custom-data key that Stock writes the rarity JSON under; the panel's tints and tooltip
        /// colours follow the rarity stored there.
        /// </summary>
        private const string EpicLoot = "modmaker.mods.epicloot#EpicLoot.MagicItemComponent";

        private static GameObject ItemsButton => InventoryGui.instance.transform.Find("root/Player/ResourceButton").gameObject;
        private static GameObject Part(string path) => Panel.transform.Find(path).gameObject;
        private static GameObject Filter(string name) => Part("QuickFilterPanel/QuickFilter_" + name);
        private static string Text(GameObject go, string child) => go.transform.Find(child).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Shared names of the shown cells, in on-screen order.
        /// </summary>
        private static string[] Shown() => Cells().Select(c => SlotOf(c).SharedName).ToArray();
        /// <summary>
        /// A single tooltip shared by all cells, kept under the custom GUI root rather than the
        /// panel.
        /// </summary>
        private static GameObject Tip => GUIManager.CustomGUIFront.transform.Find("ResourceTooltipPersistent").gameObject;

        /// <summary>Points at a cell and gives the cell tooltip's body.</summary>
        private static string Hover(GameObject cell)
        {
            // Pointing at the cell moves the tooltip onto it, and its body text is read straight
            // after.
            PointAt(Center(cell));
            return Text(Tip, "Body");
        }

        /// <summary>
        /// Passes only if every present line is in the body and no absent line is.
        /// </summary>
        private static void Lines(string body, string[] present, string[] absent)
        {
            foreach (var line in present) Assert.Contains(line, body);
            foreach (var line in absent) Assert.DoesNotContain(line, body);
        }

        private static CustomInventorySlot Stock(string prefab, int stack, int quality = 1, int rarity = -1)
        {
            var item = NewItem(prefab, stack, quality);
            // A negative rarity leaves the item without rarity data; zero or above writes a JSON
            // object with that Rarity value.
            if (rarity >= 0) item.m_customData[EpicLoot] = "{\"Rarity\": " + rarity + "}";
            // Slots go straight into the store, so the panel sees them without any pickup.
            var slot = CustomInventorySlot.FromItemData(item);
            Store.Add(slot);
            return slot;
        }

        /// <summary>Wood 30, Stone 1, Iron sword quality 3 (Epic), Coal 5, Wood arrow 2.</summary>
        private static void StockFive()
        {
            Stock("Wood", 30);
            Stock("Stone", 1);
            Stock("SwordIron", 1, 3, 2);
            Stock("Coal", 5);
            Stock("ArrowWood", 2);
        }

        /// <summary>The player opens the inventory and clicks the Items button.</summary>
        private static void OpenPanel()
        {
            InventoryGui.instance.Show(null, 1);
            // A frame passes first so the Items button is active and laid out before the click.
            Frames();
            Click(ItemsButton);
        }

        private static void Type(string text)
        {
            Input.TypeText(text);
            // The frame lets the focused field take in the typed text.
            Frames();
        }

        [Fact]
        public void ItemsButtonFollowsInventoryAndTogglesPanel()
        {
            // The Items button stays hidden until the inventory opens. Each click toggles the
            // panel, and hiding the inventory hides both, even with the panel open.
            Assert.False(ItemsButton.activeSelf);
            InventoryGui.instance.Show(null, 1);
            Frames();
            Assert.True(ItemsButton.activeSelf);
            Click(ItemsButton);
            Assert.True(UI.IsVisible());
            Click(ItemsButton);
            Assert.False(UI.IsVisible());
            Click(ItemsButton);
            InventoryGui.instance.Hide();
            Assert.False(ItemsButton.activeSelf);
            Assert.False(UI.IsVisible());

            // With AutoShowWithInventory on, opening the inventory also opens the panel.
            ResourceInventoryMod.AutoShowWithInventory.Value = true;
            try
            {
                InventoryGui.instance.Show(null, 1);
                Assert.True(UI.IsVisible());
            }
            finally { ResourceInventoryMod.AutoShowWithInventory.Value = false; }
        }

        [Fact]
        public void GridShowsSortedCellsWithAmountsAndRarityAndCloses()
        {
            StockFive();
            OpenPanel();
            var cells = Cells();
            // The order comes from the panel's sort, not from the stocking order. Amounts show the
            // stack count, nothing for a single stone, and "3★" for the quality-3 sword in place
            // of its count.
            Assert.Equal(new[] { "$item_coal", "$item_sword_iron", "$item_stone", "$item_wood", "$item_arrow_wood" }, Shown());
            Assert.Equal(new[] { "5", "3★", "", "30", "2" }, cells.Select(Amount));
            // Only the Epic sword gets a purple tint; other cells keep a nearly transparent black.
            var tint = cells[1].GetComponent<Image>().color;
            Assert.Equal(new Color(0.7f, 0.2f, 1f, 0.25f), tint);
            Assert.Equal(new Color(0f, 0f, 0f, 0.04f), cells[0].GetComponent<Image>().color);
            Click(Part("CloseButton"));
            Assert.False(UI.IsVisible());
        }

        [Fact]
        public void LongListGetsCellsForVisibleRowsOnlyAndScrollingMovesTheWindow()
        {
            // Qualities cycle from 1 to 4, 25 swords each; the first cell holding quality 4 shows
            // that higher quality sorts first.
            for (int i = 0; i < 100; i++) Stock("SwordIron", 1, 1 + i % 4);
            OpenPanel();
            // 655 px of viewport over 80 px rows, plus two rows at the edges.
            int count = Cells().Count;
            // Cells come in rows of 8, so 88 to 96 cells means 11 or 12 rows are built, fewer than
            // the 100 swords stocked.
            Assert.InRange(count, 88, 96);
            Assert.Equal(0, count % 8);
            var first = SlotOf(Cells()[0]);
            Assert.Equal(4, first.Quality);

            PointAt(Center(Cells()[10]));
            // One wheel notch down over a cell moves the window: the first cell changes, fewer
            // rows remain below, and the last quality-1 sword comes into view.
            Input.SetScroll(new Vector2(0f, -1f));
            Frames(2);
            Assert.NotSame(first, SlotOf(Cells()[0]));
            Assert.True(Cells().Count < count);
            Assert.Contains(Store.Last(s => s.Quality == 1), Cells().Select(SlotOf));

            // The scrollbar's top brings the first rows back.
            var bar = (RectTransform)Part("ResourceScrollbar").transform;
            var corners = new Vector3[4];
            bar.GetWorldCorners(corners);
            // A point 5 px left of and 2 px below the bar's top-right corner stays inside the bar;
            // clicking there scrolls back to the top.
            Click((Vector2)corners[2] - new Vector2(5f, 2f));
            Assert.Same(first, SlotOf(Cells()[0]));
        }

        [Fact]
        public void DraggingThePanelMovesItAsFarAsThePointerAndLeavesTheList()
        {
            for (int i = 0; i < 100; i++) Stock("SwordIron", 1);
            OpenPanel();
            var rect = (RectTransform)Panel.transform;
            var content = (RectTransform)Part("ResourceViewport/ResourceContent").transform;
            // The drag starts on the panel's title.
            var start = Center(Part("Title"));
            PointAt(start);
            Input.SetKey(KeyCode.Mouse0, true);
            Frames();
            // The drag begins past the threshold; from there the panel follows the pointer.
            Input.SetMousePosition(start + new Vector2(0f, 12f));
            Frames();
            // The offset is measured after the threshold move, so only the 8 steps of (5, 10)
            // count, giving (40, 80). The list content stays near zero, so the drag did not scroll
            // it.
            var before = rect.anchoredPosition;
            for (int step = 1; step <= 8; step++)
            {
                Input.SetMousePosition(start + new Vector2(5f * step, 12f + 10f * step));
                Frames();
            }
            Input.SetKey(KeyCode.Mouse0, false);
            Frames(2);
            Assert.Equal(new Vector2(40f, 80f), rect.anchoredPosition - before);
            Assert.InRange(content.anchoredPosition.y, 0f, 10f);
        }

        [Fact]
        public void TypingInSearchFiltersAfterDebounceAndClearShowsAll()
        {
            StockFive();
            OpenPanel();
            Click(Part("SearchInputField"));
            // "wo" matches the sword, the wood and the wood arrow. Right after typing all 5 cells
            // remain, and after the 0.25 s wait only the matches show.
            Type("wo");
            Assert.Equal(5, Cells().Count);
            Wait(0.25f);
            Assert.Equal(new[] { "$item_sword_iron", "$item_wood", "$item_arrow_wood" }, Shown());

            // Clearing empties the text, shows every cell again and hides the clear button.
            Click(Part("SearchInputField/ClearButton"));
            Assert.Equal("", UI.GetSearchInputField().text);
            Assert.Equal(5, Cells().Count);
            Assert.False(Part("SearchInputField/ClearButton").activeSelf);
        }

        [Fact]
        public void SearchMatchesEitherNameInAnyCaseAndOnlySearchSaysNoResults()
        {
            Stock("RawMeat", 4);
            Stock("CookedMeat", 2);
            Stock("CopperOre", 7);
            OpenPanel();
            Click(Part("SearchInputField"));
            // "BOAR" finds both meats through their display name despite the case; "Meat_Raw"
            // finds only raw meat, through its shared name.
            Type("BOAR");
            Wait(0.3f);
            Assert.Equal(new[] { "$item_meat_raw", "$item_meat_cooked" }, Shown());
            Assert.False(Part("EmptyResultText").activeSelf);

            Click(Part("SearchInputField/ClearButton"));
            Click(Part("SearchInputField"));
            Type("Meat_Raw");
            Wait(0.3f);
            Assert.Equal(new[] { "$item_meat_raw" }, Shown());

            Click(Part("SearchInputField/ClearButton"));
            Click(Part("SearchInputField"));
            // A search with no match shows the no-results text, but an empty filter result with no
            // search text does not.
            Type("zzz");
            Wait(0.3f);
            Assert.Empty(Cells());
            Assert.True(Part("EmptyResultText").activeSelf);
            Assert.Equal("No results found", Text(Panel, "EmptyResultText"));

            Click(Part("SearchInputField/ClearButton"));
            Click(Filter("Fish"));
            Wait(0.3f);
            Assert.Empty(Cells());
            Assert.False(Part("EmptyResultText").activeSelf);
        }

        [Fact]
        public void FocusedSearchBlocksInputAndInventoryHideUntilClickElsewhere()
        {
            OpenPanel();
            Click(Part("SearchInputField"));
            // While the search field has focus, game input is blocked and hiding the inventory is
            // refused, so the inventory, the panel and the Items button all stay.
            Assert.True(UI.IsSearchFieldFocused());
            Assert.True(GUIManager.IsInputBlocked);
            InventoryGui.instance.Hide();
            Assert.True(InventoryGui.IsVisible());
            Assert.True(UI.IsVisible());
            Assert.True(ItemsButton.activeSelf);

            // A click far from the field takes focus away, and the next hide then closes both the
            // inventory and the panel.
            Click(new Vector2(100f, 1000f));
            Assert.False(UI.IsSearchFieldFocused());
            Assert.False(GUIManager.IsInputBlocked);
            InventoryGui.instance.Hide();
            Assert.False(InventoryGui.IsVisible());
            Assert.False(UI.IsVisible());
        }

        [Fact]
        public void TypeFiltersCombineToggleClearLightUpAndShowTooltips()
        {
            StockFive();
            OpenPanel();
            var orange = GUIManager.Instance.ValheimOrange;
            // The selected filter takes the GUI manager's orange, and All turns white.
            Click(Filter("Weapons"));
            Wait(0.3f);
            Assert.Equal(new[] { "$item_sword_iron" }, Shown());
            Assert.Equal(orange, Filter("Weapons").GetComponent<Image>().color);
            Assert.Equal(Color.white, Filter("All").GetComponent<Image>().color);

            // Filters combine as a union: Material adds coal, stone and wood to the sword.
            // Clicking Weapons again removes it and its highlight.
            Click(Filter("Material"));
            Wait(0.3f);
            Assert.Equal(new[] { "$item_coal", "$item_sword_iron", "$item_stone", "$item_wood" }, Shown());
            Click(Filter("Weapons"));
            Wait(0.3f);
            Assert.Equal(new[] { "$item_coal", "$item_stone", "$item_wood" }, Shown());
            Assert.Equal(Color.white, Filter("Weapons").GetComponent<Image>().color);
            Assert.Equal(orange, Filter("Material").GetComponent<Image>().color);

            // All clears the other filters and takes the highlight back.
            Click(Filter("All"));
            Wait(0.3f);
            Assert.Equal(5, Cells().Count);
            Assert.Equal(orange, Filter("All").GetComponent<Image>().color);
            Assert.Equal(Color.white, Filter("Material").GetComponent<Image>().color);

            // Hovering a filter shows its tooltip with its name and a "Filter by" line; pointing
            // away hides it.
            PointAt(Center(Filter("Ammo")));
            var tip = Part("QuickFilterPanel/FilterTooltipPersistent");
            Assert.True(tip.activeSelf);
            Assert.Equal("Ammo", Text(tip, "Topic"));
            Assert.Equal("Filter by Ammo", Text(tip, "Body"));
            PointAt(new Vector2(100f, 1000f));
            Assert.False(tip.activeSelf);

            // The panel is built again after a cleanup: the new buttons work.
            UI.Cleanup();
            // The frame lets the cleaned-up objects go before the Items button builds the panel
            // again; the new Weapons button filters and leaves All white.
            Frames();
            Click(ItemsButton);
            Click(Filter("Weapons"));
            Wait(0.3f);
            Assert.Equal(new[] { "$item_sword_iron" }, Shown());
            Assert.Equal(Color.white, Filter("All").GetComponent<Image>().color);
        }

        [Fact]
        public void HoveringCellShowsItsTooltipHotkeysAndFrameUntilLeft()
        {
            StockFive();
            OpenPanel();
            // The second cell is the quality-3 Epic sword.
            var sword = Cells()[1];
            string body = Hover(sword);
            Assert.True(Tip.activeSelf);
            Assert.True(sword.transform.Find("hoverSelected").gameObject.activeSelf);
            // The topic carries the rarity colour and the quality; both topic and body are aligned
            // top-left.
            Assert.Equal("<color=#B233FF>Iron sword [3★]</color>", Text(Tip, "Topic"));
            foreach (var part in new[] { "Topic", "Body" })
                Assert.Equal(TextAlignmentOptions.TopLeft, Tip.transform.Find(part).GetComponent<TMP_Text>().alignment);
            // The single sword offers only one-piece moves and drops: no quantity, use or cooking
            // lines.
            Lines(body, new[] { "Quality: <color=orange>3</color>", "RMB - move 1 piece to inventory", "Ctrl+LMB - drop 1 piece" },
                new[] { "select quantity", "use from InfinityInventory", "cooking" });

            // Pointing away hides both the tooltip and the cell's hover frame.
            PointAt(new Vector2(100f, 1000f));
            Assert.False(Tip.activeSelf);
            Assert.False(sword.transform.Find("hoverSelected").gameObject.activeSelf);
        }

        [Fact]
        public void CellTooltipOffersStackUseAndCookingLinesWhereTheyApply()
        {
            // The station converts only raw meat, which makes raw meat cookable and cooked meat
            // not.
            var station = new GameObject("piece_cookingstation").AddComponent<CookingStation>();
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>() });
            Stock("RawMeat", 4);
            Stock("CookedMeat", 2);
            OpenPanel();
            // A 4-piece stack of raw meat offers the quantity dialog, the whole-stack drop and the
            // cooking hint.
            Lines(Hover(Cells()[0]), new[] { "Shift+RMB - select quantity", "Shift+LMB - drop all stack", "Press R to prioritize for cooking" },
                new[] { "use from InfinityInventory" });
            Assert.Equal("Boar meat", Text(Tip, "Topic"));

            // Setting the priority by hand and calling OnResourcesChanged refreshes the cells.
            // Cooked meat then offers use from the store with no cooking line, and raw meat shows
            // the priority line in place of the R hint.
            ResourceUI.PrioritizedItemForCooking = "$item_meat_raw";
            UI.OnResourcesChanged();
            Lines(Hover(Cells()[1]), new[] { "Space - use from InfinityInventory" }, new[] { "cooking" });
            Lines(Hover(Cells()[0]), new[] { "★ Prioritized for cooking ★" }, new[] { "Press R" });
        }

        [Fact]
        public void SettingsApplyToTheOpenPanel()
        {
            // 200 swords make the list long enough for an 800 px scroll to fit.
            for (int i = 0; i < 200; i++) Stock("SwordIron", 1);
            OpenPanel();
            var rect = (RectTransform)Panel.transform;
            var content = (RectTransform)Part("ResourceViewport/ResourceContent").transform;
            try
            {
                // Each setting applies at once to the already open panel: its scale, its position,
                // and one wheel notch scrolling the content by exactly the sensitivity, 800 px.
                ResourceInventoryMod.PanelScale.Value = 1.5f;
                ResourceInventoryMod.PanelPositionX.Value = 100f;
                ResourceInventoryMod.PanelPositionY.Value = -40f;
                ResourceInventoryMod.ScrollSensitivity.Value = 800f;
                Assert.Equal(Vector3.one * 1.5f, rect.localScale);
                Assert.Equal(new Vector2(100f, -40f), rect.anchoredPosition);
                PointAt(Center(Cells()[0]));
                Input.SetScroll(new Vector2(0f, -1f));
                Frames();
                Assert.Equal(800f, content.anchoredPosition.y);
            }
            finally
            {
                // Puts the settings back to the values the other tests run with.
                ResourceInventoryMod.PanelScale.Value = 1f;
                ResourceInventoryMod.PanelPositionX.Value = 0f;
                ResourceInventoryMod.PanelPositionY.Value = 0f;
                ResourceInventoryMod.ScrollSensitivity.Value = 500f;
            }
        }
    }
}
