/*
 * Shows one reusable tooltip panel with an orange topic line over a white body text, placed beside
 * whichever rect it was last shown for. Create builds the object under a parent, and Build sets up
 * the background, both texts and the canvas lookup, then leaves the object inactive. Show stores
 * the calling trigger and anchor, fills the texts, sizes the panel in LayoutTooltip and positions
 * it; Update keeps repositioning it each frame while it is active. Hide takes effect only for the
 * trigger that last showed the tooltip, or for a call with no owner.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimResourceInventoryMod
{
    public class FilterTooltipController : MonoBehaviour
    {
        /// <summary>
        /// root is this object's own RectTransform; its sizeDelta, written by LayoutTooltip, is
        /// what UpdatePosition reads as the tooltip size.
        /// </summary>
        private RectTransform root;
        private RectTransform topicRect;
        private RectTransform bodyRect;
        private TextMeshProUGUI topicText;
        private TextMeshProUGUI bodyText;
        private CanvasGroup canvasGroup;
        
        /// <summary>
        /// Found once in Build from the parents; if there is none, canvasRect stays null and
        /// UpdatePosition returns without moving the tooltip.
        /// </summary>
        private Canvas canvas;
        private RectTransform canvasRect;
        
        /// <summary>
        /// The trigger that last called Show, compared in Hide so an earlier trigger cannot hide a
        /// tooltip that another trigger now owns; currentAnchor is the rect the tooltip is placed
        /// beside.
        /// </summary>
        private ResourceCellTooltipTrigger currentOwner;
        private RectTransform currentAnchor;

        private const float MaxWidth = 200f;
        private const float MinHeight = 80f;
        private const float Padding = 16f;
        private const float Gap = 6f;
        /// <summary>
        /// Negative, so the clamps in UpdatePosition let the tooltip extend 230 units past each
        /// half-canvas bound rather than keeping it inside.
        /// </summary>
        private const float ScreenPadding = -230f;
        private const float AnchorOffsetX = 15f;

        /// <summary>
        /// The parent should sit under a Canvas before Build runs, because Build looks up the
        /// canvas only once through GetComponentInParent.
        /// </summary>
        public static FilterTooltipController Create(Transform parent)
        {
            var go = new GameObject("FilterTooltipPersistent", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            
            var controller = go.AddComponent<FilterTooltipController>();
            controller.Build();
            return controller;
        }

        private void Build()
        {
            ResourceTMPHelper.EnsureInitialized();

            root = GetComponent<RectTransform>();
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(1f, -2f);
            root.sizeDelta = new Vector2(MaxWidth, MinHeight);

            // Starts invisible and never blocks raycasts or takes input, so the pointer keeps
            // reaching the cells under it.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var bg = gameObject.AddComponent<Image>();
            bg.sprite = global::Jotunn.Managers.GUIManager.Instance.GetSprite("woodpanel_trophys");
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.05f, 0.05f, 0.08f, 0.97f);
            bg.raycastTarget = false;


            topicText = ResourceTMPHelper.CreateText("Topic", transform);
            topicRect = topicText.rectTransform;
            topicText.fontSize = 18f;
            topicText.color = global::Jotunn.Managers.GUIManager.Instance.ValheimOrange;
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

            canvas = GetComponentInParent<Canvas>();
            canvasRect = canvas != null ? canvas.transform as RectTransform : null;

            // Starts inactive; Show activates it.
            gameObject.SetActive(false);
        }
        
        private void Update()
        {
            if (gameObject.activeSelf)
                UpdatePosition();
        }

        public void Show(ResourceCellTooltipTrigger owner, string topic, string body, RectTransform anchor)
        {
            currentOwner = owner;
            currentAnchor = anchor;

            if (!gameObject.activeSelf)
                gameObject.SetActive(true);

            // Moving it last among its siblings makes it draw over them.
            transform.SetAsLastSibling();

            topicText.text = topic ?? string.Empty;
            bodyText.text = body ?? string.Empty;
            
            // Layout runs before UpdatePosition because the position clamps read root.sizeDelta,
            // which LayoutTooltip sets for the new text.
            LayoutTooltip();
            canvasGroup.alpha = 1f;
            UpdatePosition();
        }

        public void Hide(ResourceCellTooltipTrigger owner = null)
        {
            // A null owner hides unconditionally; a given owner hides only if it still owns the
            // tooltip.
            if (owner != null && currentOwner != owner)
                return;

            currentOwner = null;
            currentAnchor = null;
            canvasGroup.alpha = 0f;
            
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }

        private void LayoutTooltip()
        {
            // Text is measured at the panel width minus padding on both sides: 200 - 2 * 16 = 168.
            float innerWidth = MaxWidth - (Padding * 2f);
            float topicHeight = 0f;
            
            if (!string.IsNullOrEmpty(topicText.text))
            {
                // Height comes from TextMeshPro's preferred size at that width with no height
                // limit, rounded up; an empty topic keeps 0, so neither its height nor the gap is
                // counted.
                topicHeight = Mathf.Ceil(topicText.GetPreferredValues(topicText.text, innerWidth, 0f).y);
            }

            float bodyHeight = Mathf.Ceil(bodyText.GetPreferredValues(bodyText.text, innerWidth, 0f).y);

            float totalHeight = Padding + 
                              topicHeight + (topicHeight > 0f ? Gap : 0f) + 
                              bodyHeight + 
                              Padding;

            // Example: topic 22 and body 40 give 16 + 22 + 6 + 40 + 16 = 100; an empty topic with
            // a 20-high body gives 52, which is raised to the 80 minimum.
            totalHeight = Mathf.Max(MinHeight, totalHeight);
            root.sizeDelta = new Vector2(MaxWidth, totalHeight);

            topicRect.anchorMin = new Vector2(0f, 1f);
            topicRect.anchorMax = new Vector2(1f, 1f);
            topicRect.pivot = new Vector2(0.5f, 1f);
            topicRect.anchoredPosition = new Vector2(0f, -Padding);
            // Because the anchors stretch, -Padding*2 makes the text width 200 - 32 = 168, the
            // measured innerWidth.
            topicRect.sizeDelta = new Vector2(-(Padding * 2f), topicHeight);

            // The body starts below the top padding, the topic and the gap, so with a 22-high
            // topic its top sits at -44.
            float bodyTopY = Padding + topicHeight + (topicHeight > 0f ? Gap : 0f);
            bodyRect.anchorMin = new Vector2(0f, 1f);
            bodyRect.anchorMax = new Vector2(1f, 1f);
            bodyRect.pivot = new Vector2(0.5f, 1f);
            bodyRect.anchoredPosition = new Vector2(0f, -bodyTopY);
            bodyRect.sizeDelta = new Vector2(-(Padding * 2f), bodyHeight);

            // Forces the canvas and layout to apply the new sizes at once instead of at the next
            // layout pass.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        }

        private void UpdatePosition()
        {
            if (canvasRect == null || currentAnchor == null)
                return;

            Camera cam = null;
            // Overlay canvases use no camera in the point conversion; other render modes pass
            // their world camera.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;
            
            var corners = new Vector3[4];
            // Corners come back as bottom-left, top-left, top-right, bottom-right, so the mean of
            // 2 and 3 is the middle of the anchor's right edge.
            currentAnchor.GetWorldCorners(corners);
            var right = (corners[2] + corners[3]) / 2f;

            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, right, cam, out var p);

            float cw = canvasRect.rect.width;
            float ch = canvasRect.rect.height;
            
            // Converts the canvas-centred point to offsets from the top-left anchor by adding half
            // the width and subtracting half the height, then adds a 15-unit gap to the right.
            float x = p.x + (cw * 0.5f) + AnchorOffsetX;
            float y = p.y - (ch * 0.5f);

            float tw = root.sizeDelta.x;
            float th = root.sizeDelta.y;

            float rightEdgeLimit = (cw / 2f) - (tw / 2f) - ScreenPadding;

            // Example on a 1920-wide canvas with the 200-wide tooltip: the flip happens once x +
            // 100 exceeds 960 + 230, i.e. for x above 1090; the tooltip then goes left of the
            // anchor's left edge, shifted back by 15 units plus its own width.
            if (x + (tw / 2f) > (cw / 2f) - ScreenPadding)
            {
                var left = (corners[0] + corners[1]) / 2f;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, left, cam, out p);
                x = p.x + (cw * 0.5f) - AnchorOffsetX - tw;
            }

            // With cw 1920 and tw 200 the x range is -1090 to 1090; with ch 1080 and th 80 the y
            // range is -730 to 730.
            x = Mathf.Clamp(x, -cw / 2f + tw / 2f + ScreenPadding, rightEdgeLimit);
            y = Mathf.Clamp(y, -ch / 2f + th / 2f + ScreenPadding, ch / 2f - th / 2f - ScreenPadding);

            root.anchoredPosition = new Vector2(x, y);
        }
    }
}
