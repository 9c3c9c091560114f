/*
 * Shows a modal slider dialog that moves a chosen count of one item stack from the player's
 * inventory or an open container into the custom store. CreateForItemData closes any earlier
 * dialog and attaches a new one under the given parent, or under Jötunn's front GUI canvas. It
 * builds a full-size dark overlay and a draggable panel placed beside the mouse, then records the
 * dialog in Current, which holds one dialog at most. Confirming hands a cloned, resized item to
 * ResourceUI.AddItemFromPickup and then reduces or removes the source stack. GUIManager blocks
 * input while the dialog lives, and Close or OnDestroy releases it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using Jotunn.GUI;
using Jotunn.Managers;

namespace ValheimResourceInventoryMod
{
  public class MoveAmountToCustomDialog : MonoBehaviour
  {
    private RectTransform root;
    private Slider amountSlider;
    private TextMeshProUGUI amountValueText;
    private Button confirmButton;
    private Button cancelButton;
    /// <summary>
    /// This is the stack being moved; its m_stack is read again on confirm because it may have
    /// changed while the dialog was open.
    /// </summary>
    private ItemDrop.ItemData targetItemData;
    /// <summary>
    /// This is the upper slider bound, and Build raises it to at least 1 even when the caller
    /// passes 0 or a negative count.
    /// </summary>
    private int maxAmount;
    private ResourceUI resourceUI;
    /// <summary>
    /// The first Close sets this, so later Close calls and OnDestroy do not release input again.
    /// </summary>
    private bool isClosing;
    // Где на экране должен появиться диалог (позиция мыши на момент открытия)
    private Vector2 targetScreenPosition;

    /// <summary>
    /// Holds the dialog that currently owns input; Update ignores keys on any other instance.
    /// </summary>
    public static MoveAmountToCustomDialog Current { get; private set; }

    /// <summary>
    /// Returns null without building anything when neither the parent nor Jötunn's front canvas is
    /// available, but any earlier dialog has already been closed by then.
    /// </summary>
    public static MoveAmountToCustomDialog CreateForItemData(Transform parent, ItemDrop.ItemData item,
        int maxAmount, ResourceUI ui, Vector2 screenPosition)
    {
      // Closing the earlier dialog first keeps one dialog and one input block at a time.
      if (Current != null)
        Current.Close();

      // Внедряем именно туда, куда вы и хотите (как элемент самой кастомной панели)
      var target = parent ?? GUIManager.CustomGUIFront?.transform;
      if (target == null) return null;

      // The CanvasGroup is added here so that BuildUI can make the whole dialog interactable and
      // raycast-blocking.
      var obj = new GameObject("MoveAmountToCustomDialog", typeof(RectTransform), typeof(CanvasGroup));
      obj.transform.SetParent(target, false);
      // ПЕРЕМЕЩАЕМ СВЕРХУ, чтобы окно гарантированно рисовалось поверх внутреннего контента панели
      obj.transform.SetAsLastSibling();

      var dialog = obj.AddComponent<MoveAmountToCustomDialog>();
      dialog.Build(item, maxAmount, ui, screenPosition);
      // Current is assigned only after Build has finished the layout.
      Current = dialog;

      return dialog;
    }

    private void Build(ItemDrop.ItemData item, int max, ResourceUI ui, Vector2 screenPosition)
    {
      targetItemData = item;
      // Example: a max of 0 or -3 becomes 1, so the slider range is 1..1 rather than empty.
      maxAmount = Mathf.Max(1, max);
      resourceUI = ui;
      targetScreenPosition = screenPosition;

      BuildUI();
    }

    private void BuildUI()
    {
      var cg = GetComponent<CanvasGroup>();
      cg.alpha = 1f;
      cg.interactable = true;
      cg.blocksRaycasts = true;

      root = GetComponent<RectTransform>();
      // Оверлей должен перекрывать всю кастомную панель целиком, а не только центр,
      // иначе клики по углам панели проваливаются в пустой инвентарь игрока.
      root.anchorMin = Vector2.zero;
      root.anchorMax = Vector2.one;
      root.offsetMin = Vector2.zero;
      root.offsetMax = Vector2.zero;
      root.pivot = new Vector2(0.5f, 0.5f);

      // Order matters here: the panel is added after the overlay as a later sibling, so it draws
      // on top and receives clicks first.
      CreateOverlay();
      CreateDialogPanel();

      // Полностью блокируем любые лишние клики
      GUIManager.BlockInput(true);
    }

    private void CreateOverlay()
    {
      // The Button lets any click outside the panel close the dialog; raycastTarget on its Image
      // is what lets it catch those clicks.
      var overlay = new GameObject("Overlay", typeof(RectTransform), typeof(Image), typeof(Button));
      overlay.transform.SetParent(transform, false);
      var rt = overlay.GetComponent<RectTransform>();
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = Vector2.zero;
      rt.offsetMax = Vector2.zero;

      var img = overlay.GetComponent<Image>();
      img.color = new Color(0f, 0f, 0f, 0.65f); 
      img.raycastTarget = true; 

      var btn = overlay.GetComponent<Button>();
      // With no color transition, the dim overlay does not flash when clicked.
      btn.transition = Selectable.Transition.None;
      btn.onClick.AddListener(Close);
    }

    private void CreateDialogPanel()
    {
      var panelObj = new GameObject("Panel", typeof(RectTransform), typeof(Image));
      panelObj.transform.SetParent(transform, false);
      panelObj.transform.SetAsLastSibling();
      var rt = panelObj.GetComponent<RectTransform>();
      
      rt.anchorMin = new Vector2(0.5f, 0.5f);
      rt.anchorMax = new Vector2(0.5f, 0.5f);
      rt.pivot = new Vector2(0.5f, 0.5f);
      // The panel is 520x250, and CalculateDialogPosition repeats these numbers for its clamping,
      // so both must change together.
      rt.sizeDelta = new Vector2(520, 250);
      
      // Рассчитываем позицию диалога - вблизи мыши
      rt.anchoredPosition = CalculateDialogPosition(targetScreenPosition);

      var bg = panelObj.GetComponent<Image>();
      bg.sprite = GUIManager.Instance.GetSprite("woodpanel_trophys");
      bg.type = Image.Type.Sliced;
      bg.color = Color.gray;
      bg.raycastTarget = true;

      panelObj.AddComponent<Outline>();
      panelObj.AddComponent<DragWindowCntrl>();

      CreateTitle(panelObj.transform);
      CreateSlider(panelObj.transform);
      CreateButtons(panelObj.transform);
    }

    /// <summary>
    /// Converts the mouse screen point into canvas-local space and puts the panel beside the
    /// cursor, on the opposite horizontal side. It then clamps the panel so it stays 20 units
    /// inside the canvas edges, using the canvas RectTransform's sizeDelta as the canvas size.
    /// </summary>
    private Vector2 CalculateDialogPosition(Vector2 screenPosition)
    {
      // Рассчитываем позицию в относительных координатах canvas
      var canvas = GetComponentInParent<Canvas>();
      // Without a parent canvas, the panel stays centered on its anchor.
      if (canvas == null) return Vector2.zero;

      var canvasRect = canvas.transform as RectTransform;
      var canvasSize = canvasRect.sizeDelta;

      // localPos is in the canvas rectangle's local space; the sign test below treats x > 0 as the
      // right half.
      RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPosition, canvas.worldCamera, out Vector2 localPos);

      // Размеры диалога
      float dialogWidth = 520f;
      float dialogHeight = 250f;
      
      // Смещаем диалог влево или вправо в зависимости от положения мыши
      float horizontalOffset = localPos.x > 0 ? -dialogWidth / 2f - 50f : dialogWidth / 2f + 50f;
      // Vertically, the panel center follows the cursor, and only the clamp moves it.
      float verticalOffset = 0f; // Центрируем по вертикали

      // Ограничиваем, чтобы диалог не выходил за пределы экрана
      float minX = -canvasSize.x / 2f + dialogWidth / 2f + 20f;
      // Example on a 1920x1080 canvas: x is limited to -680..680 and y to -395..395. A cursor at
      // local (300, 500) is offset to (-10, 500), and the clamp then sets y to 395 so the panel's
      // top stays on screen.
      float maxX = canvasSize.x / 2f - dialogWidth / 2f - 20f;
      float minY = -canvasSize.y / 2f + dialogHeight / 2f + 20f;
      float maxY = canvasSize.y / 2f - dialogHeight / 2f - 20f;

      Vector2 dialogPosition = localPos + new Vector2(horizontalOffset, verticalOffset);
      dialogPosition.x = Mathf.Clamp(dialogPosition.x, minX, maxX);
      dialogPosition.y = Mathf.Clamp(dialogPosition.y, minY, maxY);

      return dialogPosition;
    }

    private void CreateTitle(Transform parent)
    {
      var titleObj = new GameObject("Title", typeof(RectTransform));
      titleObj.transform.SetParent(parent, false);
      var rt = titleObj.GetComponent<RectTransform>();
      rt.anchorMin = new Vector2(0.5f, 1f);
      rt.anchorMax = new Vector2(0.5f, 1f);
      rt.pivot = new Vector2(0.5f, 1f);
      rt.sizeDelta = new Vector2(300, 40);
      rt.anchoredPosition = new Vector2(0, -20);

      var tmp = titleObj.AddComponent<TextMeshProUGUI>();
      string titleLabel = "Move to Infinity inventory";
      // Only items above quality 1 get a star suffix; for example, quality 3 shows [3★].
      if (targetItemData != null && targetItemData.m_quality > 1)
        titleLabel += $" [{targetItemData.m_quality}★]";
      tmp.text = titleLabel;
      tmp.font = GUIManager.Instance.TMP_AveriaSansLibre;
      tmp.fontSize = 22;
      tmp.color = GUIManager.Instance.ValheimOrange;
      tmp.alignment = TextAlignmentOptions.Center;
      tmp.raycastTarget = false; 
    }

    /// <summary>
    /// Builds the value label, the 1 and max labels at the ends, and a slider made from scratch,
    /// with fill and handle children wired into it.
    /// </summary>
    private void CreateSlider(Transform parent)
    {
      // 1. Значение под ползунком
      var valueTextObj = new GameObject("ValueText", typeof(RectTransform));
      valueTextObj.transform.SetParent(parent, false);
      var valueRt = valueTextObj.GetComponent<RectTransform>();
      valueRt.anchorMin = new Vector2(0.5f, 1f);
      valueRt.anchorMax = new Vector2(0.5f, 1f);
      valueRt.pivot = new Vector2(0.5f, 1f);
      valueRt.sizeDelta = new Vector2(100, 40);
      valueRt.anchoredPosition = new Vector2(0, -120); 

      amountValueText = valueTextObj.AddComponent<TextMeshProUGUI>();
      // The label is set directly because the slider's start value is assigned before the change
      // listener is added, so OnSliderValueChanged does not run for it.
      amountValueText.text = maxAmount.ToString();
      amountValueText.font = GUIManager.Instance.TMP_AveriaSansLibre;
      amountValueText.fontSize = 24;
      amountValueText.color = Color.white;
      amountValueText.alignment = TextAlignmentOptions.Center;
      amountValueText.raycastTarget = false; 

      // 2. Максимальное значение сверху справа
      var maxValueTextObj = new GameObject("MaxValueText", typeof(RectTransform));
      maxValueTextObj.transform.SetParent(parent, false);
      var maxValueRt = maxValueTextObj.GetComponent<RectTransform>();
      maxValueRt.anchorMin = new Vector2(1f, 1f);
      maxValueRt.anchorMax = new Vector2(1f, 1f);
      maxValueRt.pivot = new Vector2(1f, 1f);
      maxValueRt.sizeDelta = new Vector2(60, 30);
      maxValueRt.anchoredPosition = new Vector2(-30, -70);

      var maxValueText = maxValueTextObj.AddComponent<TextMeshProUGUI>();
      maxValueText.text = maxAmount.ToString();
      maxValueText.font = GUIManager.Instance.TMP_AveriaSansLibre;
      maxValueText.fontSize = 20;
      maxValueText.color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
      maxValueText.alignment = TextAlignmentOptions.Center;
      maxValueText.raycastTarget = false;

      // 3. Минимальное значение сверху слева
      var minValueTextObj = new GameObject("MinValueText", typeof(RectTransform));
      minValueTextObj.transform.SetParent(parent, false);
      var minValueRt = minValueTextObj.GetComponent<RectTransform>();
      minValueRt.anchorMin = new Vector2(0f, 1f);
      minValueRt.anchorMax = new Vector2(0f, 1f);
      minValueRt.pivot = new Vector2(0f, 1f);
      minValueRt.sizeDelta = new Vector2(60, 30);
      minValueRt.anchoredPosition = new Vector2(30, -70);

      var minValueText = minValueTextObj.AddComponent<TextMeshProUGUI>();
      minValueText.text = "1";
      minValueText.font = GUIManager.Instance.TMP_AveriaSansLibre;
      minValueText.fontSize = 20;
      minValueText.color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
      minValueText.alignment = TextAlignmentOptions.Center;
      minValueText.raycastTarget = false;

      // 4. Само окно-ползунок
      var sliderObj = new GameObject("Slider", typeof(RectTransform), typeof(Slider), typeof(Image));
      sliderObj.transform.SetParent(parent, false);
      var rt = sliderObj.GetComponent<RectTransform>();
      rt.anchorMin = new Vector2(0.5f, 1f);
      rt.anchorMax = new Vector2(0.5f, 1f);
      rt.pivot = new Vector2(0.5f, 1f);
      rt.sizeDelta = new Vector2(280, 20);
      rt.anchoredPosition = new Vector2(0, -85);

      var bg = sliderObj.GetComponent<Image>();
      bg.color = new Color(0.2f, 0.2f, 0.25f);

      amountSlider = sliderObj.GetComponent<Slider>();
      amountSlider.minValue = 1f;
      amountSlider.maxValue = maxAmount;
      // Whole numbers keep the count an integer, so the int casts in the handler and in OnConfirm
      // lose nothing.
      amountSlider.wholeNumbers = true;
      // The slider starts at the full stack, so pressing OK without dragging moves everything.
      amountSlider.value = maxAmount;
      amountSlider.onValueChanged.AddListener(OnSliderValueChanged);

      var fillAreaObj = new GameObject("FillArea", typeof(RectTransform));
      fillAreaObj.transform.SetParent(sliderObj.transform, false);
      var fillAreaRt = fillAreaObj.GetComponent<RectTransform>();
      fillAreaRt.anchorMin = Vector2.zero;
      fillAreaRt.anchorMax = Vector2.one;
      fillAreaRt.offsetMin = Vector2.zero;
      fillAreaRt.offsetMax = Vector2.zero;

      var fillObj = new GameObject("Fill", typeof(RectTransform), typeof(Image));
      fillObj.transform.SetParent(fillAreaObj.transform, false);
      var fillRt = fillObj.GetComponent<RectTransform>();
      fillRt.anchorMin = Vector2.zero;
      fillRt.anchorMax = Vector2.one;
      fillRt.offsetMin = Vector2.zero;
      fillRt.offsetMax = Vector2.zero;
      var fillImg = fillObj.GetComponent<Image>();
      fillImg.color = GUIManager.Instance.ValheimOrange;
      // fillRect and handleRect are the parts the Slider resizes and moves; without them the bar
      // would not show the value.
      amountSlider.fillRect = fillRt;

      var handleAreaObj = new GameObject("HandleArea", typeof(RectTransform));
      handleAreaObj.transform.SetParent(sliderObj.transform, false);
      var handleAreaRt = handleAreaObj.GetComponent<RectTransform>();
      handleAreaRt.anchorMin = Vector2.zero;
      handleAreaRt.anchorMax = Vector2.one;
      handleAreaRt.offsetMin = Vector2.zero;
      handleAreaRt.offsetMax = Vector2.zero;

      var handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
      handleObj.transform.SetParent(handleAreaObj.transform, false);
      var handleRt = handleObj.GetComponent<RectTransform>();
      handleRt.sizeDelta = new Vector2(20, 30);
      handleRt.anchorMin = new Vector2(0.5f, 0.5f);
      handleRt.anchorMax = new Vector2(0.5f, 0.5f);
      handleRt.pivot = new Vector2(0.5f, 0.5f);
      handleRt.anchoredPosition = Vector2.zero;
      var handleImg = handleObj.GetComponent<Image>();
      handleImg.sprite = GUIManager.Instance.GetSprite("UISprite");
      handleImg.color = Color.white;
      amountSlider.handleRect = handleRt;
    }

    private void OnSliderValueChanged(float value)
    {
      if (amountValueText != null)
        amountValueText.text = ((int)value).ToString();
    }

    private void CreateButtons(Transform parent)
    {
      // Both buttons sit 85 units below the panel center, 70 units to either side, and Cancel only
      // closes the dialog.
      confirmButton = CreateButton(parent, "OK", new Vector2(-70, -85), new Vector2(110, 40), OnConfirm);
      cancelButton = CreateButton(parent, "Cancel", new Vector2(70, -85), new Vector2(110, 40), Close);
    }

    private Button CreateButton(Transform parent, string text, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action)
    {
      var btnObj = new GameObject(text + "Button", typeof(RectTransform), typeof(Image), typeof(Button));
      btnObj.transform.SetParent(parent, false);
      var rt = btnObj.GetComponent<RectTransform>();
      rt.anchorMin = new Vector2(0.5f, 0.5f);
      rt.anchorMax = new Vector2(0.5f, 0.5f);
      rt.pivot = new Vector2(0.5f, 0.5f);
      rt.sizeDelta = size;
      rt.anchoredPosition = position;

      var img = btnObj.GetComponent<Image>();
      img.sprite = GUIManager.Instance.GetSprite("button");
      img.type = Image.Type.Sliced;
      img.color = Color.white; 
      img.raycastTarget = true;

      var btn = btnObj.GetComponent<Button>();
      btn.targetGraphic = img;
      btn.colors = GUIManager.Instance.ValheimButtonColorBlock;
      btn.onClick.AddListener(action);

      var textObj = new GameObject("Text", typeof(RectTransform));
      textObj.transform.SetParent(btnObj.transform, false);
      var textRt = textObj.GetComponent<RectTransform>();
      textRt.anchorMin = Vector2.zero;
      textRt.anchorMax = Vector2.one;
      textRt.offsetMin = Vector2.zero;
      textRt.offsetMax = Vector2.zero;
      var tmp = textObj.AddComponent<TextMeshProUGUI>();
      tmp.text = text;
      tmp.font = GUIManager.Instance.TMP_AveriaSansLibre;
      tmp.fontSize = 18;
      tmp.alignment = TextAlignmentOptions.Center;
      tmp.color = GUIManager.Instance.ValheimOrange;
      tmp.raycastTarget = false;

      return btn;
    }

    /// <summary>
    /// Moves the chosen count into the store, then closes whether or not anything moved.
    /// </summary>
    private void OnConfirm()
    {
      // With nothing to move into or from, the dialog closes without changes.
      if (resourceUI == null || targetItemData == null)
      {
        Close();
        return;
      }

      int amount = (int)amountSlider.value;
      // The value is clamped again to 1..maxAmount in case the slider holds a value outside that
      // range.
      amount = Mathf.Clamp(amount, 1, maxAmount);

      if (amount > 0)
      {
        // The item is looked up again, so a stack that left both inventories while the dialog was
        // open moves nothing.
        Inventory sourceInventory = FindInventoryContainingItem(targetItemData);

        if (sourceInventory != null)
        {
          // The stack may have shrunk since the dialog opened; no more than it holds is moved.
          amount = Mathf.Min(amount, targetItemData.m_stack);
          // 1. Помещаем в кастомный инвентарь копию с выбранным размером стака
          ItemDrop.ItemData newItem = targetItemData.Clone();
          // Example: with a stack of 50 and the slider at 20, the clone holds 20 and the original
          // is cut to 30; with the slider at 50, the original is removed entirely.
          newItem.m_stack = amount;
          // The store copy is added before the source stack is reduced.
          resourceUI.AddItemFromPickup(newItem);

          // 2. Удаляем из игрового инвентаря ровно нужное количество
          if (targetItemData.m_stack <= amount)
          {
            sourceInventory.RemoveItem(targetItemData);
          }
          else
          {
            targetItemData.m_stack -= amount;
            // Editing m_stack directly goes around Inventory's own methods, so its non-public
            // Changed method is invoked by name through Harmony's Traverse.
            var traverse = Traverse.Create(sourceInventory);
            traverse.Method("Changed").GetValue();
          }
        }
      }

      Close();
    }

    /// <summary>
    /// Checks the local player's inventory first, then the container open in InventoryGui, read
    /// from its private m_currentContainer field. Returns null if neither one holds this exact
    /// item.
    /// </summary>
    private Inventory FindInventoryContainingItem(ItemDrop.ItemData item)
    {
      Inventory playerInventory = Player.m_localPlayer?.GetInventory();
      if (playerInventory != null && playerInventory.ContainsItem(item))
        return playerInventory;

      if (InventoryGui.instance != null)
      {
        var traverse = Traverse.Create(InventoryGui.instance);
        Container currentContainer = traverse.Field("m_currentContainer").GetValue<Container>();
        if (currentContainer != null)
        {
          Inventory containerInventory = currentContainer.GetInventory();
          if (containerInventory != null && containerInventory.ContainsItem(item))
            return containerInventory;
        }
      }

      return null;
    }

    /// <summary>
    /// Repeated calls return at once. The first call releases the input block and clears Current
    /// only if this dialog still holds it, since a newer dialog may have replaced it.
    /// </summary>
    public void Close()
    {
      if (isClosing) return;
      isClosing = true;
      GUIManager.BlockInput(false);
      if (Current == this)
        Current = null;
      // Unity destroys the object at the end of the frame, so isClosing is what stops a second
      // release before then.
      Destroy(gameObject);
    }

    private void Update()
    {
      // Only the dialog stored in Current reacts to keys.
      if (Current != this) return;
      if (Input.GetKeyDown(KeyCode.Escape))
        Close();
      // Enter confirms with the current slider value, like the OK button.
      if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        OnConfirm();
    }

    /// <summary>
    /// Covers destruction without Close, for example when the parent is destroyed, so input is
    /// never left blocked. After Close it was released already, and a newer dialog may hold it now.
    /// </summary>
    private void OnDestroy()
    {
      if (!isClosing)
        GUIManager.BlockInput(false);
      if (Current == this)
        Current = null;
    }
  }
}
