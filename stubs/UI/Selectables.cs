// Stand-in for Unity's UnityEngine.UI selectables (not the real UnityEngine): ColorBlock, Selectable
// (interactable unless a CanvasGroup turns interaction off, transition settings, selection through
// the EventSystem) and Button, whose onClick runs on a left click when it is active and interactable.
// Colour transitions are kept, not shown.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint }

        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private Graphic m_TargetGraphic;

        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        /// <summary>Under no CanvasGroup that turns interaction off.</summary>
        internal virtual bool IsInteractable()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        // Taking the press keeps a click on the widget its own, not a pressable parent's (the
        // EventSystem does the selecting).
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        // Left-button pointer events in the widget's own rect, 0..1 along each axis (for bars).
        internal bool PointerFraction(PointerEventData eventData, out Vector2 fraction)
        {
            fraction = default;
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return false;
            var rt = GetComponent<RectTransform>();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, null, out var local);
            var r = rt.rect;
            fraction = new Vector2(r.width > 0f ? Mathf.Clamp01((local.x - r.xMin) / r.width) : 0f,
                r.height > 0f ? Mathf.Clamp01((local.y - r.yMin) / r.height) : 0f);
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        private readonly ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => m_OnClick;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
    }
}
