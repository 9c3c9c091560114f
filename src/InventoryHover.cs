using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Hover detection for InventoryGrid items.
    ///
    /// Iterates the private `m_elements` list and tests each
    /// element's RectTransform against the current mouse position.
    /// </summary>
    internal static class InventoryHover
    {
        /// <summary>
        /// Looked up once per load; if the field is absent this stays null and every hover query
        /// returns null instead of throwing.
        /// </summary>
        private static readonly FieldInfo ElementsField =
            typeof(InventoryGrid).GetField(
                "m_elements",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// A reflection failure or a value of another type both yield null, so callers only need
        /// one check.
        /// </summary>
        private static List<InventoryElement>? GetElements(InventoryGrid grid)
        {
            if (ElementsField == null) return null;
            try
            {
                return ElementsField.GetValue(grid) as List<InventoryElement>;
            }
            catch
            {
                return null;
            }
        }

        public static InventoryElement? GetHoveredElement(InventoryGrid grid)
        {
            if (grid == null) return null;

            var elements = GetElements(grid);
            if (elements == null) return null;

            Vector3 mouse = Input.mousePosition;

            // Elements are tested in list order and the first whose rect contains the mouse wins.
            foreach (var element in elements)
            {
                if (element == null) continue;

                RectTransform? rect = element.GetElementRectTransform();
                if (rect == null) continue;

                // Point expressed in element-local space
                Vector2 local  = rect.InverseTransformPoint(mouse);

                // The mouse point and rect.rect are both in the element's local space, so the test
                // accounts for the element's position, pivot and scale.
                Rect hitArea   = rect.rect;

                if (hitArea.Contains(local))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the ItemData that is currently hovered, or null.
        /// The `screenPosition` is set to the world position of the
        /// hovered element so the tooltip can be anchored there.
        /// </summary>
        public static ItemDrop.ItemData? GetHoveredItem(InventoryGrid grid)
        {
            // Convenience overload for callers that do not need the anchor position.
            return GetHoveredItem(grid, out _);
        }

        public static ItemDrop.ItemData? GetHoveredItem(InventoryGrid grid, out Vector3 screenPosition)
        {
            // Defaults to the mouse position, which stays the output when nothing is hovered or
            // the lookup fails.
            screenPosition = Input.mousePosition;

            InventoryElement? element = GetHoveredElement(grid);
            if (element == null) return null;

            try
            {
                // InventoryElement stores its grid position
                Vector2i pos = element.Position;
                ItemDrop.ItemData? item = grid.GetItem(pos);

                // Fallback: ask the inventory directly at that position
                if (item == null)
                {
                    // Used only when the grid itself returns no item for that grid position.
                    item = grid.GetInventory()?.GetItemAt(pos.x, pos.y);
                }

                if (item != null)
                {
                    // Anchor the tooltip to the element's world position
                    screenPosition = element.transform.position;
                }

                return item;
            }
            catch (Exception ex)
            {
                // Failures in the game lookups are logged and treated as nothing hovered.
                ModLog.Warn($"Hover: GetItem failed: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }
    }
}
