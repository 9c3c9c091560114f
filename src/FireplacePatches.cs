/*
 * Lets fireplaces draw fuel and firework material from the mod's resource store as well as from
 * the player's bag. The UseItem prefix handles an item offered directly. Fuel comes from the bag
 * through vanilla when possible, otherwise one unit comes from the store and RPC_AddFuel is sent.
 * Firework material is counted across bag and store and used bag first. The Interact prefix
 * performs the same one-unit fuel add on a plain press. The TryGetItems and CanUseItems postfixes
 * let the game's item checks see fuel that is held only in the store.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Patch to consume fuel from our Resource inventory.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "UseItem")]
    internal static class Fireplace_UseItem_Patch
    {
        /// <summary>
        /// ui is read once and may be null; the fuel and firework branches each test it before use.
        /// </summary>
        static bool Prefix(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var ui = ResourceInventoryMod.ResourceUI;

            // Check if it's fuel
            if (item.m_shared.m_name == __instance.m_fuelItem.m_itemData.m_shared.m_name)
            {
                // Infinite-fuel fireplaces skip the fuel branch and fall through to the firework
                // check and then to vanilla.
                if (!__instance.m_infiniteFuel)
                {
                    var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (nview == null) return true; // Let vanilla handle
                    
                    // Fuel is a float in the ZDO and is rounded up, so 2.1 counts as 3; with
                    // m_maxFuel 3 that fireplace is already treated as full.
                    int fuelNum = Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));

                    // A full fireplace shows the can't-add message and reports true with vanilla
                    // skipped.
                    if (fuelNum >= __instance.m_maxFuel)
                    {
                        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", item.m_shared.m_name), 0, null);
                        __result = true;
                        return false;
                    }

                    // Check vanilla inventory first (vanilla behavior)
                    if (user.GetInventory().HaveItem(item.m_shared.m_name, true))
                    {
                        // The bag holds fuel, so vanilla adds it from the bag and the store is
                        // left untouched.
                        return true; 
                    }

                    // Check our resource inventory
                    if (ui != null && ui.inventorySlots != null)
                    {
                        // The search stops at the first slot matching name and quality 1 or lower,
                        // and that slot's stack is tested only after the loop.
                        CustomInventorySlot slot = null;
                        foreach (var s in ui.inventorySlots)
                        {
                            if (s.SharedName == item.m_shared.m_name && s.Quality <= 1)
                            {
                                slot = s;
                                break;
                            }
                        }

                        if (slot != null && slot.Stack > 0)
                        {
                            slot.Stack--;
                            if (slot.Stack <= 0)
                                ui.inventorySlots.Remove(slot);

                            // One unit leaves the store for each RPC_AddFuel sent.
                            nview.InvokeRPC("RPC_AddFuel");
                            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", item.m_shared.m_name), 0, null);
                            ui.OnResourcesChanged();
                            __result = true;
                            return false;
                        }
                    }
                }
            }

            // Check if it's firework material
            for (int i = 0; i < __instance.m_fireworkItemList.Length; i++)
            {
                // Fuel the store could not supply also reaches this loop. Each firework entry is
                // compared by shared name, and the first match is handled and ends the call.
                Fireplace.FireworkItem fireworkItem = __instance.m_fireworkItemList[i];
                if (item.m_shared.m_name == fireworkItem.m_fireworkItem.m_itemData.m_shared.m_name)
                {
                    // Firework material needs a burning fire; otherwise the message is shown and
                    // the call ends as handled.
                    if (!__instance.IsBurning())
                    {
                        user.Message(MessageHud.MessageType.Center, "$msg_firenotburning", 0, null);
                        __result = true;
                        return false;
                    }

                    string materialName = fireworkItem.m_fireworkItem.m_itemData.m_shared.m_name;
                    // The bag's own items only: CountItems on the player's bag already includes the
                    // store, which is counted below.
                    int countInInventory = 0;
                    foreach (var bagItem in user.GetInventory().GetAllItems())
                    {
                        if (bagItem.m_shared.m_name == materialName)
                        {
                            countInInventory += bagItem.m_stack;
                        }
                    }
                    int countInResourceInventory = 0;
                    CustomInventorySlot slot = null;

                    if (ui != null && ui.inventorySlots != null)
                    {
                        // Only the first store slot with the material's name is counted, with no
                        // quality filter, so material split across several slots counts just that
                        // slot's stack.
                        foreach (var s in ui.inventorySlots)
                        {
                            if (s.SharedName == materialName)
                            {
                                slot = s;
                                countInResourceInventory = s.Stack;
                                break;
                            }
                        }
                    }

                    // Example: needing 5 with 2 in the bag and 5 in the first store slot gives 7,
                    // so the throw goes ahead; 2 and 2 give 4 and the too-few message.
                    int totalCount = countInInventory + countInResourceInventory;
                    if (totalCount < fireworkItem.m_fireworkItemCount)
                    {
                        user.Message(MessageHud.MessageType.Center, "$msg_toofew " + materialName, 0, null);
                        __result = true;
                        return false;
                    }

                    // A random tilt of up to m_fireworksMaxRandomAngle each way on the x and z
                    // axes, used only for the firework effect's rotation.
                    float x = UnityEngine.Random.Range(-__instance.m_fireworksMaxRandomAngle, __instance.m_fireworksMaxRandomAngle);
                    float z = UnityEngine.Random.Range(-__instance.m_fireworksMaxRandomAngle, __instance.m_fireworksMaxRandomAngle);
                    Quaternion rotation = Quaternion.Euler(x, 0f, z);

                    // Consume from vanilla first
                    int remaining = fireworkItem.m_fireworkItemCount;
                    if (countInInventory > 0)
                    {
                        // Example: needing 5 with 3 in the bag removes 3 from the bag and leaves 2
                        // to take from the store.
                        int toRemove = Mathf.Min(countInInventory, remaining);
                        // The removal is by the offered item's shared name, which matched the
                        // firework material above.
                        user.GetInventory().RemoveItem(item.m_shared.m_name, toRemove);
                        remaining -= toRemove;
                    }

                    // Consume from our resource inventory
                    if (remaining > 0 && slot != null)
                    {
                        // The total check above ensures the matched slot held at least the
                        // remainder, so its stack cannot drop below zero here.
                        slot.Stack -= remaining;
                        if (slot.Stack <= 0)
                            ui.inventorySlots.Remove(slot);
                        ui.OnResourcesChanged();
                    }

                    user.Message(MessageHud.MessageType.Center, 
                        Localization.instance.Localize("$msg_throwinfire", item.m_shared.m_name), 
                        0, null);

                    // Both effects are created locally at the fireplace; this branch sends no RPC
                    // and changes no ZDO.
                    fireworkItem.m_fireworksEffects.Create(
                        __instance.transform.position, 
                        rotation, 
                        null, 
                        1f, 
                        -1, 
                        ZDOID.None);
                    __instance.m_fuelAddedEffects.Create(
                        __instance.transform.position, 
                        __instance.transform.rotation, 
                        null, 
                        1f, 
                        -1, 
                        ZDOID.None);

                    __result = true;
                    return false;
                }
            }

            // Items that are neither store-supplied fuel nor firework material, including fuel the
            // store cannot cover, go to vanilla.
            return true;
        }
    }

    /// <summary>
    /// Patch to add fuel from resource inventory via Interact.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class Fireplace_Interact_Patch
    {
        static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt)
        {
            // Only a plain press is handled; hold and alt interactions stay with vanilla.
            if (hold || alt) return true;

            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return true;

            // Fireplaces that cannot be refilled are left to vanilla.
            if (!__instance.m_canRefill) return true;

            var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
            if (nview == null) return true;

            float fuel = nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            int fuelNum = Mathf.CeilToInt(fuel);

            // This uses the same rounded-up fuel test as UseItem, and a full fireplace is left to
            // vanilla.
            if (fuelNum >= __instance.m_maxFuel) return true;

            string itemName = __instance.m_fuelItem.m_itemData.m_shared.m_name;

            // Vanilla check
            var playerInventory = user.GetInventory();
            if (playerInventory.HaveItem(itemName, true))
            {
                return true; // Vanilla handles dropdown/fast interaction
            }

            // Check our resource inventory
            CustomInventorySlot slot = null;
            // As in UseItem, the first slot matching name and quality is taken, and its stack is
            // checked afterwards.
            foreach (var s in ui.inventorySlots)
            {
                if (s.SharedName == itemName && s.Quality <= 1)
                {
                    slot = s;
                    break;
                }
            }

            if (slot != null && slot.Stack > 0)
            {
                slot.Stack--;
                if (slot.Stack <= 0)
                    ui.inventorySlots.Remove(slot);

                // Unlike the UseItem fuel path, this one also plays the fuel-added effect locally.
                nview.InvokeRPC("RPC_AddFuel");
                __instance.m_fuelAddedEffects.Create(__instance.transform.position, __instance.transform.rotation, null, 1f, -1, ZDOID.None);
                user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", itemName), 0, null);
                ui.OnResourcesChanged();
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Patch to check TryGetItems for fuel.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "TryGetItems")]
    internal static class Fireplace_TryGetItems_Patch
    {
        /// <summary>
        /// When any store slot holds the fuel, its shared name is added to the list vanilla built,
        /// unless vanilla already added it. No quality filter is applied here, and infinite-fuel
        /// fireplaces get nothing.
        /// </summary>
        static void Postfix(Fireplace __instance, Player player, ref List<string> items)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return;
            if (__instance.m_infiniteFuel) return;

            string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == fuelName && slot.Stack > 0)
                {
                    if (!items.Contains(fuelName))
                    {
                        items.Add(fuelName);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Patch to check CanUseItems for fuel.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "CanUseItems")]
    internal static class Fireplace_CanUseItems_Patch
    {
        static void Postfix(Fireplace __instance, Player player, bool sendErrorMessage, ref bool __result)
        {
            // This postfix can only turn a false into true; a true from vanilla stands.
            if (__result) return; // If vanilla says true, stop here

            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return;

            if (__instance.m_infiniteFuel)
            {
                __result = false; // Infinite fuel ones cannot be added via dropdown
                return;
            }

            string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            // The first non-empty slot with the fuel's name decides: a full fireplace keeps false
            // and shows the message when asked, otherwise the result becomes true. With no such
            // slot, vanilla's false stays.
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == fuelName && slot.Stack > 0)
                {
                    // Check if can add more
                    var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    // With no view, vanilla's false is left as it is.
                    if (nview == null) return;
                    int fuelNum = Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                    
                    if (fuelNum >= __instance.m_maxFuel)
                    {
                        if (sendErrorMessage)
                        {
                            player.Message(MessageHud.MessageType.Center, 
                                Localization.instance.Localize("$msg_cantaddmore", __instance.m_fuelItem.m_itemData.m_shared.m_name), 
                                0, null);
                        }
                        __result = false;
                        return;
                    }

                    __result = true;
                    return;
                }
            }
        }
    }
}
