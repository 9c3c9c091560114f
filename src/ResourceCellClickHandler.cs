using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Right clicks arrive through OnPointerClick. Keyboard hotkeys are polled in Update by testing
    /// the mouse against this cell's rect every frame, not through pointer events.
    /// </summary>
    public class ResourceCellClickHandler : MonoBehaviour, IPointerClickHandler
    {
        CustomInventorySlot slot;
        ResourceUI resourceUI;

        public void Init(string name, int count, ResourceUI ui)
        {
            resourceUI = ui;
        }

        public void SetData(string name, int count)
        {
        }

        public void SetSlot(CustomInventorySlot itemSlot)
        {
            slot = itemSlot;
        }
        
        public CustomInventorySlot GetSlot()
        {
            return slot;
        }

        /// <summary>
        /// Only right clicks act, and only when Select Quantity or Move One is bound to Mouse1.
        /// Select Quantity is tested first, so it wins if both are bound. A slot without stack
        /// operations falls back to moving a single item.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (slot == null)
                return;

            // Check for modifier keys to determine amount
            var selectQtyShortcut = ResourceInventoryMod.HotkeySelectQuantity.Value;
            var moveOneShortcut = ResourceInventoryMod.HotkeyMoveOne.Value;
            
            // Check if this is a right-click
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                // Check "Select Quantity" - if user defined Mouse, use IsShortcutPressed
                if (selectQtyShortcut.MainKey == KeyCode.Mouse1 && ResourceInventoryMod.IsShortcutPressed(selectQtyShortcut, KeyCode.Mouse1))
                {
                    // Select Quantity modifier is held - open dialog
                    if (slot.CanDoStackOperations())
                        resourceUI.ShowMoveAmountDialog(slot, slot.Stack);
                    else
                        resourceUI.MoveItemToInventory(slot, 1);
                }
                // Check "Move 1 Item" - if user defined Mouse
                else if (moveOneShortcut.MainKey == KeyCode.Mouse1 && ResourceInventoryMod.IsShortcutPressed(moveOneShortcut, KeyCode.Mouse1))
                {
                    // Move 1 Item modifier is held - move 1
                    resourceUI.MoveItemToInventory(slot, 1);
                }
            }
        }

        /// <summary>
        /// Nothing runs while the search field has focus. Delete, a successful Use and a drop that
        /// could not be made return early, so no other hotkey runs in that frame. The later
        /// hotkeys do not exclude each other, so several bound to the same key all fire.
        /// </summary>
        void Update()
        {
            // Clear stale reference: if our slot is no longer in resourceUI.inventorySlots, stop using it
            if (slot != null && !resourceUI.inventorySlots.Contains(slot))
            {
                // Drops the reference once the slot leaves the list, for example after a delete or
                // drop-all, so hotkeys never act on a removed slot.
                slot = null;
            }
            
            if (slot == null || resourceUI == null)
                return;
            
            // Check if mouse is hovering over this cell
            var rt = GetComponent<RectTransform>();
            if (rt == null)
                return;
                
            Vector2 localMousePosition;
            Vector2 mousePosition = Input.mousePosition;
            // A null camera matches a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mousePosition, null, out localMousePosition);
            bool isHovered = rt.rect.Contains(localMousePosition);
            
            if (!isHovered)
                return;

            // Keys typed into the search field are text, not hotkeys.
            if (resourceUI.IsSearchFieldFocused())
                return;
            
            // Delete = destroy item immediately
            if (Input.GetKeyDown(KeyCode.Delete))
            {
                // Delete is a fixed key, not a config shortcut. It destroys the whole stack
                // without confirmation.
                DeleteItem();
                return;
            }
            
            // Use item (configurable) - consumes 1 first consumable of this type
            var useShortcut = ResourceInventoryMod.HotkeyUseItem.Value;
            // Mouse bindings are excluded here, and typing in the search field must not consume
            // items. Non-consumable slots fall through to the remaining hotkeys.
            if (useShortcut.MainKey != KeyCode.None &&
                useShortcut.MainKey != KeyCode.Mouse0 &&
                useShortcut.MainKey != KeyCode.Mouse1 &&
                useShortcut.MainKey != KeyCode.Mouse2 &&
                !resourceUI.IsSearchFieldFocused() &&
                ResourceInventoryMod.IsShortcutDown(useShortcut))
            {
                if (resourceUI.IsConsumableSlot(slot))
                {
                    resourceUI.UseItemFromCustom(slot);
                    return;
                }
            }
            
            // Add item to cooking priority (configurable)
            var prioritizeShortcut = ResourceInventoryMod.HotkeyPrioritizeItem.Value;
            if (prioritizeShortcut.MainKey != KeyCode.None && Input.GetKeyDown(prioritizeShortcut.MainKey))
            {
                bool modifiersMatch = true;
                // Modifiers are matched by searching the serialized shortcut text for "Control",
                // "Shift" and "Alt". Either the left or the right key satisfies each one, and
                // extra held modifiers are not rejected.
                var serialized = prioritizeShortcut.Serialize();
                if (serialized.Contains("Control") && (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))) modifiersMatch = false;
                if (serialized.Contains("Shift") && (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))) modifiersMatch = false;
                if (serialized.Contains("Alt") && (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))) modifiersMatch = false;

                if (modifiersMatch)
                {
                    if (resourceUI.IsItemCookable(slot.SharedName))
                    {
                        // Set this as the prioritized item
                        ResourceUI.PrioritizedItemForCooking = slot.SharedName;
                        var itemName = resourceUI.GetLocalizedName(slot.SharedName);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Prioritized for cooking: {itemName}");
                        // PrioritizedItemForCooking is static and holds one item name, so this
                        // replaces any earlier choice. The refresh redraws the priority border.
                        resourceUI.OnResourcesChanged(); // Refresh to show new border
                    }
                    else
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This item cannot be cooked");
                    }
                }
            }
            
            // Move item (configurable)
            // Skip if it's a mouse shortcut (those are handled in OnPointerClick)
            var moveOneShortcut = ResourceInventoryMod.HotkeyMoveOne.Value;
            if (moveOneShortcut.MainKey != KeyCode.Mouse0 && moveOneShortcut.MainKey != KeyCode.Mouse1 && moveOneShortcut.MainKey != KeyCode.Mouse2)
            {
                if (ResourceInventoryMod.IsShortcutDown(moveOneShortcut))
                {
                    resourceUI.MoveItemToInventory(slot, 1);
                }
            }
            
            // Open quantity selector modal (configurable)
            // Skip if it's a mouse shortcut (those are handled in OnPointerClick)
            var selectQtyShortcut = ResourceInventoryMod.HotkeySelectQuantity.Value;
            if (selectQtyShortcut.MainKey != KeyCode.Mouse0 && selectQtyShortcut.MainKey != KeyCode.Mouse1 && selectQtyShortcut.MainKey != KeyCode.Mouse2)
            {
                if (ResourceInventoryMod.IsShortcutDown(selectQtyShortcut))
                {
                    if (slot.CanDoStackOperations())
                        resourceUI.ShowMoveAmountDialog(slot, slot.Stack);
                    else
                        resourceUI.MoveItemToInventory(slot, 1);
                }
            }
            
            // Drop 1 item to floor (configurable) - skip if it's a mouse shortcut
            var dropOneShortcut = ResourceInventoryMod.HotkeyDropOne.Value;
            if (dropOneShortcut.MainKey != KeyCode.Mouse0 && dropOneShortcut.MainKey != KeyCode.Mouse1 && dropOneShortcut.MainKey != KeyCode.Mouse2)
            {
                if (ResourceInventoryMod.IsShortcutDown(dropOneShortcut))
                {
                    // Drop one item to floor
                    var itemData = slot.ToItemData();
                    // The slot is removed from the list once its count reaches zero. A full
                    // refresh then rebuilds the cells; otherwise only this cell's amount text is
                    // updated. Only an item that lands in the world leaves the store.
                    if (itemData != null)
                    {
                        // Create a copy with only 1 item
                        itemData.m_stack = 1;

                        // Drop to world
                        var resourceDrop = GetComponent<ResourceDrop>();
                        if (resourceDrop == null || !resourceDrop.TryDropItemToWorld(itemData, 1))
                            return;

                        slot.Stack--; // Decrease our slot
                        
                        bool wasRemoved = false;
                        if (slot.Stack <= 0)
                        {
                            resourceUI.inventorySlots.Remove(slot);
                            wasRemoved = true;
                        }
                        
                        if (wasRemoved)
                        {
                            resourceUI.OnResourcesChanged();
                        }
                        else
                        {
                            resourceUI.UpdateSlotAmount(slot);
                        }
                    }
                }
            }
            
            // Drop all items of this type to floor (configurable) - skip if it's a mouse shortcut
            var dropAllShortcut = ResourceInventoryMod.HotkeyDropAll.Value;
            if (dropAllShortcut.MainKey != KeyCode.Mouse0 && dropAllShortcut.MainKey != KeyCode.Mouse1 && dropAllShortcut.MainKey != KeyCode.Mouse2)
            {
                if (ResourceInventoryMod.IsShortcutDown(dropAllShortcut))
                {
                    // Drop-all needs stack operations; without them this key does nothing.
                    if (slot.CanDoStackOperations())
                    {
                        // Drop all items to floor
                        var itemData = slot.ToItemData();
                        if (itemData != null)
                        {
                            // Create a copy with all items
                            var totalItems = slot.Stack;
                            itemData.m_stack = totalItems;

                            // Drop to world; only a stack that lands there leaves the store.
                            var resourceDrop = GetComponent<ResourceDrop>();
                            if (resourceDrop == null || !resourceDrop.TryDropItemToWorld(itemData, totalItems))
                                return;

                            slot.Stack = 0;
                            
                            resourceUI.inventorySlots.Remove(slot);
                            
                            resourceUI.OnResourcesChanged();
                        }
                    }
                }
            }
            
            // Quick move to container (configurable)
            var quickMoveShortcut = ResourceInventoryMod.HotkeyQuickMoveToContainer.Value;
            // There is no mouse-binding check here. A container counts as open when InventoryGui's
            // private m_currentContainer, read through Harmony's Traverse, is set, and the whole
            // stack is moved.
            if (ResourceInventoryMod.IsShortcutDown(quickMoveShortcut))
            {
                if (InventoryGui.instance != null)
                {
                    var container = Traverse.Create(InventoryGui.instance).Field("m_currentContainer").GetValue<Container>();
                    if (container != null)
                    {
                        resourceUI.MoveItemToContainer(slot, slot.Stack);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the whole stack and drops or returns nothing. Name, quality and count are
        /// captured before removal for the message; quality 3 shows " [3★]", and quality 1 shows
        /// nothing.
        /// </summary>
        void DeleteItem()
        {
            if (slot == null || resourceUI == null)
                return;
                
            if (Player.m_localPlayer == null)
                return;
            
            // Get item name for message
            var itemName = resourceUI.GetLocalizedName(slot.SharedName);
            var quality = slot.Quality > 1 ? $" [{slot.Quality}★]" : "";
            var stackAmount = slot.Stack;
            
            // Remove from inventory slots
            resourceUI.inventorySlots.Remove(slot);
            
            // Play button SFX
            var deleteSfxPrefab = resourceUI.GetButtonSfxPrefab();
            if (deleteSfxPrefab != null)
            {
                var sfx = UnityEngine.Object.Instantiate(deleteSfxPrefab);
                sfx.SetActive(true);
            }
            
            // Show message
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"Destroyed: {itemName}{quality} x{stackAmount}");
            
            // Update UI
            resourceUI.OnResourcesChanged();
        }
    }
}
