/*
 * Lets a fermenter take its ingredient from the mod's resource store when the player's bag has
 * none. The UseItem prefix handles a specific item offered to the fermenter, and the Interact
 * prefix handles a plain press by trying each conversion's input in turn. Before touching the
 * store, both repeat vanilla's gates: ward access, a status of 0, and either the roof and exposure
 * test or the allowed-item test. When the bag can cover the request, control goes back to vanilla.
 * Otherwise one unit is taken from a store slot, the slot is dropped from the list when it reaches
 * zero, RPC_AddItem is sent by prefab name, and the UI is told to refresh.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    internal static class FermenterStationPatchesHelper
    {
        /// <summary>
        /// Find a non-empty slot for an item by shared name with quality of at most 1 (for Fermenter)
        /// </summary>
        public static CustomInventorySlot FindSlotBySharedName(ResourceUI ui, string sharedName)
        {
            // Slots are scanned in list order and the first match is returned, so with two
            // qualifying stacks of one name the earlier one is drained first; null comes back on
            // an empty list or when nothing qualifies.
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == sharedName && slot.Quality <= 1 && slot.Stack > 0)
                    return slot;
            }
            return null;
        }
    }

    /// <summary>
    /// Patch to consume ingredients for Fermenter
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "UseItem")]
    internal static class Fermenter_UseItem_Patch
    {
        /// <summary>
        /// Returning false skips vanilla UseItem and hands back __result as its result; returning
        /// true lets vanilla run unchanged.
        /// </summary>
        static bool Prefix(Fermenter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // The ward check runs before the UI check, so a warded fermenter refuses the item even
            // when the resource UI is missing.
            if (!PrivateArea.CheckAccess(__instance.transform.position))
            {
                __result = false;
                return false;
            }

            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return true;

            // GetStatus is private and is reached through Traverse; only status 0 accepts an item
            // here, and any other status refuses without running vanilla.
            int status = Traverse.Create(__instance).Method("GetStatus").GetValue<int>();
            if (status != 0)
            {
                __result = false;
                return false;
            }

            // IsItemAllowed and the RPC below take the prefab name, while the bag and store
            // lookups use the shared name, so both names are carried through this method.
            string prefabName = item.m_dropPrefab.name;
            bool allowed = Traverse.Create(__instance).Method("IsItemAllowed", prefabName).GetValue<bool>();
            if (!allowed)
            {
                __result = false;
                return false;
            }

            // When the bag holds the item, vanilla takes it from the bag, so the store is only a
            // fallback.
            if (user.GetInventory().HaveItem(item.m_shared.m_name, true))
                return true;

            // This lookup goes through the cooking-station helper, which applies the same name,
            // quality and non-empty test as the fermenter helper above.
            var slot = CookingStationPatchesHelper.FindSlotBySharedName(ui, item.m_shared.m_name);
            if (slot != null && slot.Stack > 0)
            {
                // The unit is taken before the RPC is sent, and a slot that reaches zero is
                // removed so this path leaves no empty stack in the list.
                slot.Stack--;
                if (slot.Stack <= 0)
                    ui.inventorySlots.Remove(slot);

                var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                if (nview != null)
                {
                    // The fermenter RPC takes the prefab name, as the vanilla path sends it.
                    nview.InvokeRPC("RPC_AddItem", prefabName, false);
                }

                // The refresh runs even when no view was found, because the unit has already left
                // the store.
                ui.OnResourcesChanged();
                __result = true;
                return false;
            }

            // With neither bag nor store holding the item, the use is refused and vanilla is
            // skipped.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Patch to load the fermenter from our resource inventory on interact
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "Interact")]
    internal static class Fermenter_Interact_Patch
    {
        static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Hold interactions go straight to vanilla; only a single press is handled here.
            if (hold) return true;

            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return true;

            // Invoked before m_hasRoof and m_exposed are read below, so those reads follow this
            // cover update.
            Traverse.Create(__instance).Method("UpdateCover", 0f, true).GetValue();

            // Failed access returns true with vanilla skipped: the press counts as handled, unlike
            // in the UseItem patch, which reports false.
            if (!PrivateArea.CheckAccess(__instance.transform.position, flash: true))
            {
                __result = true;
                return false;
            }

            int status = Traverse.Create(__instance).Method("GetStatus").GetValue<int>();
            if (status == 0)
            {
                bool hasRoof = Traverse.Create(__instance).Field("m_hasRoof").GetValue<bool>();
                bool exposed = Traverse.Create(__instance).Field("m_exposed").GetValue<bool>();

                if (!hasRoof)
                {
                    user.Message(MessageHud.MessageType.Center, "$piece_fermenter_needroof");
                    __result = false;
                    return false;
                }
                if (exposed)
                {
                    user.Message(MessageHud.MessageType.Center, "$piece_fermenter_exposed");
                    __result = false;
                    return false;
                }

                var playerInventory = user.GetInventory();
                // Any cookable item in the bag leaves loading to vanilla, so the store is used
                // only when the bag has none.
                var itemData = Traverse.Create(__instance).Method("FindCookableItem", playerInventory).GetValue<ItemDrop.ItemData>();
                if (itemData != null)
                {
                    return true; // Skip, let vanilla load it
                }

                // Try our stored items
                foreach (var itemConversion in __instance.m_conversion)
                {
                    // Conversions are tried in list order, and the first input that has a
                    // non-empty store slot is loaded, one unit per press.
                    if (itemConversion.m_from == null) continue;

                    string itemName = itemConversion.m_from.m_itemData.m_shared.m_name;
                    var slot = FermenterStationPatchesHelper.FindSlotBySharedName(ui, itemName);

                    if (slot != null && slot.Stack > 0)
                    {
                        slot.Stack--;
                        if (slot.Stack <= 0)
                            ui.inventorySlots.Remove(slot);

                        // The RPC takes the input's prefab name, while the store lookup above used
                        // the shared name.
                        string prefabName = itemConversion.m_from.gameObject.name;
                        var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                        if (nview != null)
                        {
                            nview.InvokeRPC("RPC_AddItem", prefabName, false);
                        }

                        ui.OnResourcesChanged();
                        __result = true;
                        return false;
                    }
                }

                // Reached when no conversion input is in the store either; the press is refused
                // with the no-processable-items message.
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                __result = false;
                return false;
            }

            // Any status other than 0 is left to vanilla.
            return true; // Let vanilla handle other statuses (readying, etc.)
        }
    }
}
