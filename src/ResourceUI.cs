/*
 * Builds and runs an in-game panel that shows a separate store of items kept in inventorySlots,
 * and moves items between it and the player's inventory, an open container, cooking stations and
 * consumption. CreateUI builds the panel once under Jotunn's front GUI canvas. EnsureCreated
 * retries that on a coroutine until the canvas exists, and Show, Toggle and the pickup path call
 * it first. Every change to the slots ends in OnResourcesChanged or RefreshUI. These filter by
 * search text and quick-filter types, sort, and bind only the rows near the scroll position to a
 * growing pool of reusable cells. Names, icons and tooltips come from ObjectDB prefabs through
 * caches keyed by shared name, and a static prioritized cooking item is marked on its cell and
 * kept pointed at a cookable item still in stock.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.GUI;
using Jotunn.Managers;


namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Holds all panel state for one store. CreateUI publishes the object through Instance, and
    /// Cleanup clears Instance only when it still points at this object. Many public methods return
    /// quietly when the panel, the local player or ObjectDB is not there yet, so callers can invoke
    /// them early without checks of their own.
    /// </summary>
    public class ResourceUI
    {
        /// <summary>
        /// Assigned in CreateUI rather than at construction, so it stays null until the UI has been
        /// built once, and it goes back to null after Cleanup.
        /// </summary>
        public static ResourceUI Instance { get; private set; }
        /// <summary>
        /// Cell views are never destroyed while the panel lives: EnsureCellCount only appends, and
        /// RefreshUI deactivates the cells it does not need. Index i in this list is bound to the
        /// i-th bound item of the current refresh, so the slot a given cell shows changes as the
        /// user scrolls.
        /// </summary>
        private readonly List<ResourceCellView> cellPool = new List<ResourceCellView>();
        /// <summary>
        /// Keyed by shared item name. GetItemMeta fills it and Cleanup empties it, so each item's
        /// localized name, icon and base tooltip are computed once per UI lifetime.
        /// </summary>
        private readonly Dictionary<string, ItemMeta> itemMetaCache = new Dictionary<string, ItemMeta>();
        /// <summary>
        /// Maps a shared name to the first ObjectDB prefab carrying that name. It is filled in a
        /// single pass the first time a lookup misses, and Cleanup does not clear it.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabBySharedCache = new Dictionary<string, GameObject>();
        private GameObject resourcePanel;
        /// <summary>
        /// Set to true before the scan in GetPrefabBySharedName, so the ObjectDB item list is
        /// walked at most once. Names that are still missing after that pass stay unresolved.
        /// </summary>
        private bool prefabCacheBuilt;
        private TMP_InputField searchInputField;
        private Button searchClearButton;
        private TextMeshProUGUI emptyResultText;
        /// <summary>
        /// Kept apart from the input field so ClearSearch and CreateSearchField can set the text
        /// without firing onValueChanged. An empty value means there is no text filter.
        /// </summary>
        private string searchQuery = string.Empty;
        private ResourceUIRunner uiRunner;
        /// <summary>
        /// The pending debounced refresh. ScheduleRefreshDebounced stops it before starting a new
        /// one, so only the most recent request runs.
        /// </summary>
        private Coroutine searchRefreshCoroutine;                
        private const float SearchDebounceSeconds = 0.25f;
        /// <summary>
        /// When empty, every item type passes MatchesTypeFilter. Otherwise an item passes only when
        /// its type is in the set. Quick filter clicks add or remove a whole group of types at
        /// once.
        /// </summary>
        private readonly HashSet<ItemDrop.ItemData.ItemType> activeTypes = new HashSet<ItemDrop.ItemData.ItemType>();
        private readonly List<TypeFilterOption> typeOptions = new List<TypeFilterOption>();
        private ScrollRect scrollRect;
        private RectTransform viewportRect;
        private RectTransform contentRect;
        private ResourceTooltipController tooltipController;
        private bool _needsValidation = false;
        
        private bool isCreated = false;
        /// <summary>
        /// True between the begin-drag and end-drag events on the panel. RefreshUI returns at once
        /// while it is set, so moving the window never rebuilds cells.
        /// </summary>
        private bool isDragging = false;

        // Слоты инвентаря
        public List<CustomInventorySlot> inventorySlots = new List<CustomInventorySlot>();

        /// <summary>
        /// Raised once, at the end of a successful CreateUI, after the panel is built and hidden.
        /// </summary>
        public event Action OnUIReady;

        /// <summary>
        /// A flat name-to-count view of the store. The getter sums the stacks of plain slots only
        /// (quality 1 or lower, no crafter), so two slots of the same name holding 50 and 30 give
        /// 80, and crafted or upgraded items are left out. The setter discards every existing slot
        /// and creates one quality-1 slot per entry, taking prefab name and max durability from
        /// ObjectDB when the name resolves.
        /// </summary>
        public Dictionary<string, int> testItems
        {
            get
            {
                var result = new Dictionary<string, int>();
                foreach (var s in inventorySlots)
                    if (s.Quality <= 1 && s.CrafterID == 0)
                    {
                        if (result.ContainsKey(s.SharedName)) result[s.SharedName] += s.Stack;
                        else result[s.SharedName] = s.Stack;
                    }
                return result;
            }
            set
            {
                // Replaces rather than merges. Any slot not in the assigned dictionary, including
                // unique or upgraded items, is gone after the assignment.
                inventorySlots.Clear();
                foreach (var kvp in value)
                {
                    var slot = new CustomInventorySlot
                    {
                        SharedName = kvp.Key,
                        Stack = kvp.Value,
                        Quality = 1
                    };
                    // A name that does not resolve still gets a slot; it keeps an empty prefab
                    // name and the slot's default durability.
                    var prefab = GetPrefabBySharedNamePublic(kvp.Key);
                    if (prefab != null)
                    {
                        slot.PrefabName = prefab.name;
                        var itemDrop = prefab.GetComponent<ItemDrop>();
                        if (itemDrop?.m_itemData != null)
                        {
                            slot.Durability = itemDrop.m_itemData.m_shared.m_maxDurability;
                        }
                    }
                    inventorySlots.Add(slot);
                }
            }
        }

        private static readonly Vector2 CellSize = new Vector2(70, 70);
        private static readonly Vector2 Spacing = new Vector2(10, 10);

        /// <summary>
        /// Display data for one item, derived from its ObjectDB prefab by GetItemMeta. When the
        /// prefab is unknown, every text field falls back to the raw shared name and the type is
        /// None.
        /// </summary>
        private class ItemMeta
        {
            public string localizedName;
            public Sprite icon;
            public string baseTooltip;
            public ItemDrop.ItemData.ItemType itemType;
        }

        /// <summary>
        /// References to the parts of one pooled grid cell, captured when the cell is built so
        /// refreshes can rebind it without searching the hierarchy.
        /// </summary>
        private class ResourceCellView
        {
            public GameObject cellGo;
            public Image iconImg;
            public TextMeshProUGUI amountText;
            public ResourceCellTooltipTrigger trigger;
            public ResourceCellClickHandler clickHandler;
            public ResourceDrop dropHandler;
            public RectTransform rect;
            public Image bgImage;
            public Outline outline;
            public Image hoverImage;
        }

        /// <summary>
        /// One button on the left filter strip, with its own copy of the filter option it toggles.
        /// isActive mirrors whether all of that option's types are in activeTypes.
        /// </summary>
        private class QuickFilterButton
        {
            public GameObject buttonGo;
            public Button button;
            public Image background;
            public ResourceCellTooltipTrigger tooltipTrigger;
            public TypeFilterOption filterOption;
            public bool isActive;
            public Image iconImage;
        }

        /// <summary>
        /// A slot paired with its cached metadata for one refresh. Amount and Quality are copied
        /// from the slot at that moment, while Slot keeps the live reference that the click and
        /// drop handlers act on.
        /// </summary>
        private class DisplayItem
        {
            public CustomInventorySlot Slot;
            public string SharedName;
            public int Amount;
            public int Quality;
            public string LocalizedName;
            public ItemMeta Meta;
        }

        /// <summary>
        /// Eight 70-unit columns with 10-unit gaps and 10-unit padding on both sides need 10 + 8 ×
        /// 70 + 7 × 10 + 10 = 650 units. That equals the viewport width of 690 − 20 − 20 set in
        /// CreateUI, so there is no horizontal scrolling; each row takes 70 + 10 = 80 units of
        /// height.
        /// </summary>
        private const int Columns = 8;
        private const float PaddingLeft = 10f;
        private const float PaddingRight = 10f;
        private const float PaddingTop = 10f;
        private const float PaddingBottom = 10f;

        /// <summary>
        /// Builds the complete panel hierarchy once and leaves it hidden. The order matters. Filter
        /// options must exist before the quick filter strip reads them, the ScrollRect must exist
        /// before SetupVerticalScrollbar links to it, and the item tooltip controller must exist
        /// before any cell is created, because each cell's trigger is initialized with it. When the
        /// Jotunn front GUI is still null, it logs an error and changes nothing; EnsureCreated is
        /// the caller that retries.
        /// </summary>
        public void CreateUI()
        {
            if (isCreated) return;
            if (GUIManager.CustomGUIFront == null)
            {
                Debug.LogError("[ResourceUI] CustomGUIFront is null!");
                return;
            }

            Instance = this;
            // Must run before the first ResourceTMPHelper.CreateText call below.
            ResourceTMPHelper.EnsureInitialized();

            resourcePanel = new GameObject("ResourcePanelPelteTra", typeof(RectTransform));
            resourcePanel.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            resourcePanel.transform.SetAsLastSibling();

            // Ensure Canvas is on the panel for overrideSorting
            var canvas = resourcePanel.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = resourcePanel.AddComponent<Canvas>();
            }
            canvas.overrideSorting = false; // Follow parent sorting

            // GraphicRaycaster is required for UI raycasts
            if (resourcePanel.GetComponent<GraphicRaycaster>() == null)
            {
                resourcePanel.AddComponent<GraphicRaycaster>();
            }

            // If EnsureCreated had to wait for the GUI root, a standalone runner object already
            // exists and is moved under the panel. Otherwise the runner is added as a component of
            // the panel itself. Debounced refreshes run on it either way.
            if (uiRunner != null)
            {
                uiRunner.transform.SetParent(resourcePanel.transform, false);
            }
            else
            {
                uiRunner = resourcePanel.AddComponent<ResourceUIRunner>();
            }

            var panelRect = resourcePanel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // 690 wide by 800 high before scaling. ApplyConfigSettings then sets the configured
            // offset from the screen centre and the configured uniform scale.
            panelRect.sizeDelta = new Vector2(690, 800);
            ApplyConfigSettings();

            var panelBg = resourcePanel.AddComponent<Image>();
            panelBg.sprite = GUIManager.Instance.GetSprite("woodpanel_trophys");
            panelBg.type = Image.Type.Sliced;
            panelBg.color = Color.gray;
            panelBg.raycastTarget = true;

            var title = ResourceTMPHelper.CreateText("Title", resourcePanel.transform);
            var titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.sizeDelta = new Vector2(300, 50);
            titleRect.anchoredPosition = new Vector2(0, -25);
            title.text = "Infinity Inventory";
            title.fontSize = 28;
            title.alignment = TextAlignmentOptions.Center;
            title.color = GUIManager.Instance.ValheimOrange;
            title.enableWordWrapping = false;
            title.raycastTarget = false;

            // Filter settings
            InitFilterOptions();
                        
            searchInputField = CreateSearchField(resourcePanel.transform);

            var closeBtn = new GameObject("CloseButton", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtn.transform.SetParent(resourcePanel.transform, false);
            var closeRect = closeBtn.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1, 1);
            closeRect.anchorMax = new Vector2(1, 1);
            closeRect.pivot = new Vector2(1, 1);
            closeRect.sizeDelta = new Vector2(40, 40);
            closeRect.anchoredPosition = new Vector2(-20, -20);
            var closeBtnSfx = closeBtn.AddComponent<ButtonSfx>();
            closeBtnSfx.m_sfxPrefab = GetButtonSfxPrefab();

            var closeImg = closeBtn.GetComponent<Image>();
            closeImg.sprite = GUIManager.Instance.GetSprite("button");
            closeImg.type = Image.Type.Sliced;
            closeImg.raycastTarget = true;

            var closeText = ResourceTMPHelper.CreateText("X", closeBtn.transform);
            RectTransform closeTextRect = closeText.rectTransform;
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            closeText.text = "X";
            closeText.fontSize = 22;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.color = Color.white;
            closeText.enableWordWrapping = false;
            closeText.raycastTarget = false;

            // The close button goes through Hide, so a click does nothing while the search field
            // has focus.
            closeBtn.GetComponent<Button>().onClick.AddListener(() => Hide());

            var viewportObject = new GameObject("ResourceViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewportObject.transform.SetParent(resourcePanel.transform, false);
            viewportRect = viewportObject.GetComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0f, 0f);
            viewportRect.anchorMax = new Vector2(1f, 1f);
            viewportRect.offsetMin = new Vector2(20, 20);
            // Leaves 20 units on the sides and bottom and 125 at the top for the title and search
            // field. With the 690 × 800 panel, the visible grid area is 650 × 655 units.
            viewportRect.offsetMax = new Vector2(-20, -125);
            var viewportImg = viewportObject.GetComponent<Image>();
            viewportImg.color = new Color(1, 1, 1, 0f);
            viewportImg.raycastTarget = false;

            contentRect = new GameObject("ResourceContent", typeof(RectTransform)).GetComponent<RectTransform>();
            contentRect.transform.SetParent(viewportRect, false);
            // Stretched across the top with a top-left pivot, so cell positions measured as
            // positive x and negative y from the top-left corner map directly. RefreshUI only ever
            // changes its height.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, 0f);

            // The ScrollRect sits on the panel but scrolls the content inside the viewport.
            // Horizontal scrolling is off because the eight-column grid always fits the width.
            scrollRect = resourcePanel.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = ResourceInventoryMod.ScrollSensitivity.Value ;
            // Every scroll movement reruns RefreshUI, which rebinds pooled cells to the rows that
            // came into view.
            scrollRect.onValueChanged.AddListener(OnScrollValueChanged);

            SetupVerticalScrollbar();

            emptyResultText = ResourceTMPHelper.CreateText("EmptyResultText", resourcePanel.transform);
            var emptyRect = emptyResultText.rectTransform;
            emptyRect.anchorMin = new Vector2(0.5f, 0.5f);
            emptyRect.anchorMax = new Vector2(0.5f, 0.5f);
            emptyRect.pivot = new Vector2(0.5f, 0.5f);
            emptyRect.sizeDelta = new Vector2(450f, 60f);
            emptyRect.anchoredPosition = new Vector2(0f, -20f);
            emptyResultText.text = "No results found";
            emptyResultText.fontSize = 24f;
            emptyResultText.alignment = TextAlignmentOptions.Center;
            emptyResultText.color = new Color(0.9f, 0.9f, 0.9f, 0.9f);
            emptyResultText.enableWordWrapping = true;
            emptyResultText.raycastTarget = false;
            // Stays hidden until RefreshUI finds a non-empty search that matched nothing.
            emptyResultText.gameObject.SetActive(false);
            
            resourcePanel.AddComponent<DragWindowCntrl>();
            resourcePanel.AddComponent<DragWindowCntrl>();
           
            // These flags suppress refreshes for as long as a panel drag lasts; see RefreshUI.
            var dragState = resourcePanel.AddComponent<DragStateHandler>();
            dragState.OnDragStart += () => isDragging = true;
            dragState.OnDragEnd += () => isDragging = false;
            
            // Parented to the front GUI root rather than the panel, so destroying the panel does
            // not destroy it; Cleanup destroys it explicitly.
            tooltipController = ResourceTooltipController.Create(GUIManager.CustomGUIFront.transform);

            // Runs after InitFilterOptions, because the strip creates one button per entry in
            // typeOptions.
            CreateQuickFilterPanel(resourcePanel.transform);
            
            // The panel starts hidden. Show or Toggle make it visible and run its first RefreshUI.
            resourcePanel.SetActive(false);
            isCreated = true;
            Debug.Log($"[ResourceUI] UI created, loaded {inventorySlots.Count} slots");
            ModLog.Info($"CreateUI: done, slots={inventorySlots?.Count ?? -1}, panel={(resourcePanel == null ? "null" : resourcePanel.name)}");
            OnUIReady?.Invoke();
        }
        /// <summary>
        /// Forwards Unity's begin-drag and end-drag events on the panel to two plain C# events,
        /// which CreateUI uses to set and clear isDragging.
        /// </summary>
        public class DragStateHandler : MonoBehaviour, IBeginDragHandler, IEndDragHandler 
        {
            public event Action OnDragStart;
            public event Action OnDragEnd;

            public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
            {
                OnDragStart?.Invoke();
            }

            public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData)
            {
                OnDragEnd?.Invoke();
            }
        }
        /// <summary>
        /// True once CreateUI has finished, and false again after Cleanup.
        /// </summary>
        public bool IsInitialized => isCreated;


        //------------ QUICKFILTER UI SECTION ------------
        private GameObject quickFilterPanel;
        private FilterTooltipController filterTooltipController;
        private List<QuickFilterButton> quickFilterButtons = new List<QuickFilterButton>();

        /// <summary>
        /// Builds the vertical strip of type buttons just outside the panel's left edge. It is
        /// anchored to the left middle with a left pivot and shifted 50 units left, so its 50-unit
        /// width sits right beside the panel. CreateFilterButtons replaces the starting height of
        /// 500 with one that fits the buttons.
        /// </summary>
        private void CreateQuickFilterPanel(Transform parent)
        {
            quickFilterPanel = new GameObject("QuickFilterPanel", typeof(RectTransform), typeof(Image));
            quickFilterPanel.transform.SetParent(parent, false);

            var panelRect = quickFilterPanel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0f, 0.5f);
            panelRect.anchorMax = new Vector2(0f, 0.5f);
            panelRect.pivot = new Vector2(0f, 0.5f);
            panelRect.sizeDelta = new Vector2(50, 500);
            panelRect.anchoredPosition = new Vector2(-50, 0);

            Image panelBg = quickFilterPanel.GetComponent<Image>();
            panelBg.color = new Color(0, 0, 0, 0.3f);
            panelBg.sprite = GUIManager.Instance.GetSprite("woodpanel_trophys");
            panelBg.type = Image.Type.Sliced;
            panelBg.raycastTarget = false;

            // The filter buttons use their own tooltip controller, parented to this strip and
            // separate from the item tooltip controller.
            filterTooltipController = FilterTooltipController.Create(quickFilterPanel.transform);

            CreateFilterButtons();
        }

        /// <summary>
        /// Maps filter display names to sprite names for filter buttons.
        /// </summary>
        private static readonly Dictionary<string, string> FilterIconMap = new Dictionary<string, string>
        {
            { "All", "chest_iron" },
            { "Weapons", "SledgeDemolisher" },
            { "Armor", "ArmorIronChest" },
            { "Ammo", "arrow_fire" },
            { "Consumable", "deer_meat_cooked" },
            { "Material", "deerhide" },
            { "Tools", "hammer" },
            { "Trophy", "TrophyFrostTroll" },
            { "Fish", "fish_raw" },
            { "Customization", "HelmetYule" },
        };

        /// <summary>
        /// Lays the buttons out from the top at a 40-unit pitch (36 size plus 4 gap). The first
        /// button's top edge sits at −4 − 18 = −22, and button i at −22 − 40 × i. With the ten
        /// options from InitFilterOptions, that gives indices 0 to 9 and a strip height of 10 × 40
        /// + 4 = 404.
        /// </summary>
        private void CreateFilterButtons()
        {
            float buttonSize = 36f;
            float spacing = 4f;
            float startY = -spacing - buttonSize / 2;

            // The All button is created here at index 0 with no types. The IsAll entry in
            // typeOptions is skipped in the loop, so it is not created twice.
            CreateFilterButton(0, "All", true, null, startY, buttonSize);

            int buttonIndex = 1;
            foreach (var filter in typeOptions)
            {
                if (filter.IsAll)
                    continue;
                float yPos = startY - buttonIndex * (buttonSize + spacing);
                CreateFilterButton(buttonIndex, filter.Display, false, filter.Types, yPos, buttonSize);
                buttonIndex++;
            }

            // Resize panel to fit only existing buttons
            float totalHeight = buttonIndex * (buttonSize + spacing) + spacing;
            RectTransform panelRect = quickFilterPanel.GetComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(panelRect.sizeDelta.x, totalHeight);
        }

        /// <summary>
        /// Creates one filter button with its centred icon and tooltip, plus a QuickFilterButton
        /// record whose filterOption is built from the arguments; a null types array becomes empty.
        /// Only the All button starts highlighted, which matches the empty activeTypes that
        /// InitFilterOptions leaves.
        /// </summary>
        private void CreateFilterButton(int index, string displayName, bool isAll, ItemDrop.ItemData.ItemType[] types, float yPos, float size)
        {
            var buttonGo = new GameObject("QuickFilter_" + displayName, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonGo.transform.SetParent(quickFilterPanel.transform, false);

            var rect = buttonGo.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(0, yPos);

            Image bg = buttonGo.GetComponent<Image>();
            bg.sprite = GUIManager.Instance.GetSprite("button");
            bg.type = Image.Type.Sliced;
            bg.color = Color.white;
            bg.raycastTarget = true;

            // Create icon Image as child of button (like cell icon pattern)
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(buttonGo.transform, false);
            var iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(size * 0.7f, size * 0.7f);
            iconRect.anchoredPosition = Vector2.zero;
            Image iconImg = iconGo.GetComponent<Image>();
            // Get sprite by name from FilterIconMap, fallback to arrow_fire
            string spriteName = FilterIconMap.ContainsKey(displayName) ? FilterIconMap[displayName] : "arrow_fire";
            iconImg.sprite = GUIManager.Instance.GetSprite(spriteName);
            iconImg.preserveAspect = true;
            iconImg.raycastTarget = false;

            Button button = buttonGo.GetComponent<Button>();
            // Colour is handled by hand, through UpdateQuickFilterButtonsVisuals and the tooltip
            // trigger's normal colour, so the button's built-in tint transition is turned off.
            button.transition = Selectable.Transition.None;

            var trigger = buttonGo.AddComponent<ResourceCellTooltipTrigger>();
            trigger.Init(filterTooltipController, displayName, isAll ? "Show all items" : "Filter by " + displayName);

            var filterButton = new QuickFilterButton
            {
                buttonGo = buttonGo,
                button = button,
                background = bg,
                tooltipTrigger = trigger,
                filterOption = new TypeFilterOption
                {
                    Display = displayName,
                    IsAll = isAll,
                    Types = types ?? Array.Empty<ItemDrop.ItemData.ItemType>()
                },
                isActive = isAll,
                iconImage = iconImg
            };

            // The lambda captures the record itself, so the click handler reads the same option
            // and isActive flag that the visuals update writes.
            button.onClick.AddListener(() => OnQuickFilterClicked(filterButton));

            if (filterButton.isActive)
            {
                bg.color = GUIManager.Instance.ValheimOrange;
                trigger.SetActive(true);
                trigger.UpdateNormalColor(GUIManager.Instance.ValheimOrange);
            }
            else
            {
                bg.color = Color.white;
                trigger.SetActive(false);
                trigger.UpdateNormalColor(Color.white);
            }

            var sfx = buttonGo.AddComponent<ButtonSfx>();
            sfx.m_sfxPrefab = GetButtonSfxPrefab();

            quickFilterButtons.Add(filterButton);
        }

        private GameObject _cachedSfxPrefab;
        /// <summary>
        /// Borrows the click sound from an existing game button. Resources.FindObjectsOfTypeAll
        /// returns loaded Button objects, including inactive ones, and the first ButtonSfx with a
        /// sound prefab wins. A prefab that is found is cached. When none is found, null is
        /// returned and the next call searches again.
        /// </summary>
        public GameObject GetButtonSfxPrefab()
        {
            if (_cachedSfxPrefab != null) return _cachedSfxPrefab;
            // Find any existing ButtonSfx prefab in the scene
            var buttons = Resources.FindObjectsOfTypeAll<Button>();
            foreach (var btn in buttons)
            {
                var sfx = btn.GetComponent<ButtonSfx>();
                if (sfx != null && sfx.m_sfxPrefab != null)
                {
                    _cachedSfxPrefab = sfx.m_sfxPrefab;
                    return _cachedSfxPrefab;
                }
            }
            Debug.LogWarning("[ResourceUI] Could not find ButtonSfx prefab");
            return null;
        }

        /// <summary>
        /// All clears the set. Any other button toggles its whole group: if every type of the group
        /// is already active they are all removed, otherwise they are all added. Starting empty,
        /// clicking Armor adds its seven types, and then Weapons adds five more, so both light up.
        /// Clicking Armor again removes its seven and leaves Weapons. Removing the last group
        /// empties the set, which means no filter and lights All again. The grid refreshes after
        /// the debounce delay, with the scroll reset to the top.
        /// </summary>
        private void OnQuickFilterClicked(QuickFilterButton clickedButton)
        {
            if (clickedButton.filterOption.IsAll)
            {
                activeTypes.Clear();
            }
            else
            {
                bool currentlyActive = true;
                foreach (var t in clickedButton.filterOption.Types)
                {
                    if (!activeTypes.Contains(t))
                    {
                        currentlyActive = false;
                        break;
                    }
                }
                if (currentlyActive)
                {
                    foreach (var t in clickedButton.filterOption.Types)
                        activeTypes.Remove(t);
                }
                else
                {
                    foreach (var t in clickedButton.filterOption.Types)
                        activeTypes.Add(t);
                }
            }

            UpdateQuickFilterButtonsVisuals();
            UpdateTypeFilterVisuals();
            ScheduleRefreshDebounced(true);
        }

        /// <summary>
        /// Redraws one cell in place without a full refresh. The cell is found among active cells
        /// only, by reference equality between its click handler's slot and the given slot. An item
        /// scrolled out of view or filtered out is left alone, and the next RefreshUI draws it.
        /// </summary>
        public void UpdateSingleCell(CustomInventorySlot slot)
        {
            if (slot == null) return;
            if (!resourcePanel.activeSelf) return;

            ResourceCellView cell = null;
            DisplayItem displayItem = null;

            foreach (var c in cellPool)
            {
                if (!c.cellGo.activeSelf) continue;
                var handler = c.clickHandler;
                if (handler != null && handler.GetSlot() == slot)
                {
                    cell = c;
                    // Metadata comes from the cache, while Amount and Quality are read fresh from
                    // the slot.
                    var meta = GetItemMeta(slot.SharedName);
                    displayItem = new DisplayItem
                    {
                        Slot = slot,
                        SharedName = slot.SharedName,
                        Amount = slot.Stack,
                        Quality = slot.Quality,
                        LocalizedName = meta.localizedName,
                        Meta = meta
                    };
                    break;
                }
            }

            if (cell != null && displayItem != null)
            {
                UpdateCellContent(cell, displayItem);
            }
        }

        /// <summary>
        /// Lighter than UpdateSingleCell: it rewrites only the amount label of the matching visible
        /// cell, using the same rules as UpdateCellContent. An upgraded item shows its quality with
        /// a star, a stack above one shows its count, and a single item shows nothing.
        /// </summary>
        public void UpdateSlotAmount(CustomInventorySlot slot)
        {
            if (slot == null) return;
            if (!resourcePanel.activeSelf) return;
            foreach (var cell in cellPool)
            {
                if (!cell.cellGo.activeSelf) continue;
                var handler = cell.clickHandler;
                if (handler != null && handler.GetSlot() == slot)
                {
                    if (cell.amountText != null)
                    {
                        string newAmount = "";
                        if (slot.Quality > 1)
                            newAmount = $"{slot.Quality}★";
                        else if (slot.Stack > 1)
                            newAmount = slot.Stack.ToString();

                        // Must stay in step with UpdateCellContent. The prioritized item gets an
                        // orange marker: a count of 25 becomes a white 25 followed by the marker,
                        // and a single item shows only the marker.
                        if (PrioritizedItemForCooking == slot.SharedName)
                        {
                            if (string.IsNullOrEmpty(newAmount))
                                newAmount = "<color=#FF8C00>🍖</color>";
                            else
                                newAmount = "<color=#FFFFFF>" + newAmount + "</color> <color=#FF8C00>🍖</color>";
                        }

                        cell.amountText.text = newAmount;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Recomputes every button's highlight from activeTypes alone, so the result is correct
        /// however the set was changed. All is lit only for an empty set. Any other button is lit
        /// only when all of its types are in the set, and a button with no types is never lit.
        /// </summary>
        private void UpdateQuickFilterButtonsVisuals()
        {
            foreach (var button in quickFilterButtons)
            {
                bool isActive;
                if (button.filterOption.IsAll)
                {
                    isActive = activeTypes.Count == 0;
                }
                else
                {
                    if (button.filterOption.Types.Length == 0)
                    {
                        isActive = false;
                    }
                    else
                    {
                        isActive = true;
                        foreach (var t in button.filterOption.Types)
                        {
                            if (!activeTypes.Contains(t))
                            {
                                isActive = false;
                                break;
                            }
                        }
                    }
                }

                button.isActive = isActive;

                Color bgColor = isActive ? GUIManager.Instance.ValheimOrange : Color.white;
                button.background.color = bgColor;

                // The trigger returns to its normal colour when hover ends, so that colour is
                // updated together with the background.
                if (button.tooltipTrigger != null)
                {
                    button.tooltipTrigger.UpdateNormalColor(bgColor);
                    button.tooltipTrigger.SetActive(isActive);
                }
            }
        }

        /// <summary>
        /// Reads panel position, scale and scroll sensitivity from the mod's config entries. It
        /// does nothing before the panel exists, and it can be called again later to apply changed
        /// values to the live panel.
        /// </summary>
        public void ApplyConfigSettings()
        {
            if (resourcePanel == null) return;
            
            var panelRect = resourcePanel.GetComponent<RectTransform>();
            float xPos = ResourceInventoryMod.PanelPositionX.Value;
            float yPos = ResourceInventoryMod.PanelPositionY.Value;
            panelRect.anchoredPosition = new Vector2(xPos, yPos);
            
            float scale = ResourceInventoryMod.PanelScale.Value;
            panelRect.localScale = Vector3.one * scale;
            if (scrollRect != null)
            {
                scrollRect.scrollSensitivity = ResourceInventoryMod.ScrollSensitivity.Value;
            }
        }

        /// <summary>
        /// Drops the slots that the save manager reports as invalid, a check that needs a loaded
        /// ObjectDB. While the item list is missing or empty, it only records that validation is
        /// pending. A refresh runs only when something was removed; going from 40 slots to 37, for
        /// example, logs three removals.
        /// </summary>
        public void ValidateSlotsWhenReady()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                _needsValidation = true;
                return;
            }

            int before = inventorySlots.Count;
            // Replaces the list with a filtered copy rather than removing entries in place.
            inventorySlots = inventorySlots.Where(slot => ResourceInventorySaveManager.IsSlotValid(slot)).ToList();
            int after = inventorySlots.Count;

            if (before != after)
            {
                Debug.Log($"[ResourceUI] Validated slots: removed {before - after} invalid items");
                OnResourcesChanged();
            }

            _needsValidation = false;
        }

        /// <summary>
        /// Hands the slots, each passed through Clone, to the save manager with Version 2. This is
        /// the same shape that GetSaveData returns.
        /// </summary>
        public void ForceSave()
        {
            var data = new ResourceInventoryData
            {
                Slots = inventorySlots.Select(s => s.Clone()).ToList(),
                Version = 2
            };
            ResourceInventorySaveManager.Save(data);
        }

        /// <summary>
        /// The tooltip controller is parented to the GUI root, not the panel, so it is destroyed
        /// separately. Pooled cells and filter buttons went with the panel, so their lists are
        /// emptied.
        /// </summary>
        public void Cleanup()
        {
            // The runner is either a component of the panel or was moved under it in CreateUI, so
            // it is destroyed with the panel; uiRunner is dropped at the end to match.
            if (resourcePanel != null)
            {
                UnityEngine.Object.Destroy(resourcePanel);
                resourcePanel = null;
            }          
            if (ResourceUI.Instance == this)
            {
                ResourceUI.Instance = null;
            }
            isCreated = false;
            cellPool.Clear();
            quickFilterButtons.Clear();
            // The prefab lookup cache is kept. Only per-item metadata is rebuilt after the next
            // CreateUI.
            itemMetaCache.Clear();            
            if (tooltipController != null)
            {
                UnityEngine.Object.Destroy(tooltipController.gameObject);
                tooltipController = null;
            }
            uiRunner = null;
        }

        /// <summary>
        /// Defines ten filter groups, the first being All with no types, and resets the active set
        /// to empty. The groups' type lists do not overlap, so each type belongs to at most one
        /// button. Items whose type appears in no group, such as None, show only when no filter is
        /// active.
        /// </summary>
        private void InitFilterOptions()
        {
            typeOptions.Clear();
            activeTypes.Clear();

            typeOptions.Add(new TypeFilterOption { Display = "All", IsAll = true, Types = Array.Empty<ItemDrop.ItemData.ItemType>() });
            typeOptions.Add(new TypeFilterOption { Display = "Weapons", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Attach_Atgeir } });
            typeOptions.Add(new TypeFilterOption { Display = "Armor", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Hands, ItemDrop.ItemData.ItemType.Trinket, ItemDrop.ItemData.ItemType.Torch } });
            typeOptions.Add(new TypeFilterOption { Display = "Ammo", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Ammo, ItemDrop.ItemData.ItemType.AmmoNonEquipable } });
            typeOptions.Add(new TypeFilterOption { Display = "Consumable", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Consumable } });
            typeOptions.Add(new TypeFilterOption { Display = "Material", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Material, ItemDrop.ItemData.ItemType.Misc } });
            typeOptions.Add(new TypeFilterOption { Display = "Tools", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Shoulder } });
            typeOptions.Add(new TypeFilterOption { Display = "Trophy", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Trophy } });
            typeOptions.Add(new TypeFilterOption { Display = "Fish", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Fish } });
            typeOptions.Add(new TypeFilterOption { Display = "Customization", IsAll = false, Types = new[] { ItemDrop.ItemData.ItemType.Customization } });
        }

        /// <summary>
        /// A value type: the copies made in CreateFilterButton are separate from the entries in
        /// typeOptions, although they refer to the same Types arrays.
        /// </summary>
        private struct TypeFilterOption
        {
            public string Display;
            public bool IsAll;
            public ItemDrop.ItemData.ItemType[] Types;
        }

        public bool IsSlotValid(CustomInventorySlot slot)
        {
            return ResourceInventorySaveManager.IsSlotValid(slot);
        }

        private void UpdateTypeFilterVisuals()
        {
            UpdateQuickFilterButtonsVisuals();
        }

        /// <summary>
        /// False before the field exists. Hide uses this to stay open while the user is typing a
        /// search.
        /// </summary>
        public bool IsSearchFieldFocused()
        {
            if (searchInputField == null) return false;
            return searchInputField.isFocused;
        }

        /// <summary>
        /// Stores a picked-up item. A non-unique item merges into the first non-unique slot with
        /// the same shared name. A unique item, or a non-unique one with no match, gets a new slot
        /// and is registered with the player as a known item. The grid refreshes only while
        /// visible. If any cooking station in the scene accepts the item, the cooking priority is
        /// checked again.
        /// </summary>
        public void AddItemFromPickup(ItemDrop.ItemData item)
        {
            if (item == null) return;
            EnsureCreated();
            ModLog.Info($"AddItemFromPickup: {item.m_shared?.m_name} x{item.m_stack} (slots before={inventorySlots?.Count ?? -1})");
            var newSlot = CustomInventorySlot.FromItemData(item);
            if (newSlot == null)
            {
                ModLog.Warn("AddItemFromPickup: CustomInventorySlot.FromItemData returned null for " + item.m_shared?.m_name);
                return;
            }

            // This merge has no max stack limit, unlike AddItemBySharedName, so the single
            // matching slot simply grows; adding 80 to a slot of 950 leaves one slot of 1030.
            if (!newSlot.IsUnique)
            {
                foreach (var existing in inventorySlots)
                {
                    if (!existing.IsUnique && existing.SharedName == newSlot.SharedName)
                    {
                        existing.Stack += newSlot.Stack;
                        ModLog.Info($"AddItemFromPickup: stacked into {existing.SharedName}, now {existing.Stack}");

                        if (resourcePanel != null && resourcePanel.activeSelf)
                        {
                            OnResourcesChanged();
                        }
                        if (IsItemCookableCached(newSlot.SharedName))
                        {
                            CheckAndRestorePriority();
                        }
                        return;
                    }
                }
            }

            inventorySlots.Add(newSlot);
            ModLog.Info($"AddItemFromPickup: new slot {newSlot.SharedName} x{newSlot.Stack} (slots now={inventorySlots.Count})");

            // AddKnownItem is wrapped so that a failure there is only logged and does not undo the
            // slot that was already added.
            try
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.AddKnownItem(item);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ResourceUI] AddKnownItem failed: {ex.Message}");
            }

            if (resourcePanel != null && resourcePanel.activeSelf)
            {
                OnResourcesChanged();
            }
            
            if (IsItemCookableCached(newSlot.SharedName))
            {
                CheckAndRestorePriority();
            }
        }

        /// <summary>
        /// Uses the cookable set that is cached for five seconds, so a station placed moments ago
        /// may not count yet.
        /// </summary>
        private bool IsItemCookableCached(string sharedName)
        {
            var cookableItems = GetCookableItemsCached();
            return cookableItems.Contains(sharedName);
        }

        private HashSet<string> _cachedCookableItems;
        private float _lastCookableItemsUpdate = 0f;
        private const float COOKABLE_ITEMS_CACHE_TIME = 5f;

        /// <summary>
        /// Collects the shared names of all input items in m_conversion across every CookingStation
        /// currently loaded in the scene, and reuses that set for five seconds of game time. Only
        /// stations present when the set is built contribute to it.
        /// </summary>
        private HashSet<string> GetCookableItemsCached()
        {
            if (_cachedCookableItems != null && Time.time - _lastCookableItemsUpdate < COOKABLE_ITEMS_CACHE_TIME)
                return _cachedCookableItems;

            _cachedCookableItems = new HashSet<string>();
            var stations = UnityEngine.Object.FindObjectsOfType<CookingStation>();
            foreach (var station in stations)
            {
                foreach (var conv in station.m_conversion)
                {
                    if (conv.m_from?.m_itemData?.m_shared?.m_name != null)
                    {
                        _cachedCookableItems.Add(conv.m_from.m_itemData.m_shared.m_name);
                    }
                }
            }
            _lastCookableItemsUpdate = Time.time;
            return _cachedCookableItems;
        }

        /// <summary>
        /// Keeps the current priority as long as some slot of that name still has a positive stack.
        /// Otherwise it picks the first cookable item in slot order and announces it at the top
        /// left; the priority becomes null when nothing cookable is stocked. It always finishes
        /// with OnResourcesChanged, so the marker moves in the grid if the panel is open.
        /// </summary>
        public void CheckAndRestorePriority()
        {
            if (!string.IsNullOrEmpty(PrioritizedItemForCooking))
            {
                foreach (var slot in inventorySlots)
                {
                    if (slot.SharedName == PrioritizedItemForCooking && slot.Stack > 0)
                        return;
                }
            }
                    
            string nextCookable = FindNextCookableItemCached();
            PrioritizedItemForCooking = nextCookable;
            
            if (!string.IsNullOrEmpty(nextCookable))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Prioritized for cooking: " + GetLocalizedName(nextCookable));
            }
                    
            OnResourcesChanged();
        }

        /// <summary>
        /// Static, so it is shared by every ResourceUI instance. It holds a shared item name, or
        /// null when nothing is prioritized. Cell labels and tooltips compare it against each
        /// slot's shared name.
        /// </summary>
        public static string PrioritizedItemForCooking = null;

        /// <summary>
        /// The same lookup as IsItemCookableCached, except that it answers false while ObjectDB is
        /// not loaded.
        /// </summary>
        public bool IsItemCookable(string sharedName)
        {
            if (ObjectDB.instance == null) return false;
            var cookableItems = GetCookableItemsCached();
            return cookableItems.Contains(sharedName);
        }

        /// <summary>
        /// Asks the station, through its non-public IsItemAllowed(string) method called via
        /// Harmony's Traverse, whether it accepts the item. The check uses a prefab name: the
        /// slot's own, or, when that is empty, the one resolved from the shared name. It returns
        /// false when the item is not stocked or no prefab name can be found.
        /// </summary>
        public bool IsItemValidForStation(string sharedName, CookingStation station)
        {
            var slot = GetSlotByName(sharedName);
            if (slot == null || slot.Stack <= 0) return false;

            string prefabNameToCheck = slot.PrefabName;
            if (string.IsNullOrEmpty(prefabNameToCheck))
            {
                var itemPrefab = GetPrefabBySharedNamePublic(sharedName);
                if (itemPrefab != null) prefabNameToCheck = itemPrefab.name;
            }

            if (string.IsNullOrEmpty(prefabNameToCheck))
                return false;

            return Traverse.Create(station).Method("IsItemAllowed", new Type[] { typeof(string) }).GetValue<bool>(prefabNameToCheck);
        }

        /// <summary>
        /// Applies the same test as IsItemValidForStation to each stocked slot in list order, and
        /// returns the first accepted shared name, or null.
        /// </summary>
        public string FindFirstValidItemForStation(CookingStation station)
        {
            foreach (var slot in inventorySlots)
            {
                if (slot.Stack <= 0) continue;
                
                string prefabNameToCheck = slot.PrefabName;
                if (string.IsNullOrEmpty(prefabNameToCheck))
                {
                    var itemPrefab = GetPrefabBySharedNamePublic(slot.SharedName);
                    if (itemPrefab != null) prefabNameToCheck = itemPrefab.name;
                }

                if (string.IsNullOrEmpty(prefabNameToCheck))
                    continue;

                if (Traverse.Create(station).Method("IsItemAllowed", new Type[] { typeof(string) }).GetValue<bool>(prefabNameToCheck))
                {
                    return slot.SharedName;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first match in list order; later slots with the same name, such as upgraded
        /// copies, are not considered.
        /// </summary>
        private CustomInventorySlot GetSlotByName(string sharedName)
        {
            foreach (var slot in inventorySlots)
            {
                if (slot.SharedName == sharedName)
                    return slot;
            }
            return null;
        }

        /// <summary>
        /// Public access to the lookup that caches its result for one second.
        /// </summary>
        public string FindNextCookableItem()
        {
            return FindNextCookableItemCached();
        }

        private HashSet<string> GetCookableItems()
        {
            return GetCookableItemsCached();
        }

        private string _cachedNextCookableItem;
        private float _lastNextCookableUpdate = 0f;

        /// <summary>
        /// Returns the first stocked cookable item in slot order. A found name is reused for up to
        /// one second of game time. A null result is not cached, so an empty search runs again on
        /// the next call.
        /// </summary>
        private string FindNextCookableItemCached()
        {
            if (_cachedNextCookableItem != null && Time.time - _lastNextCookableUpdate < 1f)
                return _cachedNextCookableItem;

            var cookableItems = GetCookableItemsCached();
            foreach (var slot in inventorySlots)
            {
                if (slot.Stack > 0 && cookableItems.Contains(slot.SharedName))
                {
                    _cachedNextCookableItem = slot.SharedName;
                    _lastNextCookableUpdate = Time.time;
                    return slot.SharedName;
                }
            }
            _cachedNextCookableItem = null;
            return null;
        }

        private bool MatchesTypeFilter(ItemDrop.ItemData.ItemType itemType)
        {
            if (activeTypes.Count == 0)
                return true;
            return activeTypes.Contains(itemType);
        }
        /// <summary>
        /// Builds the scrollbar and links it to scrollRect, so it must run after the ScrollRect
        /// exists. BottomToTop makes a value of 1 the top, which matches the
        /// verticalNormalizedPosition of 1 that RefreshUI uses to reset to the top.
        /// </summary>
        private void SetupVerticalScrollbar()
        {
            var scrollbarObject = new GameObject("ResourceScrollbar",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            scrollbarObject.transform.SetParent(resourcePanel.transform, false);

            RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0.03f);
            scrollbarRect.anchorMax = new Vector2(1f, 0.84f);
            scrollbarRect.pivot = new Vector2(2f, 0.5f);
            scrollbarRect.sizeDelta = new Vector2(10f, 0f);
            scrollbarRect.anchoredPosition = new Vector2(0f, 0f);

            Image scrollbarBg = scrollbarObject.GetComponent<Image>();
            scrollbarBg.color = new Color(0f, 0f, 0f, 0.25f);
            scrollbarBg.raycastTarget = true;
            scrollbarBg.sprite = GUIManager.Instance.GetSprite("UISprite");
            scrollbarBg.type = Image.Type.Sliced;

            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleObject.transform.SetParent(scrollbarObject.transform, false);
            RectTransform handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.anchorMin = new Vector2(0f, 0.9f);
            handleRect.anchorMax = new Vector2(0.5f, 0.1f);
            handleRect.pivot = new Vector2(0.5f, 0f);
            handleRect.sizeDelta = new Vector2(-10f, 0f);
            handleRect.anchoredPosition = Vector2.zero;
            handleRect.offsetMin = new Vector2(0f, 0f);
            handleRect.offsetMax = new Vector2(0f, 0f);
            Image handleImg = handleObject.GetComponent<Image>();
            handleImg.color = new Color(0.6f, 0.34f, 0f, 0.75f);
            handleImg.raycastTarget = false;
            handleImg.sprite = GUIManager.Instance.GetSprite("UISprite");
            handleImg.type = Image.Type.Sliced;

            scrollbar.handleRect = handleRect;

            scrollRect.verticalScrollbar = scrollbar;
        }

        /// <summary>
        /// Builds the search box: a TMP input field with a masked viewport for the text and
        /// placeholder, and a small clear button on its right. The viewport's right inset of 38
        /// leaves room for that 24-unit button placed 8 units from the edge.
        /// </summary>
        private TMP_InputField CreateSearchField(Transform parent)
        {
            var fieldObj = new GameObject("SearchInputField", typeof(RectTransform), typeof(Image));
            fieldObj.transform.SetParent(parent, false);

            RectTransform fieldRect = fieldObj.GetComponent<RectTransform>();
            fieldRect.anchorMin = new Vector2(0.5f, 1f);
            fieldRect.anchorMax = new Vector2(0.4f, 1f);
            fieldRect.pivot = new Vector2(0.7f, 1f);
            fieldRect.sizeDelta = new Vector2(430f, 40f);
            fieldRect.anchoredPosition = new Vector2(120f, -72f);

            Image fieldImage = fieldObj.GetComponent<Image>();
            fieldImage.sprite = GUIManager.Instance.GetSprite("text_field");
            fieldImage.type = Image.Type.Sliced;
            fieldImage.color = Color.white;
            fieldImage.raycastTarget = true;

            TMP_InputField inputField = fieldObj.AddComponent<TMP_InputField>();
            inputField.targetGraphic = fieldImage;
            inputField.lineType = TMP_InputField.LineType.SingleLine;
            inputField.contentType = TMP_InputField.ContentType.Standard;
            inputField.caretWidth = 2;
            inputField.customCaretColor = true;
            inputField.caretColor = Color.white;
            inputField.selectionColor = new Color(1f, 0.65f, 0.1f, 0.35f);
            // Each edit goes through OnSearchValueChanged, which debounces the refresh.
            inputField.onValueChanged.AddListener(OnSearchValueChanged);

            var viewportObj = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewportObj.transform.SetParent(fieldObj.transform, false);
            RectTransform viewportRect = viewportObj.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(10f, 6f);
            viewportRect.offsetMax = new Vector2(-38f, -6f);
            Image viewportImage = viewportObj.GetComponent<Image>();
            viewportImage.color = new Color(1f, 1f, 1f, 0f);
            viewportImage.raycastTarget = false;
            inputField.textViewport = viewportRect;

            TextMeshProUGUI textComponent = ResourceTMPHelper.CreateText("Text", viewportObj.transform);
            RectTransform textRect = textComponent.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            textComponent.fontSize = 18f;
            textComponent.color = Color.white;
            textComponent.alignment = TextAlignmentOptions.MidlineLeft;
            textComponent.enableWordWrapping = false;
            textComponent.overflowMode = TextOverflowModes.Ellipsis;
            textComponent.margin = new Vector4(4f, 0f, 0f, 0f);
            textComponent.raycastTarget = false;

            TextMeshProUGUI placeholderText = ResourceTMPHelper.CreateText("Placeholder", viewportObj.transform);
            RectTransform placeholderRect = placeholderText.rectTransform;
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = Vector2.zero;
            placeholderRect.offsetMax = Vector2.zero;
            placeholderText.text = "Search...";
            placeholderText.fontSize = 18f;
            placeholderText.color = new Color(0.65f, 0.65f, 0.65f, 0.85f);
            placeholderText.alignment = TextAlignmentOptions.MidlineLeft;
            placeholderText.enableWordWrapping = false;
            placeholderText.overflowMode = TextOverflowModes.Ellipsis;
            placeholderText.margin = new Vector4(4f, 0f, 0f, 0f);
            placeholderText.raycastTarget = false;

            inputField.textComponent = textComponent;
            inputField.placeholder = placeholderText;
            // Restores the current query without firing onValueChanged, so building the field does
            // not trigger a refresh.
            inputField.SetTextWithoutNotify(searchQuery);

            var clearObj = new GameObject("ClearButton", typeof(RectTransform), typeof(Image), typeof(Button));
            clearObj.transform.SetParent(fieldObj.transform, false);
            RectTransform clearRect = clearObj.GetComponent<RectTransform>();
            clearRect.anchorMin = new Vector2(1f, 0.5f);
            clearRect.anchorMax = new Vector2(1f, 0.5f);
            clearRect.pivot = new Vector2(1f, 0.5f);
            clearRect.sizeDelta = new Vector2(24f, 24f);
            clearRect.anchoredPosition = new Vector2(-8f, 0f);

            Image clearImage = clearObj.GetComponent<Image>();
            clearImage.color = new Color(0f, 0f, 0f, 0.25f);
            clearImage.raycastTarget = true;
            searchClearButton = clearObj.GetComponent<Button>();
            searchClearButton.targetGraphic = clearImage;
            searchClearButton.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = searchClearButton.colors;
            colors.normalColor = new Color(1f, 1f, 1f, 1f);      // Normal = white
            colors.highlightedColor = new Color(1f, 1f, 1f, 1f); // Hover = white (без изменений)
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f); // Нажатие = немного сереет
            colors.selectedColor = new Color(1f, 1f, 1f, 1f);     // Selected = white
            colors.disabledColor = new Color(1f, 1f, 1f, 0.5f);
            searchClearButton.colors = colors;
            searchClearButton.onClick.AddListener(ClearSearch);

            TextMeshProUGUI clearText = ResourceTMPHelper.CreateText("Text", clearObj.transform);
            RectTransform clearTextRect = clearText.rectTransform;
            clearTextRect.anchorMin = Vector2.zero;
            clearTextRect.anchorMax = Vector2.one;
            clearTextRect.offsetMin = Vector2.zero;
            clearTextRect.offsetMax = Vector2.zero;
            clearText.text = "X";
            clearText.fontSize = 16f;
            clearText.alignment = TextAlignmentOptions.Center;
            clearText.color = GUIManager.Instance.ValheimOrange;
            clearText.enableWordWrapping = false;
            clearText.raycastTarget = false;
            
            // Hides the clear button when the restored query is empty.
            UpdateSearchClearButtonVisibility();

            // While the field is selected, Jotunn's GUIManager blocks game input so that typed
            // keys do not reach the game controls; deselecting the field releases the block.
            inputField.onSelect.AddListener((string text) => {
                GUIManager.BlockInput(true);
            });
            inputField.onDeselect.AddListener((string text) => {
                GUIManager.BlockInput(false);
            });

            return inputField;
        }

        private void OnSearchValueChanged(string value)
        {
            // Null is treated as an empty query.
            searchQuery = value ?? string.Empty;
            UpdateSearchClearButtonVisibility();
            ScheduleRefreshDebounced(true);
        }

        /// <summary>
        /// Restarts a 0.25-second timer on every call, so only the last call in a burst refreshes.
        /// Typing five letters 0.1 s apart refreshes once, 0.25 s after the fifth letter. Without a
        /// runner, the request is dropped.
        /// </summary>
        private void ScheduleRefreshDebounced(bool resetScroll)
        {
            if (uiRunner == null) return;
            if (searchRefreshCoroutine != null) uiRunner.StopCoroutine(searchRefreshCoroutine);
            searchRefreshCoroutine = uiRunner.StartCoroutine(RefreshDebouncedRoutine(resetScroll));
        }

        private IEnumerator RefreshDebouncedRoutine(bool resetScroll)
        {
            yield return new WaitForSeconds(SearchDebounceSeconds);
            // The panel may have been hidden or destroyed during the wait, in which case the
            // refresh is skipped.
            if (resourcePanel == null || !resourcePanel.activeSelf) yield break;
            RefreshUI(resetScroll);
        }

        private void UpdateSearchClearButtonVisibility()
        {
            if (searchClearButton != null)
                searchClearButton.gameObject.SetActive(!string.IsNullOrEmpty(searchQuery));
        }

        /// <summary>
        /// The entry point for store changes. It refreshes only while the panel is visible, because
        /// Show or Toggle refresh the panel anyway when they open it.
        /// </summary>
        public void OnResourcesChanged(bool resetScroll = false)
        {
            if (resourcePanel != null && resourcePanel.activeSelf)
            {
                RefreshUI(resetScroll);
            }
        }

        /// <summary>
        /// Unlike typing, clearing refreshes at once and scrolls back to the top, without waiting
        /// for the debounce.
        /// </summary>
        private void ClearSearch()
        {
            if (searchInputField == null) return;
            searchInputField.SetTextWithoutNotify(string.Empty);
            searchQuery = string.Empty;
            UpdateSearchClearButtonVisibility();
            RefreshUI(true);
        }

        private IEnumerator FocusSearchFieldDelayed()
        {
            yield return null;
            yield return null;
            if (searchInputField == null || !resourcePanel.activeSelf) yield break;

            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(searchInputField.gameObject);
            }
            searchInputField.ActivateInputField();
            searchInputField.Select();
            searchInputField.caretPosition = searchInputField.text?.Length ?? 0;
        }

        /// <summary>
        /// An empty or whitespace-only query matches everything. Otherwise the trimmed query must
        /// appear, ignoring case, in the localized name or in the raw shared name; "  iron "
        /// matches any item whose localized name contains "Iron".
        /// </summary>
        private bool MatchesSearch(string itemName, string localizedName)
        {
            if (string.IsNullOrWhiteSpace(searchQuery))
                return true;

            string query = searchQuery.Trim();
            if (string.IsNullOrEmpty(query))
                return true;

            if (ContainsIgnoreCase(localizedName, query))
                return true;

            if (ContainsIgnoreCase(itemName, query))
                return true;

            return false;
        }

        private bool ContainsIgnoreCase(string source, string value)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value))
                return false;

            // Uses an ordinal comparison, so matching does not depend on the current culture.
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the UI now if the Jotunn front GUI exists. If it does not, it creates a runner
        /// object that survives scene loads and starts RetryCreateUI on it. Each call made before
        /// the GUI appears starts another retry; once one of them succeeds, the others reach
        /// CreateUI's isCreated check and return.
        /// </summary>
        public void EnsureCreated()
        {
            if (isCreated) return;
            
            if (GUIManager.CustomGUIFront == null)
            {
                Debug.LogWarning("[ResourceUI] CustomGUIFront is null, will retry later");

                ModLog.Warn("EnsureCreated: Jotunn GUIManager.CustomGUIFront == null, UI creation postponed");
                if (uiRunner == null)
                {
                    var go = new GameObject("ResourceUIRunner");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    uiRunner = go.AddComponent<ResourceUIRunner>();
                }
                
                uiRunner.StartCoroutine(RetryCreateUI());
                return;
            }

            CreateUI();
        }

        /// <summary>
        /// Polls every 0.2 seconds for up to 50 attempts, so it gives up after about 10 seconds, as
        /// the error message states.
        /// </summary>
        private IEnumerator RetryCreateUI()
        {
            int attempts = 0;
            while (GUIManager.CustomGUIFront == null && attempts < 50)
            {
                yield return new WaitForSeconds(0.2f);
                attempts++;
            }
            
            if (GUIManager.CustomGUIFront != null)
            {
                Debug.Log("[ResourceUI] CustomGUIFront ready, creating UI");
                CreateUI();
            }
            else
            {
                Debug.LogError("[ResourceUI] CustomGUIFront still null after 10 seconds!");
            }
        }
        /// <summary>
        /// Builds the same data as ForceSave but returns it instead of saving it.
        /// </summary>
        public ResourceInventoryData GetSaveData()
        {
            return new ResourceInventoryData
            {
                Slots = inventorySlots.Select(s => s.Clone()).ToList(),
                Version = 2
            };
        }
        /// <summary>
        /// Resolves a shared item name to its prefab. Hits come straight from the cache. The first
        /// miss triggers a one-time scan of ObjectDB's items that keeps the first prefab for each
        /// name, and later misses return null without scanning again. A null or empty name, or a
        /// missing ObjectDB, returns null.
        /// </summary>
        private GameObject GetPrefabBySharedName(string sharedName)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(sharedName)) return null;

            if (prefabBySharedCache.TryGetValue(sharedName, out var cached))
                return cached;

            if (!prefabCacheBuilt)
            {
                prefabCacheBuilt = true;
                prefabBySharedCache.Clear();
                var items = ObjectDB.instance.m_items;
                if (items == null) return null;
                foreach (var item in items)
                {
                    if (item == null) continue;
                    var itemDrop = item.GetComponent<ItemDrop>();
                    var shared = itemDrop?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    var name = shared.m_name;
                    if (!string.IsNullOrEmpty(name) && !prefabBySharedCache.ContainsKey(name))
                        prefabBySharedCache[name] = item;
                }
            }

            prefabBySharedCache.TryGetValue(sharedName, out cached);
            return cached;
        }

        public GameObject GetPrefabBySharedNamePublic(string sharedName)
        {
            return GetPrefabBySharedName(sharedName);
        }

        /// <summary>
        /// Makes sure the UI exists, then adds through AddItemBySharedName, which respects max
        /// stack sizes.
        /// </summary>
        public void AddTestItem(string itemName, int amount)
        {
            EnsureCreated();
            AddItemBySharedName(itemName, amount);
        }

        /// <summary>
        /// Adds an amount while respecting the item's max stack. For plain quality, it first tops
        /// up existing plain slots of that name, then puts the rest into new slots of at most
        /// maxStack each. With a max of 50, an existing slot of 40 and 75 added: 10 fill that slot
        /// to 50, and the remaining 65 become new slots of 50 and 15. A durability that is still
        /// not positive after the prefab lookup is stored as 100.
        /// </summary>
        private void AddItemBySharedName(string sharedName, int amount, int quality = 1, float durability = -1f)
        {
            var prefab = GetPrefabBySharedNamePublic(sharedName);
            // A name that does not resolve still produces slots, using the shared name as the
            // prefab name.
            string prefabName = prefab?.name ?? sharedName;
            int maxStack = GetMaxStackSize(sharedName);

            if (durability < 0 && prefab != null)
            {
                var itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData != null)
                    durability = itemDrop.m_itemData.m_shared.m_maxDurability;
            }

            int remaining = amount;

            if (quality <= 1)
            {
                foreach (var slot in inventorySlots)
                {
                    if (slot.SharedName == sharedName && slot.Quality <= 1 && slot.CrafterID == 0 && slot.Stack < maxStack)
                    {
                        int space = Mathf.Min(remaining, maxStack - slot.Stack);
                        if (space > 0)
                        {
                            slot.Stack += space;
                            remaining -= space;
                            if (remaining <= 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            while (remaining > 0)
            {
                int chunk = Mathf.Min(remaining, maxStack);
                inventorySlots.Add(new CustomInventorySlot
                {
                    PrefabName = prefabName,
                    SharedName = sharedName,
                    Stack = chunk,
                    Quality = quality,
                    Durability = durability > 0 ? durability : 100f
                });
                remaining -= chunk;
            }

            OnResourcesChanged();
        }

        /// <summary>
        /// Falls back to 100 when the shared name does not resolve to a prefab with shared data.
        /// </summary>
        private int GetMaxStackSize(string sharedName)
        {
            var prefab = GetPrefabBySharedNamePublic(sharedName);
            if (prefab != null)
            {
                var itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData?.m_shared != null)
                    return itemDrop.m_itemData.m_shared.m_maxStackSize;
            }
            return 100;
        }

        /// <summary>
        /// The type comes from cached metadata, so an item that does not resolve (type None) never
        /// counts as consumable.
        /// </summary>
        public bool IsConsumableSlot(CustomInventorySlot slot)
        {
            if (slot == null) return false;
            var meta = GetItemMeta(slot.SharedName);
            return meta.itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        /// <summary>
        /// Consumes one unit straight from the store. A one-unit copy is first placed in the
        /// player's real inventory, because the game's ConsumeItem takes an inventory and an item
        /// in it; if consumption fails, that unit is removed again. The stored stack drops by one
        /// only after success. An emptied slot is removed with a full refresh; otherwise only the
        /// amount label is updated.
        /// </summary>
        public void UseItemFromCustom(CustomInventorySlot slot)
        {
            if (slot == null || slot.Stack <= 0) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            if (!IsConsumableSlot(slot))
            {                
                return;
            }

            var itemData = slot.ToItemData();
            if (itemData == null) return;

            var inventory = player.GetInventory();
            if (inventory == null) return;

            // Only one unit is handed over, whatever the size of the stored stack.
            itemData.m_stack = 1;

            if (!player.CanConsumeItem(itemData, true))
            {                
                return;
            }

            if (!inventory.AddItem(itemData))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return;
            }

            bool consumed = player.ConsumeItem(inventory, itemData, true);
            if (!consumed)
            {                
                inventory.RemoveItem(itemData, 1);
                return;
            }

            slot.Stack--;
            if (slot.Stack <= 0)
            {
                inventorySlots.Remove(slot);
                OnResourcesChanged();
            }
            else
            {
                UpdateSlotAmount(slot);
            }
            ModLog.Info($"UseItemFromCustom: used {slot.SharedName}, left {slot.Stack}");
        }
        /// <summary>
        /// Moves an amount to the player's inventory, and only if the slot holds at least that
        /// much. Items that cannot stack, or that are upgraded or crafted, are sent as a single
        /// item carrying the full amount once CanAddItem approves. Plain stackable items are split
        /// up as described in the else branch. The store is reduced only by what actually arrived,
        /// followed by a refresh and a message.
        /// </summary>
        public void MoveItemToInventory(CustomInventorySlot slot, int amount)
        {
            if (Player.m_localPlayer == null) return;
            if (amount <= 0 || slot == null) return;
            if (slot.Stack < amount) return;

            var inventory = Player.m_localPlayer.GetInventory();
            if (inventory == null) return;

            int maxStack = GetMaxStackSize(slot.SharedName);

            if (maxStack <= 1 || slot.Quality > 1 || slot.CrafterID != 0)
            {
                var item = slot.ToItemData();
                if (item == null) return;
                item.m_stack = amount;

                if (!inventory.CanAddItem(item, amount))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_noroom");
                    return;
                }

                if (inventory.AddItem(item))
                {
                    slot.Stack -= amount;
                    if (slot.Stack <= 0) 
                        inventorySlots.Remove(slot);


                    OnResourcesChanged();

                    string name = GetLocalizedName(slot.SharedName);
                    string quality = slot.Quality > 1 ? $" [{slot.Quality}★]" : "";
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"Moved: {name}{quality} x{amount}");
                }
            }
            else
            {
                // First fills partial inventory stacks of the same name, then needs ceil(rest ÷
                // maxStack) empty slots. With maxStack 50, 120 to move and existing stacks of 30
                // and 45: 25 fit on top, and the other 95 need two empty slots, ending as stacks
                // of 50, 50, 50 and 45. If there are too few empty slots, nothing moves.
                var existingSlots = new List<ItemDrop.ItemData>();
                int totalAvailableSpace = 0;

                foreach (var item in inventory.GetAllItems())
                {
                    if (item.m_shared.m_name == slot.SharedName && item.m_stack < maxStack)
                    {
                        existingSlots.Add(item);
                        totalAvailableSpace += (maxStack - item.m_stack);
                    }
                }

                int remaining = amount;
                int toStackInExisting = Mathf.Min(remaining, totalAvailableSpace);
                remaining -= toStackInExisting;

                int neededNewSlots = Mathf.CeilToInt((float)remaining / maxStack);
                int emptySlots = inventory.GetEmptySlots();

                if (neededNewSlots > emptySlots)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_noroom");
                    return;
                }

                int leftToMove = amount;
                int currentlyMoved = 0;

                foreach (var existingSlot in existingSlots)
                {
                    if (leftToMove <= 0)
                        break;

                    int slotSpace = maxStack - existingSlot.m_stack;
                    int spaceToUse = Mathf.Min(leftToMove, slotSpace);

                    if (spaceToUse > 0)
                    {
                        existingSlot.m_stack += spaceToUse;
                        leftToMove -= spaceToUse;
                        currentlyMoved += spaceToUse;
                        // The stacks were changed by writing m_stack directly, so the inventory's
                        // non-public Changed method is invoked through Traverse to make the game
                        // notice.
                        Traverse.Create(inventory).Method("Changed").GetValue();
                    }
                }

                while (leftToMove > 0)
                {
                    int chunkSize = Mathf.Min(leftToMove, maxStack);
                    var item = slot.ToItemData();
                    if (item == null) break;
                    item.m_stack = chunkSize;

                    if (inventory.AddItem(item))
                    {
                        leftToMove -= chunkSize;
                        currentlyMoved += chunkSize;
                    }
                    else
                        break;
                }

                // Only the amount that really went in is taken from the slot, so if AddItem fails
                // partway, the rest stays in the store.
                if (currentlyMoved > 0)
                {
                    slot.Stack -= currentlyMoved;
                    if (slot.Stack <= 0)
                        inventorySlots.Remove(slot);

                    OnResourcesChanged();
                    string name = GetLocalizedName(slot.SharedName);
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"Moved: {name} x{currentlyMoved}");
                }
            }
        }

        /// <summary>
        /// The same two-path transfer as MoveItemToInventory, but into the container currently open
        /// in the game's inventory screen, read from InventoryGui's non-public m_currentContainer
        /// field. It returns true only when something moved, and false with nothing changed when no
        /// container is open or it has no room. It refreshes through RefreshUI directly rather than
        /// through OnResourcesChanged.
        /// </summary>
        public bool MoveItemToContainer(CustomInventorySlot slot, int amount)
        {
            if (Player.m_localPlayer == null) return false;
            if (amount <= 0 || slot == null) return false;
            if (slot.Stack < amount) return false;
            if (InventoryGui.instance == null) return false;

            Container currentContainer = Traverse.Create(InventoryGui.instance).Field("m_currentContainer").GetValue<Container>();
            if (currentContainer == null) return false;

            Inventory containerInventory = currentContainer.GetInventory();
            if (containerInventory == null) return false;

            int maxStack = GetMaxStackSize(slot.SharedName);

            if (maxStack <= 1 || slot.Quality > 1 || slot.CrafterID != 0)
            {
                var item = slot.ToItemData();
                if (item == null) return false;
                item.m_stack = amount;

                if (!containerInventory.CanAddItem(item, amount))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_noroom");
                    return false;
                }

                if (containerInventory.AddItem(item))
                {
                    slot.Stack -= amount;
                    if (slot.Stack <= 0)
                        inventorySlots.Remove(slot);

                    RefreshUI(false);
                    return true;
                }
            }
            else
            {
                var existingSlots = new List<ItemDrop.ItemData>();
                int totalAvailableSpace = 0;

                foreach (var item in containerInventory.GetAllItems())
                {
                    if (item.m_shared.m_name == slot.SharedName && item.m_stack < maxStack)
                    {
                        existingSlots.Add(item);
                        totalAvailableSpace += (maxStack - item.m_stack);
                    }
                }

                int remaining = amount;
                int toStackInExisting = Mathf.Min(remaining, totalAvailableSpace);
                remaining -= toStackInExisting;

                int neededNewSlots = Mathf.CeilToInt((float)remaining / maxStack);
                int emptySlots = containerInventory.GetEmptySlots();

                if (neededNewSlots > emptySlots)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_noroom");
                    return false;
                }

                int leftToMove = amount;
                int currentlyMoved = 0;

                foreach (var existingSlot in existingSlots)
                {
                    if (leftToMove <= 0)
                        break;

                    int slotSpace = maxStack - existingSlot.m_stack;
                    int spaceToUse = Mathf.Min(leftToMove, slotSpace);

                    if (spaceToUse > 0)
                    {
                        existingSlot.m_stack += spaceToUse;
                        leftToMove -= spaceToUse;
                        currentlyMoved += spaceToUse;
                        Traverse.Create(containerInventory).Method("Changed").GetValue();
                    }
                }

                while (leftToMove > 0)
                {
                    int chunkSize = Mathf.Min(leftToMove, maxStack);
                    var item = slot.ToItemData();
                    if (item == null) break;
                    item.m_stack = chunkSize;

                    if (containerInventory.AddItem(item))
                    {
                        leftToMove -= chunkSize;
                        currentlyMoved += chunkSize;
                    }
                    else
                        break;
                }

                if (currentlyMoved > 0)
                {
                    slot.Stack -= currentlyMoved;
                    if (slot.Stack <= 0)
                        inventorySlots.Remove(slot);

                    RefreshUI(false);
                    string name = GetLocalizedName(slot.SharedName);
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"Moved to container: {name} x{currentlyMoved}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the first plain slot (quality 1 or lower) of the given name and moves up to the
        /// requested amount, clamped to that slot's stack; asking for 500 from a stack of 120 moves
        /// 120.
        /// </summary>
        public void MoveItemToInventory(string itemName, int amount, bool showMessage = true)
        {
            if (Player.m_localPlayer == null) return;
            if (amount <= 0) return;            

            CustomInventorySlot foundSlot = null;
            foreach (var slot in inventorySlots)
            {
                if (slot.SharedName == itemName && slot.Quality <= 1)
                {
                    foundSlot = slot;
                    break;
                }
            }

            if (foundSlot == null)
            {
                return;
            }
            
            int toMove = Mathf.Min(amount, foundSlot.Stack);            
            MoveItemToInventory(foundSlot, toMove);
        }
        public void MoveItemToInventory(string itemName, int amount)
        {
            MoveItemToInventory(itemName, amount, true);
        }

        /// <summary>
        /// Only one quantity dialog is open at a time: an existing one is closed before the new one
        /// opens.
        /// </summary>
        public void ShowMoveAmountDialog(CustomInventorySlot slot, int maxAmount)
        {
            if (MoveAmountDialog.Current != null)
                MoveAmountDialog.Current.Close();
            MoveAmountDialog.CreateForSlot(GUIManager.CustomGUIFront.transform, slot, maxAmount, this);
        }

        /// <summary>
        /// Returns the text unchanged while Localization is not loaded, and returns empty for null
        /// or empty input.
        /// </summary>
        private string LocalizeSafe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return Localization.instance != null ? Localization.instance.Localize(value) : value;
        }

        /// <summary>
        /// Builds and caches display data per shared name. The prefab is looked up first by shared
        /// name and then, as a fallback, by prefab name through ObjectDB.GetItemPrefab. The icon is
        /// the first of the item's icons, and the tooltip falls back to the localized name when
        /// GetTooltip throws or yields nothing. When ObjectDB is missing, the fallback entry is
        /// cached as well and stays until Cleanup clears the cache.
        /// </summary>
        private ItemMeta GetItemMeta(string itemName)
        {
            if (itemMetaCache.TryGetValue(itemName, out var cached))
                return cached;

            var meta = new ItemMeta { localizedName = itemName, icon = null, baseTooltip = itemName, itemType = ItemDrop.ItemData.ItemType.None };

            if (ObjectDB.instance != null)
            {
                GameObject prefab = GetPrefabBySharedName(itemName);
                if (prefab == null)
                    prefab = ObjectDB.instance.GetItemPrefab(itemName);
                if (prefab != null)
                {
                    ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData != null)
                    {
                        var data = itemDrop.m_itemData;
                        if (data.m_shared != null)
                        {
                            meta.localizedName = LocalizeSafe(data.m_shared.m_name);
                            if (data.m_shared.m_icons != null && data.m_shared.m_icons.Length > 0)
                                meta.icon = data.m_shared.m_icons[0];
                            meta.itemType = data.m_shared.m_itemType;
                        }

                        try
                        {
                            string rawTooltip = data.GetTooltip(-1);
                            meta.baseTooltip = LocalizeSafe(rawTooltip);
                            if (string.IsNullOrEmpty(meta.baseTooltip))
                                meta.baseTooltip = meta.localizedName;
                        }
                        catch
                        {
                            meta.baseTooltip = meta.localizedName;
                        }
                    }
                }
            }

            itemMetaCache[itemName] = meta;
            return meta;
        }

        /// <summary>
        /// Builds the tooltip from an item created from the slot itself. It falls back to the
        /// cached prefab tooltip when the player or ObjectDB is missing, when the slot cannot be
        /// converted, or when building the tooltip throws.
        /// </summary>
        private string GetTooltipForSlot(CustomInventorySlot slot)
        {
            if (slot == null) return string.Empty;

            if (ObjectDB.instance == null || Player.m_localPlayer == null)
            {
                var basicMeta = GetItemMeta(slot.SharedName);
                return basicMeta.baseTooltip;
            }

            try
            {
                var itemData = slot.ToItemData();
                if (itemData == null)
                {
                    var basicMeta = GetItemMeta(slot.SharedName);
                    return basicMeta.baseTooltip;
                }

                string rawTooltip = itemData.GetTooltip(-1);
                return LocalizeSafe(rawTooltip);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ResourceUI] GetTooltipForSlot error for {slot.SharedName}: {ex.Message}");
                var basicMeta = GetItemMeta(slot.SharedName);
                return basicMeta.baseTooltip;
            }
        }

        /// <summary>
        /// Uses the same two-step prefab lookup as GetItemMeta, but without caching; a name that
        /// does not resolve is returned as given.
        /// </summary>
        public string GetLocalizedName(string itemName)
        {
            if (ObjectDB.instance == null)
                return itemName;

            GameObject prefab = GetPrefabBySharedName(itemName);
            if (prefab == null)
                prefab = ObjectDB.instance.GetItemPrefab(itemName);

            if (prefab != null)
            {
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                {
                    return LocalizeSafe(itemDrop.m_itemData.m_shared.m_name);
                }
            }

            return itemName;
        }

        private float GetMaxDurability(string sharedName, int quality)
        {
            var prefab = GetPrefabBySharedNamePublic(sharedName);
            if (prefab != null)
            {
                var itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData != null)
                    return itemDrop.m_itemData.GetMaxDurability(quality);
            }
            return 100f;
        }

        /// <summary>
        /// Rebuilds the visible grid from the store. It remembers which slot was hovered, builds
        /// display items, filters them by search text and type, and sorts by localized name and
        /// then by quality descending. It then sizes the content and binds pooled cells. When all
        /// rows fit, one cell is used per item; otherwise only the rows near the scroll position
        /// are bound. Finally the hover highlight is moved onto whichever cell now shows the
        /// remembered slot.
        /// </summary>
        private void RefreshUI(bool resetScroll)
        {
            if (isDragging) return;
            // Pooled cells receive new slots during the refresh, so what must be remembered is the
            // hovered slot, not the hovered cell.
            hoveredSlotBeforeRefresh = null;
            if (resourcePanel.activeSelf)
            {
                foreach (var cell in cellPool)
                {
                    if (cell.cellGo.activeSelf && cell.trigger != null && cell.trigger.IsHovered())
                    {
                        hoveredSlotBeforeRefresh = cell.clickHandler?.GetSlot();
                        break;
                    }
                }
            }
            if (contentRect == null || viewportRect == null || scrollRect == null) return;

            var displayItems = new List<DisplayItem>();
            foreach (var slot in inventorySlots)
            {
                var meta = GetItemMeta(slot.SharedName);
                displayItems.Add(new DisplayItem
                {
                    Slot = slot,
                    SharedName = slot.SharedName,
                    Amount = slot.Stack,
                    Quality = slot.Quality,
                    LocalizedName = meta.localizedName,
                    Meta = meta
                });
            }

            var filteredItems = displayItems
                .Where(x => MatchesSearch(x.SharedName, x.LocalizedName))
                .Where(x => MatchesTypeFilter(x.Meta.itemType))
                .OrderBy(x => x.LocalizedName)
                .ThenByDescending(x => x.Quality)
                .ToList();

            // The empty message appears only for a search with no hits; a type filter alone that
            // matches nothing just shows an empty grid.
            bool noResults = !string.IsNullOrWhiteSpace(searchQuery) && filteredItems.Count == 0;
            if (emptyResultText != null) emptyResultText.gameObject.SetActive(noResults);

            int itemCount = filteredItems.Count;
            // Content height is both paddings plus rows × 80 minus the last gap. For example, 100
            // items give 13 rows and 20 + 13 × 80 − 10 = 1050 units.
            int totalRows = itemCount == 0 ? 0 : Mathf.CeilToInt(itemCount / (float)Columns);
            float rowHeight = CellSize.y + Spacing.y;
            float totalHeight = PaddingTop + PaddingBottom;
            if (totalRows > 0)
            {
                totalHeight += totalRows * rowHeight - Spacing.y;
            }

            contentRect.sizeDelta = new Vector2(contentRect.sizeDelta.x, totalHeight);
            // Set after the content is resized, so 1 means the top of the new height.
            if (resetScroll) scrollRect.verticalNormalizedPosition = 1f;

            if (itemCount == 0)
            {
                for (int i = 0; i < cellPool.Count; i++)
                    cellPool[i].cellGo.SetActive(false);
                return;
            }

            // Kept at least 1 so the later divisions stay finite before the viewport has been laid
            // out.
            float viewportHeight = Mathf.Max(1f, viewportRect.rect.height);
            bool canSeeAll = totalHeight <= viewportHeight;

            if (canSeeAll)
            {
                EnsureCellCount(itemCount);

                for (int i = 0; i < cellPool.Count; i++)
                {
                    if (i < itemCount)
                        cellPool[i].cellGo.SetActive(true);
                    else
                        cellPool[i].cellGo.SetActive(false);
                }

                for (int i = 0; i < itemCount; i++)
                {
                    DisplayItem item = filteredItems[i];
                    var cellView = cellPool[i];

                    int row = i / Columns;
                    int col = i % Columns;

                    float x = PaddingLeft + col * (CellSize.x + Spacing.x);
                    float y = -(PaddingTop + row * rowHeight);

                    cellView.rect.anchoredPosition = new Vector2(x, y);
                    UpdateCellContent(cellView, item);
                }
            }
            else
            {
                // Binds rows from the first row at the scroll position through that row plus the
                // visible row count plus two spare rows. Take 100 items and a 655-unit viewport:
                // visibleRows is ceil(655 ÷ 80) + 2 = 11, and the scroll range is 1050 − 655 =
                // 395. At the top, rows 0 to 11 are bound, which is 96 cells. At the bottom, 395 ÷
                // 80 gives first row 4 and last row min(12, 15) = 12, so items 32 to 99 are bound,
                // which is 68 cells.
                int visibleRows = Mathf.CeilToInt(viewportHeight / rowHeight) + 2;
                float scrollable = totalHeight - viewportHeight;
                // ScrollRect uses 1 for the top, so the value is flipped to get the fraction
                // scrolled down from the top.
                float normalized = 1f - scrollRect.verticalNormalizedPosition;
                float scrolled = normalized * (totalHeight - viewportHeight);
                int firstRow = Mathf.FloorToInt(scrolled / rowHeight);
                firstRow = Mathf.Clamp(firstRow, 0, totalRows - 1);

                int lastRow = Mathf.Min(totalRows - 1, firstRow + visibleRows);

                int startIndex = firstRow * Columns;
                int endExclusive = Mathf.Min(itemCount, (lastRow + 1) * Columns);
                int visibleCount = endExclusive - startIndex;

                EnsureCellCount(visibleCount);

                int cellIndex = 0;
                for (; cellIndex < cellPool.Count; cellIndex++)
                {
                    if (cellIndex < visibleCount)
                        cellPool[cellIndex].cellGo.SetActive(true);
                    else
                        cellPool[cellIndex].cellGo.SetActive(false);
                }

                for (int idxInChunk = 0; idxInChunk < visibleCount; idxInChunk++)
                {
                    int absoluteIndex = startIndex + idxInChunk;
                    if (absoluteIndex >= itemCount) continue;

                    DisplayItem item = filteredItems[absoluteIndex];
                    // The pool index restarts at 0 on each refresh, so cell 0 always shows the
                    // first item of the first bound row, wherever that falls in the list.
                    var cellView = cellPool[idxInChunk];

                    int row = absoluteIndex / Columns;
                    int col = absoluteIndex % Columns;

                    float x = PaddingLeft + col * (CellSize.x + Spacing.x);
                    float y = -(PaddingTop + row * rowHeight);

                    cellView.rect.anchoredPosition = new Vector2(x, y);
                    UpdateCellContent(cellView, item);
                }
            }

            // Forces a layout pass so the rebound cells are in place before the hover state is
            // applied again.
            Canvas.ForceUpdateCanvases();
            // Only the first active cell bound to the remembered slot gets its hover state and the
            // trigger's hover colour back.
            if (hoveredSlotBeforeRefresh != null && resourcePanel.activeSelf)
            {
                foreach (var cell in cellPool)
                {
                    if (cell.cellGo.activeSelf && cell.clickHandler?.GetSlot() == hoveredSlotBeforeRefresh)
                    {
                        cell.trigger.ForceHover();
                        if (cell.bgImage != null && cell.trigger != null)
                        {
                            cell.bgImage.color = cell.trigger.GetHoverColor();
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing every trigger's hover first means RefreshUI finds no hovered cell, so no hover
        /// is restored after the rebind that scrolling causes.
        /// </summary>
        private void OnScrollValueChanged(Vector2 value)
        {
            foreach (var cell in cellPool)
            {
                if (cell.trigger != null && cell.trigger.IsHovered())
                {
                    cell.trigger.ResetHover();
                }
            }
            hoveredSlotBeforeRefresh = null;
            RefreshUI(false);
        }

        private CustomInventorySlot hoveredSlotBeforeRefresh;


        /// <summary>
        /// Binds one pooled cell to one item: its icon, amount label, rarity colours, tooltip text,
        /// and the slot used by the click and drop handlers. Each of these is overwritten, so
        /// nothing from the cell's previous item carries over.
        /// </summary>
        private void UpdateCellContent(ResourceCellView cell, DisplayItem item)
        {
            // Update icon
            if (cell.iconImg != null) cell.iconImg.sprite = item.Meta.icon;        

            if (cell.amountText != null)
            {
                // Сначала формируем строку количества
                string amountStr = "";
                if (item.Quality > 1)
                    amountStr = $"{item.Quality}★";
                else if (item.Amount > 1)
                    amountStr = item.Amount.ToString();
                
                cell.amountText.color = Color.white;

                if (PrioritizedItemForCooking == item.Slot.SharedName)
                {
                    if (string.IsNullOrEmpty(amountStr))                    
                        amountStr = "<color=#FF8C00>🍖</color>";                    
                    else                    
                        amountStr = "<color=#FFFFFF>" + amountStr + "</color> <color=#FF8C00>🍖</color>";
                    
                    cell.amountText.text = amountStr;
                }
                else
                {
                    cell.amountText.text = amountStr;
                }
            }

            // An item with a rarity gets a background tinted at 25 % alpha and an outline in its
            // colour. Other items go back to the faint default background and grey outline that
            // CreateResourceCellView starts with.
            Color rarityColor = item.Slot.GetRarityColor();
            
            if (cell.bgImage != null)
            {
                if (!string.IsNullOrEmpty(item.Slot.Rarity))
                    cell.bgImage.color = new Color(rarityColor.r, rarityColor.g, rarityColor.b, 0.25f);
                else
                    cell.bgImage.color = new Color(0f, 0f, 0f, 0.04f);
                
                if (cell.trigger != null)
                {
                    // This becomes the colour the trigger returns to after hover.
                    cell.trigger.UpdateNormalColor(cell.bgImage.color);
                }
            }
            
            if (cell.outline != null)
            {
                if (!string.IsNullOrEmpty(item.Slot.Rarity))
                    cell.outline.effectColor = rarityColor;
                else
                    cell.outline.effectColor = new Color(0.4f, 0.4f, 0.45f, 1f);
            }

            string tooltipTitle = item.LocalizedName;
            if (item.Quality > 1) tooltipTitle += $" [{item.Quality}★]";
            
            if (!string.IsNullOrEmpty(item.Slot.Rarity))
            {
                // Wraps the title in the rarity colour as TextMeshPro rich text.
                tooltipTitle = "<color=#" + ColorUtility.ToHtmlStringRGB(rarityColor) + ">" + tooltipTitle + "</color>";
            }

            string tooltipBody;
            try
            {
                tooltipBody = GetTooltipForSlot(item.Slot);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ResourceUI] Error getting tooltip for {item.SharedName}: {ex.Message}");
                tooltipBody = item.Meta.baseTooltip;
            }

            // Items that can be stacked list the select-quantity and drop-all hints; other items
            // list only drop-one. The move-to-container, Delete and cooking lines that follow
            // apply to every item.
            bool canStack = item.Slot.CanDoStackOperations();
            string hotkeyMove = FormatHotkey(ResourceInventoryMod.HotkeyMoveOne.Value);
            string hotkeySelect = FormatHotkey(ResourceInventoryMod.HotkeySelectQuantity.Value);
            string hotkeyDropOne = FormatHotkey(ResourceInventoryMod.HotkeyDropOne.Value);
            string hotkeyDropAll = FormatHotkey(ResourceInventoryMod.HotkeyDropAll.Value);            
            string hotkeyMoveToContainer = FormatHotkey(ResourceInventoryMod.HotkeyQuickMoveToContainer.Value);
            string hotkeyPrioritize = FormatHotkey(ResourceInventoryMod.HotkeyPrioritizeItem.Value);

            tooltipBody += "\n\n<color=#A0A0A0>" + hotkeyMove + " - move 1 piece to inventory</color>";
                        
            if (canStack)
            {
                tooltipBody += "\n<color=#A0A0A0>" + hotkeySelect + " - select quantity</color>";
                tooltipBody += "\n<color=#A0A0A0>" + hotkeyDropOne + " - drop 1 piece</color>";
                tooltipBody += "\n<color=#A0A0A0>" + hotkeyDropAll + " - drop all stack</color>";
            }
            else
            {
                tooltipBody += "\n<color=#A0A0A0>" + hotkeyDropOne + " - drop 1 piece</color>";
            }

            tooltipBody += "\n<color=#A0A0A0>" + hotkeyMoveToContainer + " - move all to container</color>";

            if (IsConsumableSlot(item.Slot))
            {
                string hotkeyUse = FormatHotkey(ResourceInventoryMod.HotkeyUseItem.Value);
                tooltipBody += "\n<color=#A0A0A0>" + hotkeyUse + " - use from InfinityInventory</color>";
            }

            tooltipBody += "\n<color=#FF6666>Delete - destroy item,stack</color>";
            if (PrioritizedItemForCooking == item.Slot.SharedName)
            {
                tooltipBody += "\n<color=#FFD700>★ Prioritized for cooking ★</color>";
            }
            else if (Instance != null && Instance.IsItemCookable(item.Slot.SharedName))
            {
                tooltipBody += "\n<color=#A0A0A0>Press " + hotkeyPrioritize + " to prioritize for cooking</color>";
            }

            cell.trigger?.SetTooltip(tooltipTitle, tooltipBody);
            cell.clickHandler?.SetSlot(item.Slot);
            cell.dropHandler?.SetSlot(item.Slot);
        }

        /// <summary>
        /// Turns a config shortcut into a short label, with modifiers first. Modifiers are detected
        /// by searching the shortcut's serialized text for Control, Shift and Alt. That text also
        /// contains the main key, so a lone LeftControl first gives "Ctrl+", and the trailing plus
        /// is then trimmed to "Ctrl". Control with F gives "Ctrl+F", mouse buttons become LMB, RMB
        /// and MMB, and an unset key gives "[Not set]".
        /// </summary>
        private string FormatHotkey(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
                return "[Not set]";
            
            string result = "";
            string keyStr = shortcut.Serialize();

            if (keyStr.Contains("Control")) result += "Ctrl+";
            if (keyStr.Contains("Shift")) result += "Shift+";
            if (keyStr.Contains("Alt")) result += "Alt+";

            switch (shortcut.MainKey)
            {
                case KeyCode.Mouse0: result += "LMB"; break;
                case KeyCode.Mouse1: result += "RMB"; break;
                case KeyCode.Mouse2: result += "MMB"; break;
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    if (!keyStr.Contains("Control")) result += "Ctrl";
                    else result = result.TrimEnd('+');
                    break;
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    if (!keyStr.Contains("Shift")) result += "Shift";
                    else result = result.TrimEnd('+');
                    break;
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    if (!keyStr.Contains("Alt")) result += "Alt";
                    else result = result.TrimEnd('+');
                    break;
                default:
                    result += shortcut.MainKey.ToString();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Grows the pool to at least count cells and never shrinks it. New cells start inactive
        /// under the content, and the caller activates the ones it uses.
        /// </summary>
        private void EnsureCellCount(int count)
        {
            while (cellPool.Count < count)
            {
                var cell = CreateResourceCellView();
                cell.cellGo.transform.SetParent(contentRect, false);
                cell.cellGo.SetActive(false);
                cellPool.Add(cell);
            }
        }

        /// <summary>
        /// Builds one cell: a background image that receives the pointer, an outline, an inset
        /// icon, an amount label at the bottom right, a hidden hover frame, and the tooltip, click
        /// and drop components. The handlers start with no item; UpdateCellContent binds them to a
        /// slot on every refresh.
        /// </summary>
        private ResourceCellView CreateResourceCellView()
        {
            var cellGo = new GameObject("Cell", typeof(RectTransform));
            RectTransform cellRect = cellGo.GetComponent<RectTransform>();
            cellRect.anchorMin = new Vector2(0, 1);
            cellRect.anchorMax = new Vector2(0, 1);
            cellRect.pivot = new Vector2(0, 1);
            cellRect.sizeDelta = CellSize;

            Image cellBg = cellGo.AddComponent<Image>();
            cellBg.color = new Color(0f, 0f, 0f, 0.04f);
            cellBg.raycastTarget = true;

            var outline = cellGo.AddComponent<Outline>();
            outline.effectColor = new Color(0.4f, 0.4f, 0.45f, 1f);
            outline.effectDistance = new Vector2(1, -1);

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(cellGo.transform, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(10, 10);
            iconRect.offsetMax = new Vector2(-10, -10);
            Image iconImg = iconGo.GetComponent<Image>();
            iconImg.preserveAspect = true;
            iconImg.raycastTarget = false;

            var amountBg = new GameObject("AmountBg", typeof(RectTransform), typeof(Image));
            amountBg.transform.SetParent(cellGo.transform, false);
            RectTransform amountBgRect = amountBg.GetComponent<RectTransform>();
            amountBgRect.anchorMin = new Vector2(1f, 0f);
            amountBgRect.anchorMax = new Vector2(1f, 0f);
            amountBgRect.pivot = new Vector2(1f, 0f);
            amountBgRect.sizeDelta = new Vector2(32f, 24f);
            amountBgRect.anchoredPosition = new Vector2(-5f, 5f);
            var amountBgImg = amountBg.GetComponent<Image>();
            amountBgImg.color = new Color(0f, 0f, 0f, 0f);
            amountBgImg.raycastTarget = false;

            TextMeshProUGUI amountText = ResourceTMPHelper.CreateText("AmountText", amountBg.transform);
            RectTransform amountRect = amountText.rectTransform;
            amountRect.anchorMin = Vector2.zero;
            amountRect.anchorMax = Vector2.one;
            amountRect.offsetMin = Vector2.zero;
            amountRect.offsetMax = Vector2.zero;
            amountText.text = "0";
            amountText.fontSize = 14;
            amountText.color = Color.white;
            amountText.alignment = TextAlignmentOptions.Center;
            amountText.enableWordWrapping = false;
            amountText.raycastTarget = false;
            // Rich text is needed for the coloured priority marker in the amount label.
            amountText.richText = true;

            var hoverSelectedGo = new GameObject("hoverSelected", typeof(RectTransform), typeof(Image));
            hoverSelectedGo.transform.SetParent(cellGo.transform, false);
            hoverSelectedGo.transform.SetAsLastSibling();
            var hoverRect = hoverSelectedGo.GetComponent<RectTransform>();
            hoverRect.anchorMin = Vector2.zero;
            hoverRect.anchorMax = Vector2.one;
            hoverRect.offsetMin = Vector2.zero;
            hoverRect.offsetMax = Vector2.zero;
            // Scaled to 1.5 so the frame reaches past the cell's edges; as the last child, it
            // draws on top. The tooltip trigger is given this image and shows it on hover.
            hoverRect.localScale = new Vector2(1.5f, 1.5f);
            var hoverImg = hoverSelectedGo.GetComponent<Image>();
            hoverImg.sprite = ResourceInventoryMod.EquippedSprite;
            hoverImg.type = Image.Type.Sliced;
            hoverImg.preserveAspect = false;
            hoverImg.raycastTarget = false;
            hoverImg.color = new Color(1f, 1f, 1f, 0.8f);
            hoverSelectedGo.SetActive(false);

            var trigger = cellGo.AddComponent<ResourceCellTooltipTrigger>();
            trigger.Init(tooltipController, "", "");
            trigger.SetHoverImage(hoverImg);

            ResourceCellClickHandler clickHandler = cellGo.AddComponent<ResourceCellClickHandler>();
            clickHandler.Init("", 0, this);

            ResourceDrop dropHandler = cellGo.AddComponent<ResourceDrop>();
            dropHandler.Init("", 0, this);

            return new ResourceCellView
            {
                cellGo = cellGo,
                rect = cellRect,
                iconImg = iconImg,
                amountText = amountText,
                trigger = trigger,
                clickHandler = clickHandler,
                dropHandler = dropHandler,
                bgImage = cellBg,
                outline = outline,
                hoverImage = hoverImg
            };
        }

        /// <summary>
        /// Flips visibility. Opening brings the panel in front of its siblings and refreshes with
        /// the scroll reset. Closing hides the item tooltip and drops the handle of any pending
        /// debounced refresh. Unlike Hide, it does not check whether the search field has focus.
        /// </summary>
        public void Toggle()
        {
            EnsureCreated();

            if (resourcePanel != null)
            {
                bool isActive = !resourcePanel.activeSelf;
                ModLog.Info($"Toggle: activeSelf was {resourcePanel.activeSelf}, setting to {isActive}");
                Debug.Log($"[ResourceUI] Toggle: activeSelf was {resourcePanel.activeSelf}, setting to {isActive}");
                resourcePanel.SetActive(isActive);
                if (!isActive)
                {
                    searchRefreshCoroutine = null;
                    tooltipController?.Hide(null);
                }
                else
                {
                    resourcePanel.transform.SetAsLastSibling();
                    RefreshUI(true);
                }
            }
        }

        public TMP_InputField GetSearchInputField()
        {
            return searchInputField;
        }

        /// <summary>
        /// Opens the panel, or keeps it open, and always refreshes; the scroll returns to the top
        /// only when the panel was hidden before. The filter highlights are recomputed from the
        /// current active set first.
        /// </summary>
        public void Show()
        {
            EnsureCreated();

            ModLog.Info($"Show: isCreated={isCreated}, panel={(resourcePanel == null ? "null" : resourcePanel.activeSelf.ToString())}");
            if (resourcePanel != null)
            {
                bool wasVisible = resourcePanel.activeSelf;
                if (!wasVisible)
                {
                    resourcePanel.SetActive(true);
                }
                resourcePanel.transform.SetAsLastSibling();
                UpdateQuickFilterButtonsVisuals();
                RefreshUI(!wasVisible);
            }
        }
        
        /// <summary>
        /// Runs a coroutine on the UI runner, creating a standalone runner that survives scene
        /// loads if none exists yet.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (uiRunner == null)
            {
                var go = new GameObject("ResourceUIRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                uiRunner = go.AddComponent<ResourceUIRunner>();
            }
            uiRunner.StartCoroutine(routine);
        }

        /// <summary>
        /// Does nothing while the search field has focus. Otherwise it clears hover on the visible
        /// cells, forgets the remembered hover slot, and hides both the panel and the item tooltip.
        /// </summary>
        public void Hide()
        {
            if (IsSearchFieldFocused())
            {                
                return;
            }

            if (resourcePanel != null && resourcePanel.activeSelf)
            {
                foreach (var cell in cellPool)
                {
                    if (cell.cellGo.activeSelf && cell.trigger != null)
                    {
                        cell.trigger.ResetHover();
                    }
                }
                hoveredSlotBeforeRefresh = null;
                resourcePanel.SetActive(false);
                tooltipController?.Hide(null);
            }
        }

        public bool IsVisible()
        {
            return resourcePanel != null && resourcePanel.activeSelf;
        }
    }
    public partial class ResourceUIRunner : MonoBehaviour { }
}
