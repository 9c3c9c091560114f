/*
 * Adds hotkeys that move items from the vanilla inventory screen into the mod's resource
 * inventory. A prefix on the right-click handler moves the clicked item when the move-all shortcut
 * is bound to the right mouse button, and skips vanilla handling only if the move succeeded. A
 * postfix on the inventory screen's update checks the keyboard form of that shortcut against the
 * hovered item in the player grid, then the container grid, and checks the quantity shortcut,
 * which opens an amount dialog for the dragged or hovered item. Both move paths go through
 * MoveItemToCustom, which adds the item to the resource UI and then removes it from its grid's
 * inventory.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Harmony prefix: returning false skips InventoryGui.OnRightClickItem, returning true lets it
    /// run.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class InventoryGui_OnRightClickItem_Patch
    {
        private static bool Prefix(
            InventoryGrid grid,
            ItemDrop.ItemData item,
            Vector2i pos)
        {
            // Only a shortcut whose main key is the right mouse button can trigger here; keyboard
            // bindings of the same shortcut are handled in the Update postfix below.
            var shortcut = ResourceInventoryMod.HotkeyQuickMoveAll.Value;

            // Ardından, Right click hotkey'in basılıp basılmadığına bakmalıyız.
            bool pressed = shortcut.MainKey == KeyCode.Mouse1
                           && ResourceInventoryMod.IsShortcutPressed(
                               shortcut,
                               KeyCode.Mouse1);

            // Logs every right click, whether or not the hotkey is pressed.
            ModLog.Info($"OnRightClickItem: item={item?.m_shared?.m_name ?? "<null>"} " +
                        $"x{ItemStack(item)} " +
                        $"grid={(grid == null ? "null" : grid.name)} " +
                        $"hotkey={shortcut} pressed={pressed}");

            if (pressed)
            {
                // If the move fails, for example because the UI or inventory is null, the click
                // falls through to vanilla handling.
                if (MoveItemToCustom(grid, item))
                {
                    return false; 
                }
            }

            return true; // Tüm diğer tavırlar için vanilla optionlara geçiyoruz(default).
        }

        private static int ItemStack(ItemDrop.ItemData item) => item != null ? item.m_stack : 0;

        /// <summary>
        /// Returns true only after the item was passed to the resource UI and removed from the
        /// grid's inventory; returns false without changing anything when the item, the resource UI
        /// or the grid's inventory is null.
        /// </summary>
        internal static bool MoveItemToCustom(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            var ui = ResourceInventoryMod.ResourceUI;
            var inventory = grid?.GetInventory();

            if (ui == null)
            {
                ModLog.Warn("MoveItemToCustom: ResourceUI == null");
                return false;
            }

            if (inventory == null)
            {
                ModLog.Warn("MoveItemToCustom: inventory == null");
                return false;
            }

            // Tüm ilgili eşyaları ekleyip vanilla inventory'dan kaldırıyoruz. 
            int before = ui.inventorySlots?.Count ?? -1;

            // The item object itself is handed to the resource UI first and then removed from the
            // source inventory.
            ui.AddItemFromPickup(item); 
            inventory.RemoveItem(item);

            ModLog.Info($"MoveItemToCustom: {item.m_shared.m_name} x{item.m_stack} " +
                        $"-> custom inventory " +
                        $"(slots {before} -> {ui.inventorySlots?.Count ?? -1})");
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_QuickMoveHotkeys_Patch
    {
        /// <summary>
        /// Harmony postfix, running after each vanilla Update of the inventory screen; nothing
        /// happens while the screen is inactive.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            if (!__instance.gameObject.activeSelf)
                return;

            var hotkeyAll = ResourceInventoryMod.HotkeyQuickMoveAll.Value;

            // Mouse hotkey'ler buna dahil değildir. 
            if (hotkeyAll.MainKey != KeyCode.Mouse0 &&
                hotkeyAll.MainKey != KeyCode.Mouse1 &&
                hotkeyAll.MainKey != KeyCode.Mouse2)
            {
                // The player grid is checked first, and a found item returns at once, so the
                // container grid and the quantity hotkey are skipped for that frame.
                if (ResourceInventoryMod.IsShortcutDown(hotkeyAll))
                {
                    ModLog.Info($"Update: quickMoveAll hotkey {hotkeyAll} pressed");

                    var playerGrid = __instance.m_playerGrid;
                    if (playerGrid != null)
                    {
                        var hover = InventoryHover.GetHoveredItem(playerGrid);
                        ModLog.Info($"Update: playerGrid hovered item = {hover?.m_shared?.m_name ?? "<null>"}");
                        if (hover != null)
                        {
                            InventoryGui_OnRightClickItem_Patch.MoveItemToCustom(playerGrid, hover);
                            return;
                        }
                    }

                    // The container grid is read by field name through Harmony's Traverse; if
                    // nothing is hovered in either grid, control goes on to the quantity hotkey
                    // check.
                    var containerGrid = Traverse.Create(__instance)
                        .Field("m_containerGrid")
                        .GetValue<InventoryGrid>();
                    if (containerGrid != null)
                    {
                        var hover = InventoryHover.GetHoveredItem(containerGrid);
                        if (hover != null)
                        {
                            InventoryGui_OnRightClickItem_Patch.MoveItemToCustom(containerGrid, hover);
                            return;
                        }
                    }
                }
            }

            // Checked independently of the move-all path, so both hotkeys may act in the same
            // frame unless move-all returned early.
            var hotkeyQty = ResourceInventoryMod.HotkeyQuickMoveQuantity.Value;
            if (ResourceInventoryMod.IsShortcutDown(hotkeyQty))
            {
                // m_dragItem is also read by name; an item being dragged takes priority over any
                // hovered item.
                var dragItem = Traverse.Create(__instance)
                                       .Field("m_dragItem")
                                       .GetValue<ItemDrop.ItemData>();

                // SEÇİLİ ITEM büyük ihtimalle
                if (dragItem != null)
                {
                    var ui = ResourceInventoryMod.ResourceUI;
                    if (ui != null)
                    {
                        // The dialog starts with the full stack as its amount and opens at the
                        // current mouse position; the first argument is passed as null.
                        MoveAmountToCustomDialog.CreateForItemData(
                            null,
                            dragItem,
                            dragItem.m_stack,
                            ui,
                            Input.mousePosition
                        );
                    }
                }
                // Burada da, grid'de item olup olmadığına bakılır.
                else
                {
                    var playerGrid = __instance.m_playerGrid;
                    if (playerGrid != null)
                    {
                        // This overload also returns the mouse position used to place the dialog.
                        var hover = InventoryHover.GetHoveredItem(playerGrid, out var mousePos);
                        if (hover != null)
                        {
                            var ui = ResourceInventoryMod.ResourceUI;
                            if (ui != null)
                            {
                                MoveAmountToCustomDialog.CreateForItemData(
                                    null,
                                    hover,
                                    hover.m_stack,
                                    ui,
                                    mousePos
                                );
                                // Returning after opening the dialog for a player-grid item skips
                                // the container grid; if the resource UI is null, the container
                                // grid is still checked.
                                return;
                            }
                        }
                    }

                    var containerGrid = Traverse.Create(__instance)
                                                .Field("m_containerGrid")
                                                .GetValue<InventoryGrid>();
                    if (containerGrid != null)
                    {
                        var hover = InventoryHover.GetHoveredItem(containerGrid, out var mousePos);
                        if (hover != null)
                        {
                            var ui = ResourceInventoryMod.ResourceUI;
                            if (ui != null)
                            {
                                MoveAmountToCustomDialog.CreateForItemData(
                                    null,
                                    hover,
                                    hover.m_stack,
                                    ui,
                                    mousePos
                                );
                            }
                        }
                    }
                }
            }
        }
    }
}
