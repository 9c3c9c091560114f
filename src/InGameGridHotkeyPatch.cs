using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using TMPro;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Runs while Valheim is building an item tooltip for a hovered grid slot.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    internal static class InventoryGrid_TooltipHint_Patch
    {
        /// <summary>
        /// True only between Prefix and Postfix of CreateItemTooltip, so UITooltip.Set calls from
        /// anywhere else are left unchanged.
        /// </summary>
        internal static bool Building { get; private set; }

        private static void Prefix() => Building = true;
        private static void Postfix() => Building = false;
    }

    /// <summary>
    /// When the game sets tooltip text, append our hotkey hint — but ONLY if we're
    /// currently building an inventory slot tooltip.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.Set))]
    internal static class UITooltip_Set_Hint_Patch
    {
        private static void Prefix(ref string text)
        {
            if (!InventoryGrid_TooltipHint_Patch.Building) return;
            // A blank tooltip gets no hint, so no text-less tooltip appears just for the hotkeys.
            if (string.IsNullOrEmpty(text)) return;

            // Read from config on every call, so a rebound key shows in the next tooltip.
            var hotAll   = ResourceInventoryMod.HotkeyQuickMoveAll.Value;
            var hotQty   = ResourceInventoryMod.HotkeyQuickMoveQuantity.Value;

            text = text
                   + "\n\n<color=orange>[" + hotAll.ToString() + "]</color> "
                   + "Move stack to InfinityInventory\n"
                   + "<color=orange>[" + hotQty.ToString() + "]</color> "
                   + "Move quantity to InfinityInventory";
        }
    }
}
