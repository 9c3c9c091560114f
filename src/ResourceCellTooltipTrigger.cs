using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BepInEx.Configuration;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Hover highlight and tooltip trigger for either a resource cell or a filter button. The Init
    /// overload decides which: isFilterButton picks the highlight style, and controller or
    /// filterController picks the tooltip.
    /// </summary>
    public class ResourceCellTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// True from pointer enter or ForceHover until pointer exit, ResetHover or OnDisable.
        /// </summary>
        public bool IsHovered() => isHovered;

        /// <summary>
        /// Unlike OnPointerEnter, this shows only the hover border. It leaves the background colour
        /// unchanged and shows no tooltip.
        /// </summary>
        public void ForceHover()
        {
            isHovered = true;
            if (hoverImage != null && !isFilterButton) // Don't enable for filter button - it has its own highlight
            {
                hoverImage.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Gives the colour OnPointerEnter applies to an inactive element. For cells the alpha is
        /// forced to 0.1, so a normal colour of (0.2, 0.2, 0.2, 0.8) gives (0.2, 0.2, 0.2, 0.1).
        /// </summary>
        public Color GetHoverColor()
        {
            if (isFilterButton)
                return buttonHoverColor;
            
            return new Color(normalColor.r, normalColor.g, normalColor.b, 0.1f);
        }

        /// <summary>
        /// Unlike OnPointerExit, this hides the tooltip without checking initialized.
        /// </summary>
        public void ResetHover()
        {
            isHovered = false;
            if (hoverImage != null)
            {
                hoverImage.gameObject.SetActive(false);
            }
            if (hasBgImage && bgImage != null)
            {
                // Restore the non-hover color (active or normal)
                bgImage.color = isActive ? activeColor : normalColor;
            }
            // Always hide tooltip, even if not initialized
            if (controller != null)
            {
                controller.Hide(this);
            }
            else if (filterController != null)
            {
                filterController.Hide(this);
            }
        }

        ResourceTooltipController controller;
        FilterTooltipController filterController;
        string topic;
        string text;
        bool initialized = false;
        bool isHovered = false;
        RectTransform anchor; // For filter button, use the button's RectTransform as anchor
        Image bgImage; // Image component for hover effect
        Color normalColor = Color.white;
        /// <summary>
        /// Evaluated when the component is created; the fixed orange is used if GUIManager has no
        /// instance yet.
        /// </summary>
        Color activeColor = GUIManager.Instance?.ValheimOrange ?? new Color(1f, 0.65f, 0f); // Valheim orange
        Color cellHoverColor = new Color(0.9f, 0.9f, 0.9f, 0.1f); // White at 10% for inventory cells
        Color buttonHoverColor = new Color(0.9f, 0.9f, 0.9f, 0.9f); // White at 90% for filter buttons
        bool hasBgImage = false;
        bool isActive = false; // Track if this filter button is currently active
        bool isFilterButton = false; // Track if this is a filter button
        Image hoverImage; // Separate hover image for white border (for regular cells)

        /// <summary>
        /// normalColor is read from the Image here, so later tint changes must go through
        /// UpdateNormalColor or the next hover exit overwrites them.
        /// </summary>
        public void Init(ResourceTooltipController tooltipController, string tooltipTopic, string tooltipText)
        {
            controller = tooltipController;
            topic = tooltipTopic;
            text = tooltipText;
            initialized = true;
            isFilterButton = false;
            
            // Get background image for hover effect
            bgImage = GetComponent<Image>();
            if (bgImage != null)
            {
                normalColor = bgImage.color;
                hasBgImage = true;
            }
        }

        public void SetHoverImage(Image image)
        {
            hoverImage = image;
        }

        /// <summary>
        /// Clears controller so that hover events reach the filter tooltip, which receives this
        /// button's RectTransform as its anchor.
        /// </summary>
        public void Init(FilterTooltipController tooltipController, string tooltipTopic, string tooltipText)
        {
            controller = null;
            filterController = tooltipController;
            topic = tooltipTopic;
            text = tooltipText;
            initialized = true;
            anchor = GetComponent<RectTransform>();
            isFilterButton = true;
            
            // Get background image for hover effect
            bgImage = GetComponent<Image>();
            if (bgImage != null)
            {
                normalColor = bgImage.color;
                hasBgImage = true;
            }
        }

        /// <summary>
        /// Only the stored text changes; a tooltip already on screen keeps its old text until the
        /// next pointer enter. Null becomes empty.
        /// </summary>
        public void SetTooltip(string tooltipTopic, string tooltipText)
        {
            topic = tooltipTopic ?? string.Empty;
            text = tooltipText ?? string.Empty;
        }
        
        /// <summary>
        /// Applies at once, even over a hover tint; the next exit restores this state's colour.
        /// </summary>
        public void SetActive(bool active)
        {
            isActive = active;
            if (hasBgImage && bgImage != null)
            {
                bgImage.color = active ? activeColor : normalColor;
            }
        }
        
        /// <summary>
        /// While active, the new colour is only stored and appears once the element is deactivated.
        /// </summary>
        public void UpdateNormalColor(Color newNormalColor)
        {
            normalColor = newNormalColor;
            // If not active, update current color to normal
            if (!isActive && hasBgImage && bgImage != null)
            {
                bgImage.color = normalColor;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Background highlight immediately
            isHovered = true;
            if (hoverImage != null && !isFilterButton) // Don't enable for filter button - it has its own highlight
            {
                hoverImage.gameObject.SetActive(true);
            }
            // The active hover tint scales r by 1.2, g by 1.1 and b by 0.9, capped at 1, so orange
            // (1, 0.65, 0) becomes (1, 0.715, 0).
            if (hasBgImage && bgImage != null)
            {
                // If active (selected), use a brighter version of active color for hover
                if (isActive)
                {
                    // Brighter version of active color when hovering
                    bgImage.color = new Color(
                        Mathf.Min(activeColor.r * 1.2f, 1f),
                        Mathf.Min(activeColor.g * 1.1f, 1f),
                        Mathf.Min(activeColor.b * 0.9f, 1f),
                        activeColor.a
                    );
                }
                else
                {
                    // Different hover colors for filter buttons vs inventory cells
                    if (isFilterButton)
                    {
                        bgImage.color = buttonHoverColor; // White 90% for filter buttons
                    }
                    else
                    {
                        // Use the normal color at low opacity for inventory cells hover
                        Color lighterBg = new Color(
                            normalColor.r,
                            normalColor.g,
                            normalColor.b,
                            0.1f // 10% opacity for subtle cell hover
                        );
                        bgImage.color = lighterBg;
                    }
                }
            }
            
            // Then show tooltip
            if (initialized)
            {
                // Only reached after an Init call. When both controllers are set, the cell
                // controller wins.
                if (controller != null)
                {
                    controller.Show(this, topic, text);
                }
                else if (filterController != null)
                {
                    filterController.Show(this, topic, text, anchor);
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isHovered = false;
            if (hoverImage != null)
            {
                hoverImage.gameObject.SetActive(false);
            }
            if (hasBgImage && bgImage != null)
            {
                // Restore the non-hover color (active or normal)
                bgImage.color = isActive ? activeColor : normalColor;
            }
            
            if (initialized)
            {
                if (controller != null)
                {
                    controller.Hide(this);
                }
                else if (filterController != null)
                {
                    filterController.Hide(this);
                }
            }
        }
        
        /// <summary>
        /// Unity calls this when this object or a parent is deactivated, so a cell hidden mid-hover
        /// does not keep its border, tint or tooltip.
        /// </summary>
        void OnDisable()
        {
            // Reset hover state when object is disabled (e.g., when inventory is closed)
            isHovered = false;
            if (hoverImage != null)
            {
                hoverImage.gameObject.SetActive(false);
            }
            if (hasBgImage && bgImage != null)
            {
                bgImage.color = isActive ? activeColor : normalColor;
            }
            if (controller != null)
            {
                controller.Hide(this);
            }
            else if (filterController != null)
            {
                filterController.Hide(this);
            }
        }
        
        /// <summary>
        /// Hide(this) does nothing if another trigger currently owns the tooltip.
        /// </summary>
        void OnDestroy()
        {
            // Hide tooltip when object is destroyed
            if (controller != null)
            {
                controller.Hide(this);
            }
        }
    }
}
