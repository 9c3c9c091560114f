/*
 * Runs one floating tooltip panel that follows the mouse. Create puts the controller on a new
 * RectTransform under the given parent, and Build sets up a hidden panel that ignores raycasts,
 * with a topic text and a body text. Show records which trigger owns the panel, fills in the text,
 * sizes the panel with LayoutTooltip and then positions it. While the panel is active, Update
 * moves it with the cursor each frame. Hide called with an owner does nothing unless that owner
 * still holds the panel, so a late pointer-exit from one cell cannot close a tooltip that another
 * cell opened.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;

namespace ValheimResourceInventoryMod
{
    public class ResourceTooltipController : MonoBehaviour
    {
        RectTransform root;
        RectTransform topicRect;
        RectTransform bodyRect;
        TextMeshProUGUI topicText;
        TextMeshProUGUI bodyText;
        CanvasGroup canvasGroup;
        Canvas canvas;
        RectTransform canvasRect;
        ResourceCellTooltipTrigger currentOwner;
        /// <summary>
        /// Canvas units added to the cursor position, 20 to the right and 20 down, since y grows
        /// upward.
        /// </summary>
        readonly Vector2 mouseOffset = new Vector2(20f, -20f);

        /// <summary>
        /// The panel is always MaxWidth wide and at least MinHeight tall; Padding insets the text
        /// on every side and Gap separates topic from body.
        /// </summary>
        const float MaxWidth = 420f;
        const float MinHeight = 80f;
        const float Padding = 16f;
        const float Gap = 6f;
        const float ScreenPadding = 8f;

        public static ResourceTooltipController Create(Transform parent)
        {
            var go = new GameObject("ResourceTooltipPersistent", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var controller = go.AddComponent<ResourceTooltipController>();
            controller.Build();
            return controller;
        }

        void Build()
        {
            ResourceTMPHelper.EnsureInitialized();

            // With anchors and pivot at the top-left, anchoredPosition is the panel's top-left
            // corner measured from the parent's top-left corner, so points below the top have
            // negative y; PositionRelativeToMouse depends on this.
            root = GetComponent<RectTransform>();
            
            // Set anchors to top-left in canvas space for mouse positioning
            root.anchorMin = new Vector2(0, 1);
            root.anchorMax = new Vector2(0, 1);
            root.pivot = new Vector2(0, 1);
            
            // Set initial size (will be updated in LayoutTooltip)
            root.sizeDelta = new Vector2(MaxWidth, MinHeight);

            // A fully transparent panel that blocks no raycasts cannot steal pointer events from
            // the cells underneath it.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var img = gameObject.AddComponent<Image>();
            img.sprite = GUIManager.Instance.GetSprite("woodpanel_trophys");
            img.type = Image.Type.Sliced;
            img.color = new Color(0.05f, 0.05f, 0.08f, 0.97f);
            img.raycastTarget = false;

            topicText = ResourceTMPHelper.CreateText("Topic", transform);
            topicRect = topicText.rectTransform;
            topicText.fontSize = 18f;
            topicText.color = GUIManager.Instance.ValheimOrange;
            topicText.alignment = TextAlignmentOptions.TopLeft;
            topicText.enableWordWrapping = true;
            topicText.raycastTarget = false;

            bodyText = ResourceTMPHelper.CreateText("Body", transform);
            bodyRect = bodyText.rectTransform;
            bodyText.fontSize = 15f;
            bodyText.color = Color.white;
            bodyText.alignment = TextAlignmentOptions.TopLeft;
            bodyText.enableWordWrapping = true;
            bodyText.raycastTarget = false;

            // The canvas is looked up once here; if none is found, UpdatePosition retries the
            // lookup later.
            canvas = GetComponentInParent<Canvas>();
            canvasRect = canvas != null ? canvas.transform as RectTransform : null;

            gameObject.SetActive(false);
        }

        void Update()
        {
            if (gameObject.activeSelf) UpdatePosition();
        }

        public void Show(ResourceCellTooltipTrigger owner, string topic, string body, RectTransform anchor = null)
        {
            currentOwner = owner;
            // SetAsLastSibling runs on every Show, so the panel draws after its siblings.
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            
            // Always bring tooltip to front so it renders above all modals
            transform.SetAsLastSibling();

            topicText.text = topic ?? string.Empty;
            bodyText.text = body ?? string.Empty;
            // Layout must come before UpdatePosition, because the clamping there reads the
            // root.sizeDelta that LayoutTooltip sets.
            LayoutTooltip();
            canvasGroup.alpha = 1f;
            UpdatePosition();
        }

        public void Hide(ResourceCellTooltipTrigger owner = null)
        {
            // A call with no owner always hides the panel; a call from a trigger that no longer
            // owns it is ignored.
            if (owner != null && currentOwner != owner) return;
            currentOwner = null;
            canvasGroup.alpha = 0f;
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        void LayoutTooltip()
        {
            // Text wraps at 420 - 2*16 = 388. With a topic 22 high and a body 40 high, the total
            // is 16+22+6+40+16 = 100; with an empty topic and a body 20 high it is 52, which is
            // raised to 80.
            float width = MaxWidth - (Padding * 2);

            float topicHeight = 0f;
            if (!string.IsNullOrEmpty(topicText.text))
                topicHeight = Mathf.Ceil(topicText.GetPreferredValues(topicText.text, width, 0f).y);
            float bodyHeight = Mathf.Ceil(bodyText.GetPreferredValues(bodyText.text, width, 0f).y);

            float totalHeight = Padding + topicHeight + (topicHeight > 0 ? Gap : 0f) + bodyHeight + Padding;
            totalHeight = Mathf.Max(MinHeight, totalHeight);
            root.sizeDelta = new Vector2(MaxWidth, totalHeight);

            // Position topic at top-left of bubble
            topicRect.anchorMin = new Vector2(0f, 1f);
            topicRect.anchorMax = new Vector2(1f, 1f);
            topicRect.pivot = new Vector2(0.5f, 1f);
            topicRect.anchoredPosition = new Vector2(0f, -Padding);
            // Stretch anchors with a centered pivot and a width delta of -32 inset the text 16 on
            // each side.
            topicRect.sizeDelta = new Vector2(-(Padding * 2), topicHeight);

            // Position body below topic
            float bodyY = Padding + topicHeight + (topicHeight > 0 ? Gap : 0f);
            bodyRect.anchorMin = new Vector2(0f, 1f);
            bodyRect.anchorMax = new Vector2(1f, 1f);
            bodyRect.pivot = new Vector2(0.5f, 1f);
            bodyRect.anchoredPosition = new Vector2(0f, -bodyY);
            bodyRect.sizeDelta = new Vector2(-(Padding * 2), bodyHeight);

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        }

        void UpdatePosition()
        {
            // When the canvas is only found on this call, positioning waits until the next call.
            if (canvasRect == null)
            {
                canvas = GetComponentInParent<Canvas>();
                canvasRect = canvas != null ? canvas.transform as RectTransform : null;
                if (canvasRect == null) return;
            }
            else
            {
                PositionRelativeToMouse();
            }
        }

        void PositionRelativeToMouse()
        {
            // Overlay canvases take a null camera in the screen-to-local conversion.
            Camera cam = null;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;

            Vector2 mouse;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, Input.mousePosition, cam, out mouse))
                return;

            float canvasWidth = canvasRect.rect.width;
            float canvasHeight = canvasRect.rect.height;

            // Position to the right of cursor (pivot is top-left)
            float x = mouse.x + (canvasWidth * 0.5f) + mouseOffset.x;
            float y = mouse.y - (canvasHeight * 0.5f) + mouseOffset.y;

            // Only get size AFTER LayoutTooltip() has set it
            float width = root.sizeDelta.x;
            float height = root.sizeDelta.y;

            // Clamp to screen
            x = Mathf.Clamp(x, ScreenPadding, canvasWidth - width - ScreenPadding);
            y = Mathf.Clamp(y, -canvasHeight + height + ScreenPadding, -ScreenPadding);

            root.anchoredPosition = new Vector2(x, y);
        }
    }
}
