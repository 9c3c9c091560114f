/*
 * Adds an Items button to the inventory window that toggles the resource window, and routes
 * smelter fuel and ore through the resource store. The button is built in InventoryGui's Awake,
 * shown and raised to the top on Show, and hidden along with the resource window on Hide. A Hide
 * prefix keeps the inventory open while the search field has focus, and the Hide postfix then does
 * nothing. The smelter prefixes fall back to the store when the bag lacks the item: they take one
 * unit, claim ownership, send the station's RPC, and refresh the UI.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;
using Jotunn.GUI;
using BepInEx;

namespace ValheimResourceInventoryMod
{
    // Patch to add an "Items" button to the inventory window
    [HarmonyPatch(typeof(InventoryGui))]
    public class InventoryGuiPatch
    {
        /// <summary>
        /// Holds one shared button; each Awake that finds the panels replaces this reference with a
        /// new button.
        /// </summary>
        private static GameObject resourceButton;

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void PostfixAwake(InventoryGui __instance)
        {
            CreateResourceButton(__instance);
        }

        /// <summary>
        /// Returns early when the root or Player child is missing, and the reference then keeps its
        /// previous value; Show and Hide skip a null button.
        /// </summary>
        private static void CreateResourceButton(InventoryGui inventoryGui)
        {
            // Find the root canvas
            Transform root = inventoryGui.transform.Find("root");
            if (root == null) return;

            // Find Player panel
            Transform playerPanel = root.Find("Player");
            if (playerPanel == null) return;

            // Create button GameObject
            resourceButton = new GameObject("ResourceButton", typeof(RectTransform));
            resourceButton.transform.SetParent(playerPanel, false);

            // Get RectTransform
            RectTransform buttonRect = resourceButton.GetComponent<RectTransform>();
            Image buttonImage = resourceButton.AddComponent<Image>();
            Button button = resourceButton.AddComponent<Button>();

            // Position relative to bottom center
            buttonRect.anchorMin = new Vector2(0.5f, 0f);
            buttonRect.anchorMax = new Vector2(0.5f, 0f);
            // A pivot outside 0..1 moves the rect off its anchor: with a size of 120 by 35, x 2
            // places it 240 to 120 left of the panel's bottom center, and y 1.5 places it 52.5 to
            // 17.5 below it.
            buttonRect.pivot = new Vector2(2f, 1.5f);
            buttonRect.sizeDelta = new Vector2(120, 35);
            buttonRect.anchoredPosition = new Vector2(0, 0);

            // Style button
            buttonImage.sprite = GUIManager.Instance.GetSprite("button");
            buttonImage.type = Image.Type.Sliced;
            buttonImage.color = Color.white;

            // Set button colors similar to Valheim UI
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.95f, 0.95f, 0.95f, 1f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            // In a ColorTint transition, selectedColor applies while the button keeps selection
            // after a click.
            colors.selectedColor = GUIManager.Instance.ValheimOrange;
            button.colors = colors;

            // Create text
            var buttonText = ResourceTMPHelper.CreateText("Text", resourceButton.transform);
            // Full-stretch anchors with zero offsets make the label fill the button.
            var textRect = buttonText.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            buttonText.text = "Items";
            buttonText.fontSize = 16f;
            buttonText.alignment = TextAlignmentOptions.Center;
            buttonText.color = Color.white;
            buttonText.enableWordWrapping = false;
            // The label does not catch raycasts, so clicks on the text reach the Button's Image
            // underneath.
            buttonText.raycastTarget = false;

            // Add drag functionality
            resourceButton.AddComponent<DragWindowCntrl>();

            // Add click event
            button.onClick.AddListener(() =>
            {
                // The resource UI is looked up at click time, so the listener works even if the UI
                // was created after Awake.
                var ui = ResourceInventoryMod.ResourceUI;
                if (ui != null)
                {
                    ui.Toggle();
                }
            });

            // Hide by default
            resourceButton.SetActive(false);
        }

        [HarmonyPatch("Show")]
        [HarmonyPostfix]
        public static void PostfixShow(InventoryGui __instance, Container container, int activeGroup)
        {
            // Show our button when inventory opens
            if (resourceButton != null)
            {
                resourceButton.SetActive(true);
                // Move to end of hierarchy so it renders last (on top)
                resourceButton.transform.SetAsLastSibling();
            }

            // The setting is read on every Show, so a change takes effect the next time the
            // inventory opens.
            if (ResourceInventoryMod.AutoShowWithInventory.Value)
            {
                var ui = ResourceInventoryMod.ResourceUI;
                ui?.Show();
            }
        }

        [HarmonyPatch("Hide")]
        [HarmonyPostfix]
        public static void PostfixHide(bool __runOriginal)
        {
            // A Hide refused while the search field has focus leaves the inventory open.
            if (!__runOriginal) return;

            // Hide our button when inventory closes
            if (resourceButton != null)
            {
                resourceButton.SetActive(false);
            }

            // Resource UI management
            var ui = ResourceInventoryMod.ResourceUI;
            ui?.Hide();
        }
    }

    // Patch to prevent InventoryGui.Hide() when search field is focused
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGui_Hide_Patch
    {
        /// <summary>
        /// The close is refused only while the resource window is visible and its search field is
        /// focused; in every other case Hide runs normally.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (ResourceUI.Instance != null && ResourceUI.Instance.IsVisible())
            {
                if (ResourceUI.Instance.IsSearchFieldFocused())
                {
                    return false; // Skip hide - search field is focused
                }
            }
            return true; // Allow hide normally
        }
    }

    // ---- Smelter Station Patches ----

    internal static class SmelterStationPatchesHelper
    {
        /// <summary>
        /// Find a non-empty slot for an item by shared name with quality of at most 1 (for Smelter)
        /// </summary>
        public static CustomInventorySlot FindSlotBySharedName(ResourceUI ui, string sharedName)
        {
            // Returns the first qualifying slot in list order, or null.
            foreach (var slot in ui.inventorySlots)
            {
                if (slot.SharedName == sharedName && slot.Quality <= 1 && slot.Stack > 0)
                    return slot;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    internal static class Smelter_OnAddFuel_Patch
    {
        static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return true;

            var fuelItemName = __instance.m_fuelItem.m_itemData.m_shared.m_name;

            // A wrong item is refused here; a null item, as from a plain press, goes on to the
            // fuel checks.
            if (item != null && item.m_shared.m_name != fuelItemName)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wrongitem", 0, null);
                __result = false;
                return false;
            }

            var currentFuel = Traverse.Create(__instance).Method("GetFuel").GetValue<float>();
            // Example: with m_maxFuel 10, a fuel of 9.5 is above 9 and counts as full, while
            // exactly 9 still leaves room for one more.
            if (currentFuel > __instance.m_maxFuel - 1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull", 0, null);
                __result = false;
                return false;
            }

            // When the bag holds fuel, vanilla takes it from the bag.
            if (user.GetInventory().HaveItem(fuelItemName, true))
                return true;

            var slot = SmelterStationPatchesHelper.FindSlotBySharedName(ui, fuelItemName);
            if (slot != null && slot.Stack > 0)
            {
                slot.Stack--;
                if (slot.Stack <= 0)
                    ui.inventorySlots.Remove(slot);

                user.Message(MessageHud.MessageType.Center, $"$msg_added {fuelItemName}", 0, null);
                var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                if (nview != null)
                {
                    // Ownership is claimed before the RPC whenever this peer does not own the
                    // smelter's view.
                    if (!nview.IsOwner()) nview.ClaimOwnership();
                    nview.InvokeRPC("RPC_AddFuel");
                }

                ui.OnResourcesChanged();
                __result = true;
                return false;
            }

            // With no fuel in bag or store, the add is refused and vanilla is skipped.
            user.Message(MessageHud.MessageType.Center, $"$msg_donthaveany {fuelItemName}", 0, null);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    internal static class Smelter_OnAddOre_Patch
    {
        static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var ui = ResourceInventoryMod.ResourceUI;
            if (ui == null || ui.inventorySlots == null) return true;

            var queueSize = Traverse.Create(__instance).Method("GetQueueSize").GetValue<int>();
            // The queue size comes from the private GetQueueSize; reaching m_maxOre refuses any
            // add, whether or not an item was given.
            if (queueSize >= __instance.m_maxOre)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull", 0, null);
                __result = false;
                return false;
            }

            if (item != null)
            {
                // Direct ore add
                string prefabName = item.m_dropPrefab.name;
                // Allowance is checked by prefab name, while the bag and store lookups use the
                // shared name.
                bool allowed = Traverse.Create(__instance).Method("IsItemAllowed", prefabName).GetValue<bool>();
                
                if (!allowed)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_wontwork", 0, null);
                    __result = false;
                    return false;
                }

                if (user.GetInventory().HaveItem(item.m_shared.m_name, true))
                    return true;

                var slot = SmelterStationPatchesHelper.FindSlotBySharedName(ui, item.m_shared.m_name);
                if (slot != null && slot.Stack > 0)
                {
                    slot.Stack--;
                    if (slot.Stack <= 0)
                        ui.inventorySlots.Remove(slot);

                    user.Message(MessageHud.MessageType.Center, $"$msg_added {item.m_shared.m_name}", 0, null);

                    var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (nview != null)
                    {
                        if (!nview.IsOwner()) nview.ClaimOwnership();
                        nview.InvokeRPC("RPC_AddOre", prefabName, false);
                    }

                    // m_addedOreTime is set to the current time, and the animation is started only
                    // when the station has a non-zero add-ore animation duration.
                    Traverse.Create(__instance).Field("m_addedOreTime").SetValue(Time.time);
                    if (__instance.m_addOreAnimationDuration > 0f)
                        SetAnimation(__instance, true);

                    ui.OnResourcesChanged();
                    __result = true;
                    return false;
                }

                user.Message(MessageHud.MessageType.Center, $"$msg_donthaveany {item.m_shared.m_name}", 0, null);
                __result = false;
                return false;
            }
            else
            {
                // No item provided... find processable ore manually
                var playerInv = user.GetInventory();
                // First pass: if the bag holds any conversion input, vanilla handles the press, so
                // the store is used only when the bag has none of them.
                foreach (var conv in __instance.m_conversion)
                {
                    if (conv.m_from == null) continue;
                    string oreName = conv.m_from.m_itemData.m_shared.m_name;
                    if (playerInv.HaveItem(oreName, true))
                        return true;
                }

                // Second pass, in conversion order: the first input with a non-empty store slot is
                // loaded, one unit per call.
                foreach (var conv in __instance.m_conversion)
                {
                    if (conv.m_from == null) continue;
                    string oreName = conv.m_from.m_itemData.m_shared.m_name;
                    string prefabName = conv.m_from.gameObject.name;

                    var slot = SmelterStationPatchesHelper.FindSlotBySharedName(ui, oreName);
                    if (slot != null && slot.Stack > 0)
                    {
                        slot.Stack--;
                        if (slot.Stack <= 0)
                            ui.inventorySlots.Remove(slot);

                        user.Message(MessageHud.MessageType.Center, $"$msg_added {oreName}", 0, null);

                        var nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                        if (nview != null)
                        {
                            if (!nview.IsOwner()) nview.ClaimOwnership();
                            nview.InvokeRPC("RPC_AddOre", prefabName, false);
                        }

                        Traverse.Create(__instance).Field("m_addedOreTime").SetValue(Time.time);
                        if (__instance.m_addOreAnimationDuration > 0f)
                            SetAnimation(__instance, true);

                        ui.OnResourcesChanged();
                        __result = true;
                        return false;
                    }
                }

                // Reached when neither bag nor store holds any input.
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems", 0, null);
                __result = false;
                return false;
            }
        }
        
        /// <summary>
        /// Only animators that are active in the hierarchy are changed, and each gets both the bool
        /// and the float parameter.
        /// </summary>
        static void SetAnimation(Smelter smelter, bool active)
        {
            foreach (var animator in smelter.m_animators)
            {
                if (animator.gameObject.activeInHierarchy)
                {
                    animator.SetBool("active", active);
                    animator.SetFloat("activef", active ? 1f : 0f);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
    internal static class Smelter_RPC_AddOre_Patch
    {
        static void Prefix(Smelter __instance, long sender, string name)
        {
        }

        static void Postfix(Smelter __instance, long sender, string name)
        {
            int queueSizeAfter = Traverse.Create(__instance).Method("GetQueueSize").GetValue<int>();
        }
    }
}
