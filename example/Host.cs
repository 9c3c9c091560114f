using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimResourceInventoryMod;

namespace Example
{
    /// <summary>
    /// The host's part, as BepInEx and the game play it around the plug-in: load Jotunn and then the
    /// plug-in, load the game scene (a few item prefabs in ObjectDB, the inventory GUI), spawn the
    /// local player and run frames until the store is loaded. Tests boot through the same code.
    /// </summary>
    public static class Host
    {
        /// <summary>Prefab name, shared name, display name, type, max stack, weight.</summary>
        public static readonly (string prefab, string shared, string display, ItemDrop.ItemData.ItemType type, int stack, float weight)[] Items =
        {
            ("Wood", "$item_wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Stone", "$item_stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("Coal", "$item_coal", "Coal", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ("CopperOre", "$item_copperore", "Copper ore", ItemDrop.ItemData.ItemType.Material, 30, 10f),
            ("Copper", "$item_copper", "Copper", ItemDrop.ItemData.ItemType.Material, 30, 12f),
            ("SwordIron", "$item_sword_iron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f),
            ("ArrowWood", "$item_arrow_wood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f),
            ("RawMeat", "$item_meat_raw", "Boar meat", ItemDrop.ItemData.ItemType.Material, 20, 1f),
            ("CookedMeat", "$item_meat_cooked", "Cooked boar meat", ItemDrop.ItemData.ItemType.Consumable, 20, 1f),
            ("Raspberry", "$item_raspberries", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
            ("MeadBaseTasty", "$item_mead_base_tasty", "Tasty mead base", ItemDrop.ItemData.ItemType.Material, 10, 1f),
            ("MeadTasty", "$item_mead_tasty", "Tasty mead", ItemDrop.ItemData.ItemType.Consumable, 10, 1f),
            ("Fireworks", "$item_fireworks", "Fireworks", ItemDrop.ItemData.ItemType.Material, 10, 0.5f),
            ("TrophyDeer", "$item_trophy_deer", "Deer trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 0.5f),
        };

        public static ResourceInventoryMod Plugin { get; private set; }
        public static GameObject Prefabs { get; private set; }

        /// <summary>BepInEx's part, once per process: Jotunn first, then the plug-in (its Awake runs).</summary>
        public static void LoadPlugins()
        {
            if (Plugin != null) return;
            Chainloader.LoadPlugins(typeof(ResourceInventoryMod), typeof(Jotunn.Main));
            Plugin = Chainloader.ManagerObject.GetComponent<ResourceInventoryMod>();
        }

        /// <summary>The game's part: the game scene (Jotunn makes its front canvas then), the item
        /// database and the inventory GUI.</summary>
        public static void LoadGameScene()
        {
            SceneManager.LoadScene("main");
            new GameObject("EventSystem", typeof(EventSystem));
            new GameObject("_ZNetScene", typeof(ZNetScene));
            new GameObject("_Game", typeof(Game));
            MakeItemPrefabs();
            var db = new GameObject("_ObjectDB");
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items.AddRange(Prefabs.transform.Cast<Transform>().Select(t => t.gameObject));
            db.SetActive(true);
            MakeInventoryGui();
        }

        private static void MakeItemPrefabs()
        {
            if (Prefabs != null) return;
            Prefabs = new GameObject("Prefabs");
            Prefabs.SetActive(false);
            Object.DontDestroyOnLoad(Prefabs);
            foreach (var item in Items)
            {
                Localization.instance.AddWord(item.shared, item.display);
                var go = new GameObject(item.prefab);
                go.transform.SetParent(Prefabs.transform, false);
                go.AddComponent<ZNetView>();
                var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = item.shared;
                shared.m_description = item.shared + "_description";
                shared.m_itemType = item.type;
                shared.m_maxStackSize = item.stack;
                shared.m_weight = item.weight;
                shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
                if (item.stack == 1)
                {
                    shared.m_useDurability = true;
                    shared.m_maxQuality = 4;
                }
                if (item.type == ItemDrop.ItemData.ItemType.Consumable) shared.m_food = 20f;
            }
            var sfx = new GameObject("sfx_gui_button");
            sfx.transform.SetParent(Prefabs.transform, false);
        }

        /// <summary>A game canvas with InventoryGui > root > Player (the bag's grid, top left) and
        /// Container (an open chest's grid, top right), clear of the store panel at the centre, and
        /// a close button that plays the GUI sound.</summary>
        private static void MakeInventoryGui()
        {
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var gui = Child("InventoryGui", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            gui.SetActive(false);
            var root = Child("root", gui.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var player = Child("Player", root.transform, Vector2.up, Vector2.up, new Vector2(305, -250), new Vector2(600, 320));
            player.AddComponent<Image>();
            Child("PlayerGrid", player.transform, Vector2.zero, Vector2.one, new Vector2(20, -20), new Vector2(-40, -40)).AddComponent<InventoryGrid>();
            var close = Child("Close", player.transform, Vector2.one, Vector2.one, new Vector2(-30, -30), new Vector2(40, 40));
            close.AddComponent<Image>();
            close.AddComponent<Button>();
            close.AddComponent<ButtonSfx>().m_sfxPrefab = Prefabs.transform.Find("sfx_gui_button").gameObject;
            var container = Child("Container", root.transform, Vector2.one, Vector2.one, new Vector2(-305, -250), new Vector2(400, 260));
            container.AddComponent<Image>();
            Child("ContainerGrid", container.transform, Vector2.zero, Vector2.one, new Vector2(20, -20), new Vector2(-40, -40)).AddComponent<InventoryGrid>();
            gui.AddComponent<InventoryGui>();
            gui.SetActive(true);
        }

        private static GameObject Child(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 sizeDelta)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = anchorMin == anchorMax ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = sizeDelta;
            return go;
        }

        /// <summary>The game's spawn: a local player (with a saved profile's custom data) that
        /// wakes and is told it spawned.</summary>
        public static Player SpawnPlayer(Dictionary<string, string> customData = null)
        {
            spawnLogStart = Debug.Lines.Count;
            var go = new GameObject("Player");
            go.SetActive(false);
            var player = go.AddComponent<Player>();
            if (customData != null) player.m_customData = new Dictionary<string, string>(customData);
            go.SetActive(true);
            player.SetLocalPlayer();
            player.OnSpawned(false);
            return player;
        }

        private static int spawnLogStart;

        /// <summary>Runs frames until the plug-in says, since the last spawn, that it loaded the
        /// store (or 15 s of game time); with the GUI and item database ready it says so at once.</summary>
        public static bool RunUntilStoreLoaded()
        {
            int start = spawnLogStart;
            for (int frame = 0; frame < 15 * 60; frame++)
            {
                Engine.Step();
                if (Debug.Lines.Skip(start).Any(l => l.Contains("valid slots into UI"))) return true;
            }
            return false;
        }

        /// <summary>The whole start: plug-ins, game scene, local player, store loaded.</summary>
        public static Player Start(Dictionary<string, string> customData = null)
        {
            LoadPlugins();
            LoadGameScene();
            var player = SpawnPlayer(customData);
            RunUntilStoreLoaded();
            return player;
        }
    }
}
