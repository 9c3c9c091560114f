// Stand-in for the game's inventory screen (not the real Valheim): InventoryGui shows and hides its
// "root" with the player's grid and an open container's grid; InventoryGrid lays out one
// InventoryElement per slot under the mouse like real slots (hover sets the slot's UITooltip, right
// click reaches InventoryGui.OnRightClickItem); Container holds a chest inventory.
// The host builds the hierarchy: InventoryGui object > "root" > "Player" (holding the player's
// InventoryGrid) and "Container" (holding the container's), then adds InventoryGui (or activates it);
// Awake finds the grids there and hides root until Show.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    private int m_width = 5;
    private int m_height = 3;

    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
}

public class UITooltip : MonoBehaviour
{
    // The last topic and text set (nothing is drawn).
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class InventoryElement : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
    public Vector2i Position;
    internal InventoryGrid m_grid;
    internal UITooltip m_tooltip;

    public RectTransform GetElementRectTransform() => GetComponent<RectTransform>();

    public void OnPointerEnter(PointerEventData eventData) => m_grid.OnHover(this);

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right) m_grid.OnRightClick(this);
        else if (eventData.button == PointerEventData.InputButton.Left) m_grid.OnLeftClick(this);
    }
}

public class InventoryGrid : MonoBehaviour
{
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private float m_elementSpace = 70f;
    private float m_elementSize = 64f;

    private Inventory m_inventory;
    private int m_builtWidth;
    private int m_builtHeight;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetItem(Vector2i pos) => m_inventory?.GetItemAt(pos.x, pos.y);

    // Shows an inventory: one element per slot from the grid's top-left corner, rebuilt only when the
    // inventory or its size changes; null clears the grid.
    internal void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        int w = inventory?.GetWidth() ?? 0, h = inventory?.GetHeight() ?? 0;
        if (inventory == m_inventory && w == m_builtWidth && h == m_builtHeight) return;
        m_inventory = inventory;
        m_builtWidth = w;
        m_builtHeight = h;
        foreach (var element in m_elements)
            if (element != null) Destroy(element.gameObject);
        m_elements.Clear();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                m_elements.Add(CreateElement(x, y));
    }

    private InventoryElement CreateElement(int x, int y)
    {
        var go = new GameObject($"Element ({x},{y})", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(m_elementSize, m_elementSize);
        rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
        go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        var element = go.AddComponent<InventoryElement>();
        element.Position = new Vector2i(x, y);
        element.m_grid = this;
        element.m_tooltip = go.AddComponent<UITooltip>();
        return element;
    }

    internal void OnHover(InventoryElement element)
    {
        var item = GetItem(element.Position);
        if (item != null) CreateItemTooltip(item, element.m_tooltip);
    }

    internal void OnRightClick(InventoryElement element)
    {
        var item = GetItem(element.Position);
        if (item != null) m_onRightClick?.Invoke(this, item, element.Position);
    }

    internal void OnLeftClick(InventoryElement element) => m_onSelected?.Invoke(this, GetItem(element.Position), element.Position);

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(Localization.instance.Localize(item.m_shared.m_name), Localization.instance.Localize(item.GetTooltip()));
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    [SerializeField] private InventoryGrid m_containerGrid;

    private GameObject m_root;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;

    private void Awake()
    {
        instance = this;
        var root = transform.Find("root");
        if (root == null) return;
        m_root = root.gameObject;
        var player = root.Find("Player");
        var container = root.Find("Container");
        if (m_playerGrid == null && player != null) m_playerGrid = player.GetComponentInChildren<InventoryGrid>(true);
        if (m_containerGrid == null && container != null) m_containerGrid = container.GetComponentInChildren<InventoryGrid>(true);
        foreach (var grid in new[] { m_playerGrid, m_containerGrid })
        {
            if (grid == null) continue;
            grid.m_onRightClick = OnRightClickItem;
            grid.m_onSelected = OnSelectedItem;
        }
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    // An item held in the hand is let go once it has left both inventories, as the game does.
    private void Update()
    {
        if (m_dragItem != null && !(Player.m_localPlayer?.GetInventory().ContainsItem(m_dragItem) ?? false)
            && !(m_currentContainer != null && m_currentContainer.GetInventory().ContainsItem(m_dragItem)))
            m_dragItem = null;
        UpdateGrids();
    }

    // Keeps the grids showing the bag and the open container.
    private void UpdateGrids()
    {
        if (!IsVisible()) return;
        if (m_playerGrid != null && Player.m_localPlayer != null)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        if (m_containerGrid != null)
            m_containerGrid.UpdateInventory(m_currentContainer != null ? m_currentContainer.GetInventory() : null, null, m_dragItem);
    }

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_root == null) return;
        m_root.SetActive(true);
        m_currentContainer = container;
        UpdateGrids();
    }

    public void Hide()
    {
        if (m_root == null) return;
        m_root.SetActive(false);
        m_currentContainer = null;
        m_dragItem = null;
        if (m_containerGrid != null) m_containerGrid.UpdateInventory(null, null, null);
    }

    // Vanilla right click uses the item: a consumable in the bag is eaten.
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item == null || player == null || grid.GetInventory() != player.GetInventory()) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) player.ConsumeItem(grid.GetInventory(), item);
    }

    // Left click takes an item into the hand; the next click puts it back.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) =>
        m_dragItem = m_dragItem == null ? item : null;
}
