using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// When the game removes more of an item from the main inventory than it holds
    /// outside the custom slots, also remove the rest from matching shared custom slots.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class Inventory_RemoveItem_CustomResourcesPatch
    {
        // The main count is taken to include custom stacks, so they are subtracted. Example:
        // custom 5, CountItems 12, request 10 gives mainCount 7; amount becomes 7 and the other 3
        // come from custom slots.
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null || string.IsNullOrEmpty(name)) return;
            // Only the player's bag counts the store (see the CountItems patch).
            if (Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return;

            int totalCustom = 0;
            var customSlots = new List<CustomInventorySlot>();

            foreach (var s in ui.inventorySlots)
            {
                // The stacks CountItems counted take part: the exact shared name, at the asked quality
                // (any quality when it is negative).
                if (s.SharedName == name && (itemQuality < 0 || s.Quality == itemQuality))
                {
                    totalCustom += s.Stack;
                    customSlots.Add(s);
                }
            }

            if (totalCustom <= 0) return;

            int mainCount = __instance.CountItems(name, itemQuality, worldLevelBased);
            mainCount -= totalCustom;
            if (mainCount < 0) mainCount = 0;

            if (amount <= mainCount) return;

            int remaining = amount - mainCount;
            amount = mainCount;

            // Walks from the last matching slot backwards; whole slots up to the remainder are
            // removed, and at most one slot is reduced.
            for (int i = customSlots.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var slot = customSlots[i];
                if (slot.Stack <= remaining)
                {
                    remaining -= slot.Stack;
                    ui.inventorySlots.Remove(slot);
                }
                else
                {
                    slot.Stack -= remaining;
                    remaining = 0;
                }
            }

            // Refresh runs only when custom slots were touched.
            ui.OnResourcesChanged(false);
        }
    }
}
