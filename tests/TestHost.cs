using System.Collections.Generic;
using System.Linq;
using Example;
using Jotunn.Managers;
using UnityEngine;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>Harmony patches once per process: the plug-ins load once and every test shares
    /// them, one at a time.</summary>
    public sealed class BootFixture
    {
        /// <summary>The log lines written while the plug-ins loaded.</summary>
        public static List<string> BootLog { get; private set; }

        public BootFixture()
        {
            Debug.Echo = false;
            Host.LoadPlugins();
            BootLog = Debug.Lines.ToList();
        }
    }

    [CollectionDefinition("host", DisableParallelization = true)]
    public sealed class HostCollection : ICollectionFixture<BootFixture> { }

    /// <summary>Each test gets a fresh world: the store panel is reset as logout does, the game
    /// scene is loaded again and a new local player spawns with an empty store.</summary>
    [Collection("host")]
    public abstract class HostTest
    {
        protected readonly Player Player;
        protected readonly int LogStart;

        protected HostTest()
        {
            Input.ReleaseAll();
            // A runner left waiting for a GUI (kept across scene loads) would build an old
            // ResourceUI's panel in this world.
            foreach (var runner in Object.FindObjectsOfType<ResourceUIRunner>())
                if (runner.transform.parent == null) Object.Destroy(runner.gameObject);
            Engine.Step();
            ResourceInventoryMod.ResetUI();
            ResourceUI.PrioritizedItemForCooking = null;
            LogStart = Debug.Lines.Count;
            Player = Host.Start();
        }

        protected static ResourceUI UI => ResourceInventoryMod.ResourceUI;
        protected static List<CustomInventorySlot> Store => UI.inventorySlots;

        /// <summary>How many of an item (by shared name) the store holds.</summary>
        protected static int Stored(string shared) => Store.Where(s => s.SharedName == shared).Sum(s => s.Stack);

        /// <summary>How many of an item (by shared name) the bag itself holds.</summary>
        protected int InBag(string shared) =>
            Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == shared).Sum(i => i.m_stack);

        /// <summary>Log lines written since the test's world was made.</summary>
        protected List<string> Log => Debug.Lines.Skip(LogStart).ToList();

        protected static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.Step();
        }

        protected static void Wait(float seconds) => Engine.Run(seconds);

        protected static Vector2 Center(GameObject go)
        {
            var corners = new Vector3[4];
            ((RectTransform)go.transform).GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2f;
        }

        protected static void PointAt(Vector2 screen)
        {
            Input.SetMousePosition(screen);
            Frames();
        }

        /// <summary>A click as a player makes it: modifiers held, button down one frame, up the next.</summary>
        protected static void Click(Vector2 screen, KeyCode button = KeyCode.Mouse0, params KeyCode[] modifiers)
        {
            PointAt(screen);
            foreach (var m in modifiers) Input.SetKey(m, true);
            Input.SetKey(button, true);
            Frames();
            Input.SetKey(button, false);
            Frames();
            foreach (var m in modifiers) Input.SetKey(m, false);
            Frames();
        }

        protected static void Click(GameObject go, KeyCode button = KeyCode.Mouse0, params KeyCode[] modifiers) =>
            Click(Center(go), button, modifiers);

        /// <summary>A key pressed with modifiers held, over wherever the pointer is.</summary>
        protected static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            foreach (var m in modifiers) Input.SetKey(m, true);
            Input.SetKey(key, true);
            Frames();
            Input.SetKey(key, false);
            foreach (var m in modifiers) Input.SetKey(m, false);
            Frames();
        }

        protected static GameObject Panel => GUIManager.CustomGUIFront.transform.Find("ResourcePanelPelteTra")?.gameObject;

        /// <summary>The panel's active cells in display order.</summary>
        protected static List<GameObject> Cells() =>
            Panel.transform.Find("ResourceViewport/ResourceContent").Cast<Transform>()
                .Select(t => t.gameObject).Where(g => g.activeSelf)
                .OrderByDescending(g => ((RectTransform)g.transform).anchoredPosition.y)
                .ThenBy(g => ((RectTransform)g.transform).anchoredPosition.x).ToList();

        protected static string Amount(GameObject cell) =>
            cell.transform.Find("AmountBg/AmountText").GetComponent<TMPro.TextMeshProUGUI>().text;

        protected static CustomInventorySlot SlotOf(GameObject cell) => cell.GetComponent<ResourceCellClickHandler>().GetSlot();

        /// <summary>A ground item from the item database, at a point of the world.</summary>
        protected static ItemDrop SpawnGroundItem(string prefab, int stack, Vector3 position, int quality = 1)
        {
            var go = Object.Instantiate(ObjectDB.instance.GetItemPrefab(prefab), position, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = stack;
            drop.m_itemData.m_quality = quality;
            return drop;
        }

        /// <summary>An item of the database as the bag would hold it.</summary>
        protected static ItemDrop.ItemData NewItem(string prefab, int stack, int quality = 1)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            return item;
        }
    }
}
