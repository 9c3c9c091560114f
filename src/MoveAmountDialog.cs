/*
 * A modal dialog, built entirely in code from Jotunn GUIManager sprites and fonts, lets the player
 * pick an amount with a slider and passes it to ResourceUI.MoveItemToInventory. The amount goes
 * either by item name (legacy mode, from Create) or by CustomInventorySlot (from CreateForSlot).
 * The static Current holds the open dialog, and each factory closes the previous one before
 * building a new one. Building blocks game input; Close unblocks it and destroys the object, and
 * OnDestroy unblocks only when Close never ran. Clicking the overlay, pressing Cancel or pressing
 * Escape closes the dialog, while OK and Enter confirm the amount.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimResourceInventoryMod
{
    /// <summary>
    /// Dialog for selecting amount to move from a resource pile to the player's inventory.
    /// Supports both legacy item-name mode and slot-based mode.
    /// </summary>
    public class MoveAmountDialog : MonoBehaviour
    {
        // Static instance to ensure only one dialog is open at a time
        public static MoveAmountDialog? Current { get; private set; }
        
        private RectTransform root;
        private RectTransform panelRect;
        private Slider amountSlider;
        private TextMeshProUGUI amountValueText;
        private TextMeshProUGUI maxText;
        private Button confirmButton;
        private Button cancelButton;
        
        /// <summary>
        /// Set only by BuildForSlot, so it stays null in legacy mode. OnConfirm and CreateTitle
        /// check both the mode flag and null before using it.
        /// </summary>
        private CustomInventorySlot slot;
        private string itemName;
        /// <summary>
        /// At least 1 after either Build method. It is the slider's upper bound and the clamp limit
        /// in OnConfirm.
        /// </summary>
        private int maxAmount;
        private ResourceUI resourceUI;
        /// <summary>
        /// Makes Close run only once per dialog. It also tells OnDestroy whether input has already
        /// been unblocked.
        /// </summary>
        private bool isClosing = false;
        
        // Legacy mode flag
        private bool useLegacyMode = false;

        /// <summary>
        /// Legacy entry point keyed by item name. If neither the given parent nor Jotunn's
        /// CustomGUIFront exists, it returns null despite the non-nullable return type. Any
        /// previous dialog has already been closed by then.
        /// </summary>
        public static MoveAmountDialog Create(Transform parent, string itemName, int maxAmount, ResourceUI ui)
        {
            // Close any existing dialog first
            if (Current != null)
            {
                Current.Close();
            }

            Transform targetParent = parent ?? GUIManager.CustomGUIFront?.transform;
            if (targetParent == null)
            {
                return null!;
            }

            var go = new GameObject("MoveAmountDialog", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(targetParent, false);
            // Being the last sibling makes the dialog draw over the other UI under the same
            // parent.
            go.transform.SetAsLastSibling();

            var dialog = go.AddComponent<MoveAmountDialog>();
            // The mode must be set before building, because CreateTitle reads useLegacyMode during
            // BuildUI to decide whether to show the quality star.
            dialog.useLegacyMode = true;
            dialog.BuildLegacy(itemName, maxAmount, ui);

            // Current is assigned only after the whole UI exists, so Update on the new dialog
            // starts reacting to keys from here on.
            Current = dialog;
            return dialog;
        }

        /// <summary>
        /// Same flow as Create, but it keeps the slot so the confirmed amount is taken from that
        /// exact stack.
        /// </summary>
        public static MoveAmountDialog CreateForSlot(Transform parent, CustomInventorySlot slot, int maxAmount, ResourceUI ui)
        {
            // Close any existing dialog first
            if (Current != null)
            {
                Current.Close();
            }

            Transform? targetParent = parent ?? GUIManager.CustomGUIFront?.transform;
            if (targetParent == null)
            {
                return null!;
            }

            var go = new GameObject("MoveAmountDialog", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(targetParent, false);
            go.transform.SetAsLastSibling();

            var dialog = go.AddComponent<MoveAmountDialog>();
            dialog.useLegacyMode = false;
            dialog.BuildForSlot(slot, maxAmount, ui);

            Current = dialog;
            return dialog;
        }

        private void BuildLegacy(string name, int max, ResourceUI ui)
        {
            itemName = name;
            // A zero or negative max becomes 1. For example, max 0 gives a slider range of 1..1
            // instead of an empty or inverted one.
            maxAmount = Mathf.Max(1, max);
            resourceUI = ui;

            BuildUI();
        }

        private void BuildForSlot(CustomInventorySlot itemSlot, int max, ResourceUI ui)
        {
            slot = itemSlot;
            // itemName is filled from the slot for completeness. In slot mode, OnConfirm passes
            // the slot itself, not this name.
            itemName = slot.SharedName;
            maxAmount = Mathf.Max(1, max);
            resourceUI = ui;

            BuildUI();
        }

        private void BuildUI()
        {
            // The CanvasGroup comes from the GameObject constructor in the factories.
            // blocksRaycasts makes the dialog catch clicks so they do not reach the UI behind it.
            var cg = GetComponent<CanvasGroup>();
            cg.alpha = 1.0f;
            cg.interactable = true;
            cg.blocksRaycasts = true;

            // Stretching the root to its parent's full rect lets the overlay, which fills the
            // root, cover the whole parent.
            root = GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.pivot = new Vector2(0.5f, 0.5f);

            // The overlay is created first so the panel becomes the later sibling, drawing on top
            // and receiving clicks before the overlay.
            CreateOverlay();
            CreateDialogPanel();
            // Paired with BlockInput(false) in Close, or in OnDestroy when it was never closed.
            GUIManager.BlockInput(true);
        }

        private void CreateOverlay()
        {
            // A full-size, 65% opaque black layer with a Button. A click anywhere outside the
            // panel lands here and closes the dialog without moving anything.
            var overlay = new GameObject("Overlay", typeof(RectTransform), typeof(Image), typeof(Button));
            overlay.transform.SetParent(transform, false);
            
            var overlayRect = overlay.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            
            var overlayImg = overlay.GetComponent<Image>();
            overlayImg.color = new Color(0f, 0f, 0f, 0.65f);
            overlayImg.raycastTarget = true;
            
            var overlayButton = overlay.GetComponent<Button>();
            // With no transition, the overlay keeps its colour when hovered or pressed.
            overlayButton.transition = Selectable.Transition.None;
            overlayButton.onClick.AddListener(Close);
        }

        private void CreateDialogPanel()
        {
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(transform, false);
            panel.transform.SetAsLastSibling();

            panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 520×250 panel centred in the root. Title, labels and slider are placed from
            // its top edge, and the buttons from its centre.
            panelRect.sizeDelta = new Vector2(520f, 250f);
            panelRect.anchoredPosition = Vector2.zero;

            var panelImg = panel.GetComponent<Image>();
            // Sprites are looked up by name through GUIManager.
            panelImg.sprite = GUIManager.Instance.GetSprite("woodpanel_trophys");
            panelImg.type = Image.Type.Sliced;
            panelImg.color = Color.gray;
            panelImg.raycastTarget = true;
            
            // Add outline to panel
            panel.AddComponent<Outline>();
            
            // Add DragWindowCntrl for dragging
            panel.AddComponent<DragWindowCntrl>();

            // The title is built before the slider. CreateSlider builds the slider and its labels,
            // and CreateButtons adds OK and Cancel.
            CreateTitle(panel.transform);
            CreateSlider(panel.transform);
            CreateButtons(panel.transform);
        }

        private void CreateTitle(Transform parent)
        {
            var titleGO = new GameObject("Title", typeof(RectTransform));
            titleGO.transform.SetParent(parent, false);

            var titleRect = titleGO.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.sizeDelta = new Vector2(300f, 40f);
            titleRect.anchoredPosition = new Vector2(0f, -20f);

            var titleText = titleGO.AddComponent<TextMeshProUGUI>();
            string titleLabel = "Quantity";
            // The quality suffix appears only in slot mode and only above quality 1. For example,
            // quality 3 gives "Quantity [3★]".
            if (!useLegacyMode && slot != null && slot.Quality > 1)
            {
                titleLabel = $"Quantity [{slot.Quality}★]";
            }
            titleText.text = titleLabel;
            titleText.font = GUIManager.Instance.TMP_AveriaSansLibre;
            titleText.fontSize = 26f;
            titleText.color = GUIManager.Instance.ValheimOrange;
            titleText.alignment = TextAlignmentOptions.Center;
            titleText.raycastTarget = false;
        }

        /// <summary>
        /// Vertical layout measured from the panel top: min and max labels at -70, slider at -85,
        /// current value at -120 (the title sits at -20). The slider starts at maxAmount, so the
        /// default action moves everything.
        /// </summary>
        private void CreateSlider(Transform parent)
        {
            // Value text (below slider)
            var valueGO = new GameObject("ValueText", typeof(RectTransform));
            valueGO.transform.SetParent(parent, false);

            var valueRect = valueGO.GetComponent<RectTransform>();
            valueRect.anchorMin = new Vector2(0.5f, 1f);
            valueRect.anchorMax = new Vector2(0.5f, 1f);
            valueRect.pivot = new Vector2(0.5f, 1f);
            valueRect.sizeDelta = new Vector2(100f, 40f);
            valueRect.anchoredPosition = new Vector2(0f, -120f);

            amountValueText = valueGO.AddComponent<TextMeshProUGUI>();
            // The text is set by hand because the slider's initial value is assigned before the
            // change listener is added, so no callback fills it in.
            amountValueText.text = maxAmount.ToString();
            amountValueText.font = GUIManager.Instance.TMP_AveriaSansLibre;
            amountValueText.fontSize = 24f;
            amountValueText.color = Color.white;
            amountValueText.alignment = TextAlignmentOptions.Center;
            amountValueText.raycastTarget = false;

            // Max value text (top right)
            var maxValueGO = new GameObject("MaxValueText", typeof(RectTransform));
            maxValueGO.transform.SetParent(parent, false);

            var maxValueRect = maxValueGO.GetComponent<RectTransform>();
            maxValueRect.anchorMin = new Vector2(1f, 1f);
            maxValueRect.anchorMax = new Vector2(1f, 1f);
            maxValueRect.pivot = new Vector2(1f, 1f);
            maxValueRect.sizeDelta = new Vector2(60f, 30f);
            maxValueRect.anchoredPosition = new Vector2(-30f, -70f);

            maxText = maxValueGO.AddComponent<TextMeshProUGUI>();
            maxText.text = maxAmount.ToString();
            maxText.font = GUIManager.Instance.TMP_AveriaSansLibre;
            maxText.fontSize = 20f;
            maxText.color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
            maxText.alignment = TextAlignmentOptions.Center;
            maxText.raycastTarget = false;

            // Min value text (top left)
            var minValueGO = new GameObject("MinValueText", typeof(RectTransform));
            minValueGO.transform.SetParent(parent, false);

            var minValueRect = minValueGO.GetComponent<RectTransform>();
            minValueRect.anchorMin = new Vector2(0f, 1f);
            minValueRect.anchorMax = new Vector2(0f, 1f);
            minValueRect.pivot = new Vector2(0f, 1f);
            minValueRect.sizeDelta = new Vector2(60f, 30f);
            minValueRect.anchoredPosition = new Vector2(30f, -70f);

            var minText = minValueGO.AddComponent<TextMeshProUGUI>();
            minText.text = "1";
            minText.font = GUIManager.Instance.TMP_AveriaSansLibre;
            minText.fontSize = 20f;
            minText.color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
            minText.alignment = TextAlignmentOptions.Center;
            minText.raycastTarget = false;

            // Slider OBJECT - простой ползунок с маленьким кружком справа
            var sliderGO = new GameObject("Slider", typeof(RectTransform), typeof(Slider), typeof(Image));
            sliderGO.transform.SetParent(parent, false);

            var sliderRect = sliderGO.GetComponent<RectTransform>();
            sliderRect.anchorMin = new Vector2(0.5f, 1f);
            sliderRect.anchorMax = new Vector2(0.5f, 1f);
            sliderRect.pivot = new Vector2(0.5f, 1f);
            sliderRect.sizeDelta = new Vector2(280f, 20f);
            sliderRect.anchoredPosition = new Vector2(0f, -85f);

            var sliderImg = sliderGO.GetComponent<Image>();
            sliderImg.color = new Color(0.2f, 0.2f, 0.25f);

            // maxValue is set before value because a Unity Slider clamps value to its current
            // range. Setting value first would clamp it to the default maximum of 1.
            amountSlider = sliderGO.GetComponent<Slider>();
            amountSlider.minValue = 1f;
            amountSlider.maxValue = maxAmount;
            amountSlider.wholeNumbers = true;
            amountSlider.value = maxAmount;
            // The listener is added after the initial value, so it fires only on user changes.
            amountSlider.onValueChanged.AddListener(OnSliderValueChanged);

            // FillArea
            var fillArea = new GameObject("FillArea", typeof(RectTransform));
            fillArea.transform.SetParent(sliderGO.transform, false);
            var fillAreaRect = fillArea.GetComponent<RectTransform>();
            fillAreaRect.anchorMin = Vector2.zero;
            fillAreaRect.anchorMax = Vector2.one;
            fillAreaRect.offsetMin = Vector2.zero;
            fillAreaRect.offsetMax = Vector2.zero;

            // Fill
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(fillArea.transform, false);
            var fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            var fillImg = fill.GetComponent<Image>();
            fillImg.color = GUIManager.Instance.ValheimOrange;
            // Giving the slider the fill rect lets it size the orange bar to the current value.
            amountSlider.fillRect = fillRect;

            // HandleArea + Handle (простой кружок)
            var handleArea = new GameObject("HandleArea", typeof(RectTransform));
            handleArea.transform.SetParent(sliderGO.transform, false);
            var handleAreaRect = handleArea.GetComponent<RectTransform>();
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;
            handleAreaRect.offsetMin = Vector2.zero;
            handleAreaRect.offsetMax = Vector2.zero;

            // Handle - простой кружок в конце
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(handleArea.transform, false);
            
            var handleRect = handle.GetComponent<RectTransform>();
            handleRect.sizeDelta = new Vector2(20f, 30f); // маленький кружок
            handleRect.anchorMin = new Vector2(0.5f, 0.5f);
            handleRect.anchorMax = new Vector2(0.5f, 0.5f);
            handleRect.pivot = new Vector2(0.5f, 0.5f);
            handleRect.anchoredPosition = Vector2.zero;

            var handleImg = handle.GetComponent<Image>();
            handleImg.sprite = GUIManager.Instance.GetSprite("UISprite");
            handleImg.color = Color.white;
            
            // With the handle assigned, the slider positions it along HandleArea and handles
            // dragging it.
            amountSlider.handleRect = handleRect;
        }

        private void OnSliderValueChanged(float value)
        {
            if (amountValueText != null)
            {
                // wholeNumbers keeps the value integral, so the cast only drops the ".0".
                amountValueText.text = ((int)value).ToString();
            }
        }

        private void CreateButtons(Transform parent)
        {
            // Both buttons are 110 wide at x -70 and +70 from the panel centre, spanning -125..-15
            // and 15..125 with a 30-unit gap. Their centres are 85 below the centre, which is 210
            // below the panel top.
            confirmButton = CreateButton(parent, "OK", new Vector2(-70f, -85f), new Vector2(110f, 40f), OnConfirm);
            cancelButton = CreateButton(parent, "Cancel", new Vector2(70f, -85f), new Vector2(110f, 40f), Close);
        }

        private Button CreateButton(Transform parent, string text, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action)
        {
            var buttonGO = new GameObject(text + "Button", typeof(RectTransform), typeof(Image), typeof(Button));
            buttonGO.transform.SetParent(parent, false);

            var buttonRect = buttonGO.GetComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            buttonRect.sizeDelta = size;
            buttonRect.anchoredPosition = position;

            var buttonImg = buttonGO.GetComponent<Image>();
            buttonImg.sprite = GUIManager.Instance.GetSprite("button");
            buttonImg.type = Image.Type.Sliced;
            buttonImg.color = Color.white;
            buttonImg.raycastTarget = true;

            var button = buttonGO.GetComponent<Button>();
            button.targetGraphic = buttonImg;
            button.colors = GUIManager.Instance.ValheimButtonColorBlock;
            // Cancel is wired straight to Close, so it moves nothing.
            button.onClick.AddListener(action);

            // Text
            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(buttonGO.transform, false);
            
            var textRect = textGO.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var textComp = textGO.AddComponent<TextMeshProUGUI>();
            textComp.text = text;
            textComp.font = GUIManager.Instance.TMP_AveriaSansLibre;
            textComp.fontSize = 18f;
            textComp.alignment = TextAlignmentOptions.Center;
            textComp.color = GUIManager.Instance.ValheimOrange; // Orange text
            textComp.raycastTarget = false;

            return button;
        }

        private void OnConfirm()
        {
            if (resourceUI == null)
            {
                Close();
                return;
            }

            // The clamp keeps the amount in 1..maxAmount even if the slider reports something
            // outside it. For example, with max 50 a value of 50 stays 50 and 0 becomes 1.
            int selectedAmount = (int)amountSlider.value;
            selectedAmount = Mathf.Clamp(selectedAmount, 1, maxAmount);

            if (selectedAmount > 0)
            {
                // Legacy mode moves by item name. Slot mode moves from the stored slot, and if
                // that slot is null nothing is moved and the dialog still closes.
                if (useLegacyMode)
                {
                    resourceUI.MoveItemToInventory(itemName, selectedAmount);
                }
                else
                {
                    if (slot != null)
                    {
                        resourceUI.MoveItemToInventory(slot, selectedAmount);
                    }
                }
            }

            // The dialog closes after every confirm, whether or not a move happened.
            Close();
        }

        public void Close()
        {
            // Close can be reached from the overlay, Cancel, Escape and OnConfirm. The guard keeps
            // input from being unblocked twice for one dialog.
            if (isClosing) return;
            isClosing = true;

            GUIManager.BlockInput(false);
            
            // The check keeps an older dialog from clearing a newer one that has already taken its
            // place as Current.
            if (Current == this)
            {
                Current = null;
            }

            // Destroy is deferred to the end of the frame; OnDestroy then leaves input alone, as a
            // newer dialog may have blocked it meanwhile.
            Destroy(gameObject);
        }

        /// <summary>
        /// Only the Current dialog reacts to keys. A replaced dialog that is still alive until its
        /// deferred destroy ignores Escape and Enter.
        /// </summary>
        private void Update()
        {
            if (Current != this) return;

            // Escape is checked first, so if Escape and Enter are pressed in the same frame, the
            // dialog closes without moving anything.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                OnConfirm();
            }
        }

        /// <summary>
        /// Handles destruction without Close, for example when the parent is destroyed, so input is
        /// not left blocked and Current does not point at a dead dialog.
        /// </summary>
        private void OnDestroy()
        {
            if (!isClosing)
                GUIManager.BlockInput(false);
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
