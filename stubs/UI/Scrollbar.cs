// Stand-in for Unity's UnityEngine.UI.Scrollbar (not the real UnityEngine): value 0..1 with
// onValueChanged, size, and the handle's anchors kept to match; a left press or drag on the bar sets
// the value from the pointer's place along it (BottomToTop: 0 at the bottom).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;
        private readonly ScrollEvent m_OnValueChanged = new ScrollEvent();

        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged => m_OnValueChanged;

        internal virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private bool Vertical => m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
        private bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        private void Set(float input, bool notify)
        {
            input = Mathf.Clamp01(input);
            if (input == m_Value) return;
            m_Value = input;
            UpdateVisuals();
            if (notify) m_OnValueChanged.Invoke(input);
        }

        private void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            float start = m_Value * (1f - m_Size);
            if (Reversed) start = 1f - m_Size - start;
            m_HandleRect.anchorMin = Vertical ? new Vector2(0f, start) : new Vector2(start, 0f);
            m_HandleRect.anchorMax = Vertical ? new Vector2(1f, start + m_Size) : new Vector2(start + m_Size, 1f);
        }

        private void SetFromPointer(PointerEventData eventData)
        {
            if (!PointerFraction(eventData, out var f)) return;
            float t = Vertical ? f.y : f.x;
            value = Reversed ? 1f - t : t;
        }

        /// <summary>
        /// A press here jumps the value straight to the pointer, whereas Unity's Scrollbar pages
        /// toward the pointer by one size step, repeating while held, leaves a press on the handle
        /// alone, and drags while keeping the grab offset.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData) => SetFromPointer(eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => SetFromPointer(eventData);
        public virtual void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);
    }
}
