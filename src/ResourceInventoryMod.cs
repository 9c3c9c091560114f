/*
 * This is the BepInEx plugin entry point. On Awake it loads an embedded sprite, binds the UI,
 * hotkey and system config entries, applies Harmony patches one class at a time, and creates the
 * shared ResourceUI. The config entries are static so other code can read them directly. Changes
 * to scale, position and scroll speed are passed to the UI through ApplyConfigSettings, but only
 * once the UI reports itself initialized. The clear-inventory setting works as a one-shot button:
 * switching it on empties the slots, saves, refreshes the UI and switches itself back off. Two
 * kinds of shortcut checks are offered: exact modifier matching on the serialized shortcut, and
 * thin wrappers over BepInEx's own matching.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class ResourceInventoryMod : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGUID = "peltetra.infinityinventory";
        public const string PluginName = "Infinity inventory";
        public const string PluginVersion = "1.6.8";

        /// <summary>
        /// Static so patches and handlers can reach the UI. ResetUI swaps in a new instance, so
        /// callers should re-read this field rather than keep an old reference.
        /// </summary>
        public static ResourceUI ResourceUI;

        // Конфигурация
        public static ConfigEntry<bool> AutoShowWithInventory;
        public static ConfigEntry<float> PanelPositionX;
        public static ConfigEntry<float> PanelPositionY;
        public static ConfigEntry<float> PanelScale;
        public static ConfigEntry<float> ScrollSensitivity;
        public static ConfigEntry<bool> ClearInventoryAction;

        // Вспомогательные данные
        private static Sprite _equippedSprite;

        /// <summary>
        /// Stays null when no embedded resource name contains "Equipped" or when the image fails to
        /// load, so users must handle null.
        /// </summary>
        public static Sprite EquippedSprite => _equippedSprite;

        public static ConfigEntry<KeyboardShortcut> HotkeyMoveOne;
        public static ConfigEntry<KeyboardShortcut> HotkeySelectQuantity;
        public static ConfigEntry<KeyboardShortcut> HotkeyDropOne;
        public static ConfigEntry<KeyboardShortcut> HotkeyDropAll;
        public static ConfigEntry<KeyboardShortcut> HotkeyQuickMoveAll;
        public static ConfigEntry<KeyboardShortcut> HotkeyQuickMoveQuantity;
        public static ConfigEntry<KeyboardShortcut> HotkeyQuickMoveToContainer;
        public static ConfigEntry<KeyboardShortcut> HotkeyPrioritizeItem;
        public static ConfigEntry<KeyboardShortcut> HotkeyUseItem;

        private Harmony _harmony;

        private void Awake()
        {
            LoadAssets();

            // Секция конфигурации
            AutoShowWithInventory = Config.Bind("UI Settings", "Auto Show With Inventory", false,
                "Automatically show the item panel when opening the inventory");

            // AcceptableValueRange makes BepInEx clamp this setting to between 0.5 and 2.0.
            PanelScale = Config.Bind("UI Settings", "Scale", 1.0f,
                new ConfigDescription("Scale of the item panel", new AcceptableValueRange<float>(0.5f, 2.0f)));

            PanelPositionX = Config.Bind("UI Settings", "Position X", 0f,
                "The X position of the panel relative to the center of the screen");

            PanelPositionY = Config.Bind("UI Settings", "Position Y", 0f,
                "The Y position of the panel relative to the center of the screen");

            ScrollSensitivity = Config.Bind("UI Settings", "Scroll Sensitivity", 500f,
                new ConfigDescription("Mouse wheel scroll speed (higher = faster)", new AcceptableValueRange<float>(50f, 2000f)));

            // Настраиваемые клавиши
            HotkeyMoveOne = Config.Bind("Hotkeys Infinity Inventory",
                "Move One Item", new KeyboardShortcut(KeyCode.Mouse1),
                "Move 1 piece from custom inventory to regular inventory");
            // Shares Mouse1 with HotkeyMoveOne and differs only by LeftShift. IsShortcutPressed
            // requires modifiers to match exactly, so Mouse1 with Shift held matches only this
            // entry, and Mouse1 alone matches only MoveOne.
            HotkeySelectQuantity = Config.Bind("Hotkeys Infinity Inventory",
                "Select Quantity", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftShift),
                "Open quantity dialog for stackable items");
            HotkeyDropOne = Config.Bind("Hotkeys Infinity Inventory",
                "Drop One Item", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftControl),
                "Drop 1 piece from custom inventory");
            HotkeyDropAll = Config.Bind("Hotkeys Infinity Inventory",
                "Drop All Items", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftShift),
                "Drop entire stack from custom inventory");
            HotkeyQuickMoveToContainer = Config.Bind("Hotkeys Infinity Inventory",
                "Quick Move To Container", new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl),
                "Instantly move entire stack from custom inventory to open container");
            HotkeyPrioritizeItem = Config.Bind("Hotkeys Infinity Inventory",
                "Prioritize Item for Cooking", new KeyboardShortcut(KeyCode.R),
                "Press this key while hovering an item to prioritize it for cooking");
            HotkeyUseItem = Config.Bind("Hotkeys Infinity Inventory",
                "Use Consumable", new KeyboardShortcut(KeyCode.Space),
                "Press this key while hovering a consumable item in InfinityInventory to eat/drink it directly from there");
            // Also on Mouse1, but with Ctrl, so exact modifier matching keeps it apart from
            // MoveOne and SelectQuantity.
            HotkeyQuickMoveAll = Config.Bind("Hotkeys regular inventory/container",
                "Move All Stack", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftControl),
                "Instantly move entire stack from regular inventory/container to custom inventory");
            HotkeyQuickMoveQuantity = Config.Bind("Hotkeys regular inventory/container",
                "Move Quantity", new KeyboardShortcut(KeyCode.X, KeyCode.LeftControl),
                "Open quantity dialog to move items from regular inventory/container to custom inventory");

            // Очистка кастомного инвентаря — однократное действие
            ClearInventoryAction = Config.Bind("System",
                "WARNING: Clear Inventory", false,
                "Attention! This feature cleans up your custom inventory of all items.");
            // Turns the checkbox into an action. See OnClearInventoryRequested for why resetting
            // it to false does not clear twice.
            ClearInventoryAction.SettingChanged += OnClearInventoryRequested;
            ModLog.DebugEnabled = Config.Bind("System",
                "Debug logging", false,
                "Пишет в BepInEx.LogOutput.log подробности работы мода (для диагностики проблем).");
            // These four handlers are removed again in OnDestroy, because the static entries would
            // otherwise keep pointing at this destroyed plugin.
            ScrollSensitivity.SettingChanged += OnSettingChanged;
            PanelScale.SettingChanged += OnSettingChanged;
            PanelPositionX.SettingChanged += OnSettingChanged;
            PanelPositionY.SettingChanged += OnSettingChanged;

            // Runs after binding, so the log shows the values loaded from the config file, not the
            // defaults.
            LogHotkeys();
            _harmony = new Harmony(PluginGUID);
            // Patching happens before ResourceUI is created, so patch code that reads the static
            // field may find it null until the next line runs.
            PatchAllClassesSafe();

            ResourceUI = new ResourceUI();
        }

        private void LogHotkeys()
        {
            ModLog.Info(
                $"Hotkey MoveOne={HotkeyMoveOne.Value} | SelectQuantity={HotkeySelectQuantity.Value} | " +
                $"DropOne={HotkeyDropOne.Value} | DropAll={HotkeyDropAll.Value} | " +
                $"QuickMoveAll(stack->custom)={HotkeyQuickMoveAll.Value} | QuickMoveQuantity={HotkeyQuickMoveQuantity.Value} | " +
                $"QuickMoveToContainer={HotkeyQuickMoveToContainer.Value} | PrioritizeItem={HotkeyPrioritizeItem.Value} | " +
                $"UseConsumable={HotkeyUseItem.Value}");
        }

        // Patch ВСЕ классы по отдельности - если один класс сломается с новой версией Jotunn,
        // остальные всё равно применятся.
        private void PatchAllClassesSafe()
        {
            var successCount = 0;
            // Walks every type in this assembly, including nested private patch classes such as
            // Game_Logout_Patch. Each one is handled in its own try block.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                try
                {
                    // Only types with Harmony attributes: on any other type the class processor
                    // would run a method named Cleanup or Prepare (ResourceUI.Cleanup) as a hook.
                    if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                    var processor = _harmony.CreateClassProcessor(type);
                    if (processor == null) continue;

                    // Patch returns the methods it patched. A class counts as a success only when
                    // that list is non-empty.
                    var patched = processor.Patch();
                    if (patched != null && patched.Count > 0)
                    {
                        successCount++;
                    }
                }
                catch (Exception e)
                {
                    // A class that throws is logged and skipped, and the loop goes on with the
                    // remaining types.
                    Logger.LogError($"Не удалось применить Harmony-патчи для {type.FullName}: {e}");
                }
            }

            Logger.LogInfo($"Harmony: патчи применены для {successCount} классов");
        }

        private void LoadAssets()
        {
            var assembly = typeof(ResourceInventoryMod).Assembly;
            var resources = assembly.GetManifestResourceNames();

            // Takes the first manifest resource whose name contains "Equipped", a case-sensitive
            // match. If there is none, nothing is loaded.
            var equippedResource = resources.FirstOrDefault(n => n.Contains("Equipped"));
            if (equippedResource != null)
            {
                UnityEngine.Debug.Log($"[ResourceInventoryMod] Loading: {equippedResource}");
                using (var stream = assembly.GetManifestResourceStream(equippedResource))
                {
                    if (stream != null)
                    {
                        // The buffer is sized to the whole resource, so the image is decoded from
                        // a single byte array.
                        var data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        var texture = AssetUtils.LoadImage(data);
                        if (texture != null)
                        {
                            // The sprite covers the full texture with a centre pivot, e.g. a 64x64
                            // image gives Rect(0,0,64,64) and pivot (0.5,0.5).
                            _equippedSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                        }
                    }
                }
            }
        }

        private void OnClearInventoryRequested(object sender, EventArgs e)
        {
            // Setting Value back to false fires SettingChanged again. This check makes that second
            // call do nothing.
            if (ClearInventoryAction.Value)
            {
                ClearInventory();
                ClearInventoryAction.Value = false; // Сбрасываем чекбокс
            }
        }

        /// <summary>
        /// Returns true only when the shortcut's main key equals expectedMouseButton and the Ctrl,
        /// Shift and Alt states exactly match those named in the serialized shortcut, with left or
        /// right keys both accepted. The main key's own state is not read here, so the caller must
        /// detect the click. Example: for Mouse1 with Shift held, MoveOne fails because
        /// requireShift is false, while SelectQuantity passes.
        /// </summary>
        public static bool IsShortcutPressed(KeyboardShortcut shortcut, KeyCode expectedMouseButton)
        {
            if (shortcut.MainKey != expectedMouseButton) return false;

            string serialized = shortcut.Serialize();

            bool requireCtrl = serialized.Contains("Control");
            bool requireShift = serialized.Contains("Shift");
            bool requireAlt = serialized.Contains("Alt");

            bool ctrlState = requireCtrl == (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            bool shiftState = requireShift == (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            bool altState = requireAlt == (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));

            return ctrlState && shiftState && altState;
        }

        /// <summary>
        /// Uses the same exact modifier matching as IsShortcutPressed, then adds GetKeyDown on the
        /// main key. It is true only in the frame that key goes down, so holding it does not
        /// repeat.
        /// </summary>
        public static bool IsShortcutDown(KeyboardShortcut shortcut)
        {
            string serialized = shortcut.Serialize();
            bool requireCtrl = serialized.Contains("Control");
            bool requireShift = serialized.Contains("Shift");
            bool requireAlt = serialized.Contains("Alt");

            bool ctrlState = requireCtrl == (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            bool shiftState = requireShift == (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            bool altState = requireAlt == (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));

            if (!ctrlState || !shiftState || !altState) return false;

            return Input.GetKeyDown(shortcut.MainKey);
        }

        // Очистка кастомного инвентаря
        private static void ClearInventory()
        {
            // If the UI or its slot list is missing, nothing is cleared, yet the caller still
            // switches the setting back off.
            if (ResourceUI != null && ResourceUI.inventorySlots != null)
            {
                // The order is clear, then persist the empty list, then refresh the UI, so the
                // saved data and the display agree.
                ResourceUI.inventorySlots.Clear();
                ResourceUI.ForceSave();
                ResourceUI.OnResourcesChanged(true);

                // The message is shown only in game. From the main menu the clear happens
                // silently.
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Custom inventory cleared!");
                }
            }
        }

        // When the setting changes, update the UI settings without getting the UI instance directly
        private void OnSettingChanged(object sender, EventArgs e)
        {
            // Changes made before the UI is initialized are dropped rather than queued.
            if (ResourceUI != null && ResourceUI.IsInitialized)
            {
                ResourceUI.ApplyConfigSettings();
            }
        }

        private void OnDestroy()
        {
            ScrollSensitivity.SettingChanged -= OnSettingChanged;
            PanelScale.SettingChanged -= OnSettingChanged;
            PanelPositionX.SettingChanged -= OnSettingChanged;
            PanelPositionY.SettingChanged -= OnSettingChanged;
            ClearInventoryAction.SettingChanged -= OnClearInventoryRequested;

            // Hides the panel only if it is currently visible.
            if (ResourceUI != null && ResourceUI.IsVisible())
            {
                ResourceUI.Hide();
            }
        }

        /// <summary>
        /// Does nothing if no UI exists. Otherwise it cleans up the old instance before replacing
        /// it, and the Logout patch calls it after saving.
        /// </summary>
        public static void ResetUI()
        {
            if (ResourceUI != null)
            {
                ResourceUI.Cleanup();
                ResourceUI = new ResourceUI();
            }
        }

        /// <summary>
        /// Delegates to BepInEx's own KeyboardShortcut matching, unlike the exact-modifier checks
        /// above.
        /// </summary>
        public static bool IsHotkeyPressed(KeyboardShortcut shortcut)
        {
            return shortcut.IsPressed();
        }

        public static bool IsHotkeyDown(KeyboardShortcut shortcut)
        {
            return shortcut.IsDown();
        }
    }
}
