using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    internal static class CookingStationPatchesHelper
    {
        /// <summary>
        /// Find a non-empty slot for an item by shared name with quality of at most 1
        /// </summary>
        public static CustomInventorySlot FindSlotBySharedName(ResourceUI ui, string sharedName)
        {
            // Same rule as the smelter lookup: first stack in list order with Quality of at most 1
            // and Stack above zero.
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == sharedName && slot.Quality <= 1 && slot.Stack > 0)
                    return slot;
            }
            return null;
        }
    }

    /// <summary>
    /// Patch to restore items when player picks up cooked food from the cooker.
    /// Returns items to our resource inventory.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
    internal static class CookingStation_RPC_RemoveDoneItem_Patch
    {
        /// <summary>
        /// Finds the first slot holding a finished item and sends its output to the resource list
        /// instead of letting vanilla handle the pickup. Skipping vanilla means the ZDO slot fields
        /// and the visual are cleared here.
        /// </summary>
        static bool Prefix(CookingStation __instance, long sender, Vector3 userPoint, int amount)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || !ui.IsInitialized) return true;
            // Only this peer's own pickup goes into this store; another client's is left to vanilla,
            // which drops the item at that client's feet.
            if (sender != ZNet.GetUID()) return true;

            var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
            var slots = Traverse.Create(__instance).Field("m_slots").GetValue<Transform[]>();
            if (nview == null || slots == null) return true;

            for (int i = 0; i < slots.Length; i++)
            {
                string item = nview.GetZDO().GetString("slot" + i, "");
                if (!string.IsNullOrEmpty(item) && IsItemDone(__instance, item))
                {
                    // A finished item with no matching conversion, such as an overcooked item no
                    // conversion names, breaks out of the loop, and vanilla handles it.
                    CookingStation.ItemConversion conversion = GetItemConversion(__instance, item);
                    if (conversion != null && conversion.m_to != null)
                    {
                        // Create item and return to our resource inventory
                        var returnedItem = conversion.m_to.m_itemData.Clone();
                        // The stack comes from the RPC's amount, not from the conversion.
                        returnedItem.m_stack = amount;
                        ui.AddItemFromPickup(returnedItem);

                        // Add to player's known items so it's visible in vanilla UI
                        try
                        {
                            // A failure here is only logged, so the pickup still completes.
                            if (Player.m_localPlayer != null)
                            {
                                Player.m_localPlayer.AddKnownItem(returnedItem);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning($"[CookingStation] AddKnownItem failed: {e.Message}");
                        }

                        // Clear the slot
                        nview.GetZDO().Set("slot" + i, "");
                        nview.GetZDO().Set("slot" + i, 0f);
                        nview.GetZDO().Set("slotstatus" + i, 0);
                        nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");

                        ui.OnResourcesChanged();

                        Player.m_localPlayer?.Message(
                            MessageHud.MessageType.TopLeft,
                            $"Picked up: {returnedItem.m_shared.m_name} x{amount}");

                        return false;
                    }
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// The overcooked item counts as done. Otherwise an item is done only when it is the
        /// conversion's output; a raw input matches m_from and returns false.
        /// </summary>
        static bool IsItemDone(CookingStation station, string itemName)
        {
            // Check overcooked
            string overCookedName = station.m_overCookedItem?.name;
            if (itemName == overCookedName) return true;

            // Check conversions
            var conversion = GetItemConversion(station, itemName);
            if (conversion == null) return false;

            return itemName == conversion.m_to.name;
        }

        static CookingStation.ItemConversion GetItemConversion(CookingStation station, string itemName)
        {
            // Matches either side of a conversion by prefab name; the first match in m_conversion
            // order is returned.
            foreach (var conv in station.m_conversion)
            {
                if (conv.m_from?.gameObject?.name == itemName || conv.m_to?.gameObject?.name == itemName)
                {
                    return conv;
                }
            }
            return null;
        }
    }
}
