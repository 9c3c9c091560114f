/*
 * Lets cooking stations draw raw food and fuel from the mod's separate resource store as well as
 * from the player's own inventory. Prefixes on the add-food, interact and hotkey paths pick an
 * item, check fire and a free cooking slot through reflection on the station's private methods,
 * take one unit from the matching CustomInventorySlot, send the station's add RPC and return false
 * so the game's handler is skipped. Whenever a precondition fails before anything is consumed,
 * they return true and the vanilla code runs instead. The chosen food lives in the static
 * ResourceUI.PrioritizedItemForCooking, shared by both food patches and re-chosen when it stops
 * fitting or runs out. Postfixes on TryGetItems and CanUseItems make the stored items count in the
 * game's own availability checks.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Acts only on stations that have an add-food switch; the Interact patch below takes stations
    /// without one, so the two food prefixes never act on the same station.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnAddFoodSwitch")]
    static class CookingStation_OnAddFoodSwitch_Patch
    {
       /// <summary>
       /// Returning true lets the original handler run. The early exits hand control back when the
       /// player offered a specific item, when HaveDoneItem reports true, or when the resource UI
       /// or its slot list is not available.
       /// </summary>
       static bool Prefix(CookingStation __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        
        if (__instance.m_addFoodSwitch == null)
            return true;

        if (item != null)
            return true;

        if (Traverse.Create(__instance).Method("HaveDoneItem").GetValue<bool>())
            return true;

        var ui = ResourceInventoryMod.ResourceUI;
        if (ui == null || ui.inventorySlots == null)
            return true;

        
        // Validity is checked again on every use, because the priority is one static value shared
        // by all stations.
        var prioritizedName = ResourceUI.PrioritizedItemForCooking;
        bool priorityIsValid = false;
        if (!string.IsNullOrEmpty(prioritizedName))
        {
            priorityIsValid = ui.IsItemValidForStation(prioritizedName, __instance);
        }


        if (!priorityIsValid)
        {
            // This can return null or empty when nothing stored fits; the stored priority is then
            // cleared and the method falls through to the original handler.
            var validItem = ui.FindFirstValidItemForStation(__instance);
            ResourceUI.PrioritizedItemForCooking = validItem;
            prioritizedName = validItem;
            
            if (!string.IsNullOrEmpty(validItem))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"Auto-prioritized: {ui.GetLocalizedName(validItem)}");
                // Refreshes the resource UI so it reflects the changed priority.
                ui.OnResourcesChanged(false);
            }
        }


        if (!string.IsNullOrEmpty(prioritizedName))
        {
            // A valid priority can still have no stock, for example after its slot was removed at
            // zero; that case falls to the second pick below.
            var prioritySlot = GetSlotByName(ui, prioritizedName);
            if (prioritySlot != null && prioritySlot.Stack > 0)
            {
                return UsePriorityItem(__instance, user, prioritySlot, ref __result);
            }
            
            // Second pick after the first choice turned out to have no usable slot; it is tried
            // once, and if it also has no stock nothing is consumed.
            var newPriorityItem = ui.FindFirstValidItemForStation(__instance);
            ResourceUI.PrioritizedItemForCooking = newPriorityItem;
            if (!string.IsNullOrEmpty(newPriorityItem))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"Switched to: {ui.GetLocalizedName(newPriorityItem)}");
                ui.OnResourcesChanged(false);
                prioritySlot = GetSlotByName(ui, newPriorityItem);
                if (prioritySlot != null && prioritySlot.Stack > 0)
                {
                    return UsePriorityItem(__instance, user, prioritySlot, ref __result);
                }
            }
        }

        // No stored item could be used, so the game's own add-food logic runs.
        return true;
        }

        /// <summary>
        /// Linear search returning the first slot whose SharedName matches, or null; when several
        /// slots share a name only the first is ever used.
        /// </summary>
        static CustomInventorySlot GetSlotByName(ResourceUI ui, string sharedName)
        {
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == sharedName)
                    return slot;
            }
            return null;
        }

        /// <summary>
        /// Takes one unit from slot and places it on the station. Returns false, which skips the
        /// original, with result telling whether the add happened; returns true only when the UI
        /// has gone away so the vanilla code can proceed.
        /// </summary>
        static bool UsePriorityItem(CookingStation station, Humanoid user, CustomInventorySlot slot, ref bool result)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null)
            {
                return true;
            }

            // IsFireLit and GetFreeSlot are private on CookingStation and are reached through
            // Traverse; both checks run before any stock is taken, so a refusal consumes nothing.
            if (station.m_requireFire && !Traverse.Create(station).Method("IsFireLit").GetValue<bool>())
            {
                user.Message(MessageHud.MessageType.Center, "$msg_needfire");
                result = false;
                return false;
            }

            // A value of -1 means every cooking slot is occupied.
            int freeSlot = Traverse.Create(station).Method("GetFreeSlot").GetValue<int>();
            if (freeSlot == -1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
                result = false;
                return false;
            }

            // Stock is removed before the RPC is sent; a slot that reaches 0 is dropped from the
            // list so later lookups and counts skip it.
            slot.Stack--;
            if (slot.Stack <= 0) ui.inventorySlots.Remove(slot);

            // RPC_AddItem takes a prefab name, so a slot saved without one falls back to a prefab
            // lookup by its shared name.
            string prefabName = slot.PrefabName;
            if (string.IsNullOrEmpty(prefabName))
            {
                var prefab = ui.GetPrefabBySharedNamePublic(slot.SharedName);
                if (prefab != null) prefabName = prefab.name;
            }
            
            var nview = Traverse.Create(station).Field("m_nview").GetValue<ZNetView>();
            if (nview != null)
            {
                 // Ownership of the station's network object is claimed only when it has no owner,
                 // then the add request goes out through the station's RPC.
                 if (!nview.HasOwner()) nview.ClaimOwnership();
                 nview.InvokeRPC("RPC_AddItem", prefabName, false);
            }
            
            ui.OnResourcesChanged(false);
            // Each item added this way grants the same fixed Cooking skill gain of 0.4.
            Player.m_localPlayer?.RaiseSkill(Skills.SkillType.Cooking, 0.4f);
            result = true;
            return false;
        }
    }
    
    /// <summary>
    /// Same selection and consumption flow as the add-food switch patch, but only for stations
    /// without an add-food switch and only on a plain interact; hold and the alternate action go to
    /// the original.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "Interact")]
    static class CookingStation_Interact_AutoPriority_Patch
    {
        static bool Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (__instance.m_addFoodSwitch != null) return true;
            if (hold || alt) return true;
            if (Traverse.Create(__instance).Method("HaveDoneItem").GetValue<bool>()) return true;

            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null)
                return true;



            // This is the same static field the switch patch reads and writes, so a choice made at
            // one station carries over to the next.
            var prioritizedName = ResourceUI.PrioritizedItemForCooking;
            bool priorityIsValid = false;
            if (!string.IsNullOrEmpty(prioritizedName))
            {
                priorityIsValid = ui.IsItemValidForStation(prioritizedName, __instance);
            }


            if (!priorityIsValid)
            {
                var validItem = ui.FindFirstValidItemForStation(__instance);
                ResourceUI.PrioritizedItemForCooking = validItem;
                prioritizedName = validItem;
                
                if (!string.IsNullOrEmpty(validItem))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"Auto-prioritized: {ui.GetLocalizedName(validItem)}");
                    ui.OnResourcesChanged(false);
                }
            }


            if (!string.IsNullOrEmpty(prioritizedName))
            {
                var prioritySlot = GetSlotByName(ui, prioritizedName);
                if (prioritySlot != null && prioritySlot.Stack > 0)
                {
                    return UsePriorityItem(__instance, user, prioritySlot, ref __result);
                }
                
                // Re-pick after the priority had no stock; as in the switch patch it is tried only
                // once.
                var newPriorityItem = ui.FindFirstValidItemForStation(__instance);
                ResourceUI.PrioritizedItemForCooking = newPriorityItem;
                if (!string.IsNullOrEmpty(newPriorityItem))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"Switched to: {ui.GetLocalizedName(newPriorityItem)}");
                    ui.OnResourcesChanged(false);
                    prioritySlot = GetSlotByName(ui, newPriorityItem);
                    if (prioritySlot != null && prioritySlot.Stack > 0)
                    {
                        return UsePriorityItem(__instance, user, prioritySlot, ref __result);
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Same lookup as the switch patch; each class keeps its own copy.
        /// </summary>
        static CustomInventorySlot GetSlotByName(ResourceUI ui, string sharedName)
        {
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == sharedName)
                    return slot;
            }
            return null;
        }
        
        /// <summary>
        /// Behaves the same as the switch patch's UsePriorityItem: fire and free-slot checks first,
        /// then one unit is taken from the slot and sent through RPC_AddItem.
        /// </summary>
        static bool UsePriorityItem(CookingStation station, Humanoid user, CustomInventorySlot slot, ref bool result)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null)
            {
                return true;
            }

            if (station.m_requireFire && !Traverse.Create(station).Method("IsFireLit").GetValue<bool>())
            {
                user.Message(MessageHud.MessageType.Center, "$msg_needfire");
                result = false;
                return false;
            }

            int freeSlot = Traverse.Create(station).Method("GetFreeSlot").GetValue<int>();
            if (freeSlot == -1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
                result = false;
                return false;
            }

            slot.Stack--;
            if (slot.Stack <= 0) ui.inventorySlots.Remove(slot);

            string prefabName = slot.PrefabName;
            if (string.IsNullOrEmpty(prefabName))
            {
                var prefab = ui.GetPrefabBySharedNamePublic(slot.SharedName);
                if (prefab != null) prefabName = prefab.name;
            }
            
            var nview = Traverse.Create(station).Field("m_nview").GetValue<ZNetView>();
            if (nview != null)
            {
                 if (!nview.HasOwner()) nview.ClaimOwnership();
                 nview.InvokeRPC("RPC_AddItem", prefabName, false);
            }
            
            ui.OnResourcesChanged(false);
            Player.m_localPlayer?.RaiseSkill(Skills.SkillType.Cooking, 0.4f);
            result = true;
            return false;
        }
    }
    
    /// <summary>
    /// Hotkey path: while the prioritize hotkey is held, the item under the cursor in the player
    /// inventory grid is placed on the station, drawn from the resource store when the player does
    /// not carry it.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    static class CookingStation_OnInteract_Priority_Patch
    {
        static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
        {
            // Without the hotkey the original OnInteract runs untouched.
            bool hotkeyPressed = ResourceInventoryMod.IsHotkeyPressed(ResourceInventoryMod.HotkeyPrioritizeItem.Value);
            
            if (!hotkeyPressed)
            {
                return true;
            }
            
            ItemDrop.ItemData hoveredItem = GetHoveredItem();
            // The hovered item must pass the station's own private IsItemAllowed check by prefab
            // name; otherwise the original runs.
            if (hoveredItem != null && IsItemAllowed(__instance, hoveredItem))
            {
                if (__instance.m_requireFire && !Traverse.Create(__instance).Method("IsFireLit").GetValue<bool>())
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_needfire");
                    __result = false;
                    return false;
                }
                
                int freeSlot = Traverse.Create(__instance).Method("GetFreeSlot").GetValue<int>();
                if (freeSlot == -1)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
                    __result = false;
                    return false;
                }
                
                var ui = ResourceInventoryMod.ResourceUI;
                // If the player's own inventory holds the item, the original handler is left to
                // deal with it, so the resource store is only a fallback here.
                if (user.GetInventory().HaveItem(hoveredItem.m_shared.m_name))
                {
                    return true;
                }

                if (ui != null && ui.inventorySlots != null)
                {
                    // The match is by shared name, so the first stored slot of that item is used
                    // whatever instance was hovered.
                    var slot = CookingStationPatchesHelper.FindSlotBySharedName(ui, hoveredItem.m_shared.m_name);
                    if (slot != null && slot.Stack > 0)
                    {
                        slot.Stack--;
                        if (slot.Stack <= 0) ui.inventorySlots.Remove(slot);
                        
                        var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                        if (nview != null)
                        {
                             // Unlike UsePriorityItem, the prefab name here comes from the hovered
                             // item rather than from the slot.
                             string prefabName = hoveredItem.m_dropPrefab.name;
                             if (!nview.HasOwner()) nview.ClaimOwnership();
                             nview.InvokeRPC("RPC_AddItem", prefabName, false);
                        }
                        
                        ui.OnResourcesChanged(false);
                        Player.m_localPlayer?.RaiseSkill(Skills.SkillType.Cooking, 0.4f);
                        __result = true;
                        return false;
                    }
                }
            }
            
            // Reached when no allowed item is hovered or the store has no stock of it.
            return true;
        }
        
        /// <summary>
        /// Only the player's grid is queried; returns null when the inventory UI does not exist.
        /// </summary>
        static ItemDrop.ItemData GetHoveredItem()
        {
            if (InventoryGui.instance == null) return null;
            
            var playerGrid = InventoryGui.instance.m_playerGrid;
            if (playerGrid != null)
            {
                var item = GetHoveredItemFromGrid(playerGrid);
                if (item != null) return item;
            }
            
            return null;
        }
        
        static ItemDrop.ItemData GetHoveredItemFromGrid(InventoryGrid grid)
        {
            return InventoryHover.GetHoveredItem(grid);
        }
        
        static bool IsItemAllowed(CookingStation station, ItemDrop.ItemData item)
        {
            string prefabName = item.m_dropPrefab.name;
            // The overload taking a single string is selected explicitly and called with the drop
            // prefab's name.
            return Traverse.Create(station).Method("IsItemAllowed", new System.Type[] { typeof(string) }).GetValue<bool>(prefabName);
        }
    }
    
    /// <summary>
    /// Replaces the add-fuel switch: checks the offered item and the fuel level, then either defers
    /// to the original or adds one unit of fuel from the store.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
    static class CookingStation_OnAddFuelSwitch_Patch
    {
        static bool Prefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null)
                return true;

            string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            
            // An offered item other than the station's fuel is refused without running the
            // original.
            if (item != null && item.m_shared.m_name != fuelName)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
                __result = false;
                return false;
            }
            
            float fuel = Traverse.Create(__instance).Method("GetFuel").GetValue<float>();
            // The station counts as full when less than one unit of room remains: with m_maxFuel
            // 5, a level of 4.5 is refused while 4 is accepted.
            if (fuel > __instance.m_maxFuel - 1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                __result = false;
                return false;
            }
            
            // Fuel the player carries comes first; the original handler then runs with it.
            if (user.GetInventory().HaveItem(fuelName))
                return true;

            var slot = CookingStationPatchesHelper.FindSlotBySharedName(ui, fuelName);
            if (slot != null && slot.Stack > 0)
            {
                slot.Stack--;
                if (slot.Stack <= 0) ui.inventorySlots.Remove(slot);
                
                user.Message(MessageHud.MessageType.Center, "$msg_added " + fuelName);
                
                var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                // RPC_AddFuel is sent without arguments, and unlike the food path no ownership
                // claim is made first.
                if (nview != null) nview.InvokeRPC("RPC_AddFuel");
                
                ui.OnResourcesChanged(false);
                __result = true;
                return false;
            }
            
            // Neither the player nor the store has fuel, so the refusal message is shown and the
            // original is skipped.
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuelName);
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Adds the names of stored items to the list of items the game considers usable at this
    /// station.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "TryGetItems")]
    static class CookingStation_TryGetItems_Patch
    {
        static void Postfix(CookingStation __instance, Player player, Switch switchRef, ref List<string> items)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return;

            // A null switch is handled like the food switch; only conversion inputs that have a
            // stored slot are added.
            if (switchRef == null || switchRef == __instance.m_addFoodSwitch)
            {
                foreach (var conversion in __instance.m_conversion)
                {
                    if (conversion.m_from == null) continue;
                    
                    string foodName = conversion.m_from.m_itemData.m_shared.m_name;

                    if (CookingStationPatchesHelper.FindSlotBySharedName(ui, foodName) != null)
                    {
                        // The Contains check keeps a name from appearing twice when the original
                        // already listed it or two conversions share an input.
                        if (!items.Contains(foodName)) items.Add(foodName);
                    }
                }
            }
            else if (switchRef == __instance.m_addFuelSwitch)
            {
                string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                if (CookingStationPatchesHelper.FindSlotBySharedName(ui, fuelName) != null)
                {
                    if (!items.Contains(fuelName)) items.Add(fuelName);
                }
            }
        }
    }

    /// <summary>
    /// Changes a false CanUseItems result to true when the store can supply what is needed; a
    /// result that is already true is left alone.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "CanUseItems")]
    static class CookingStation_CanUseItems_Patch
    {
        static void Postfix(CookingStation __instance, Player player, Switch switchRef, bool sendErrorMessage, ref bool __result)
        {
            if (__result) return; 

            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return;



            // The food side repeats the fire and free-slot checks, because a stored item alone
            // does not make the station usable.
            if (switchRef == null || switchRef == __instance.m_addFoodSwitch)
            {
                if (__instance.m_requireFire && !Traverse.Create(__instance).Method("IsFireLit").GetValue<bool>())
                {
                    __result = false;
                    return;
                }

                int freeSlot = Traverse.Create(__instance).Method("GetFreeSlot").GetValue<int>();
                if (freeSlot == -1)
                {
                    __result = false;
                    return;
                }

                // The first conversion input with a stored slot is enough to report true.
                foreach (var conversion in __instance.m_conversion)
                {
                    if (conversion.m_from == null) continue;
                    
                    string foodName = conversion.m_from.m_itemData.m_shared.m_name;
                    
                    var slot = CookingStationPatchesHelper.FindSlotBySharedName(ui, foodName);
                    if (slot != null)
                    {
                        __result = true;
                        return;
                    }
                }
            }
            else if (switchRef == __instance.m_addFuelSwitch)
            {
                // The fuel side uses the same threshold of one unit of room as the add-fuel patch
                // and then needs a stored fuel slot.
                float fuel = Traverse.Create(__instance).Method("GetFuel").GetValue<float>();
                if (fuel > __instance.m_maxFuel - 1)
                {
                    __result = false;
                    return;
                }

                var slot = CookingStationPatchesHelper.FindSlotBySharedName(ui, __instance.m_fuelItem.m_itemData.m_shared.m_name);
                if (slot != null)
                {
                    __result = true;
                }
            }
        }
    }
}
