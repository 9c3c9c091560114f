// Stand-in for Unity's UnityEngine.UI.ScrollRect (not the real UnityEngine), vertical scrolling only,
// for content anchored at the top of the viewport: content.anchoredPosition.y runs from 0 (top) to
// contentHeight - viewportHeight (bottom). The wheel moves the content; a left-button drag sets it
// from where it was when the drag began, moved as far as the pointer has moved since then in the
// viewport's own space (which moves with the panel). Every move raises onValueChanged and keeps the
// linked vertical scrollbar in step, and the scrollbar moves the content back. No elastic bounce
// (Elastic clamps like Clamped) and no inertia beyond one onValueChanged at the first Update after a
// drag ends.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        private readonly ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        private Vector2 m_LastPosition;
        private Vector2 m_PointerStartLocalCursor;
        private Vector2 m_ContentStartPosition;
        private bool m_Settle;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged => m_OnValueChanged;

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                SyncScrollbar();
            }
        }

        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : GetComponent<RectTransform>();
        private float Range => m_Content == null ? 0f : Mathf.Max(0f, m_Content.rect.height - ViewRect.rect.height);

        /// <summary>1 is the top of the content, 0 the bottom; 1 when it all fits.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float range = Range;
                return range <= 0f ? 1f : 1f - m_Content.anchoredPosition.y / range;
            }
            set => MoveTo((1f - Mathf.Clamp01(value)) * Range);
        }

        private void SetVerticalNormalizedPosition(float value) => verticalNormalizedPosition = value;

        private void MoveTo(float y)
        {
            if (m_Content == null) return;
            if (m_MovementType != MovementType.Unrestricted) y = Mathf.Clamp(y, 0f, Range);
            var p = m_Content.anchoredPosition;
            if (p.y == y) { SyncScrollbar(); return; }
            m_Content.anchoredPosition = new Vector2(p.x, y);
            Changed();
        }

        private void Changed()
        {
            m_LastPosition = m_Content.anchoredPosition;
            SyncScrollbar();
            m_OnValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }

        private void SyncScrollbar()
        {
            if (m_VerticalScrollbar == null || m_Content == null) return;
            float h = m_Content.rect.height;
            m_VerticalScrollbar.size = h > 0f ? Mathf.Clamp01(ViewRect.rect.height / h) : 1f;
            m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
        }

        // Unity settles the content after layout changes each frame: clamped back inside when it
        // shrank, the scrollbar resized, onValueChanged raised for a move made from outside. Its
        // inertia also keeps raising onValueChanged for a few frames after a drag; one event at the
        // first Update after the drag ends stands in for that.
        private void Update()
        {
            if (m_Content == null) return;
            var p = m_Content.anchoredPosition;
            if (m_MovementType != MovementType.Unrestricted && p.y != Mathf.Clamp(p.y, 0f, Range))
                m_Content.anchoredPosition = new Vector2(p.x, Mathf.Clamp(p.y, 0f, Range));
            bool settle = m_Settle;
            m_Settle = false;
            if (settle || m_Content.anchoredPosition != m_LastPosition) Changed();
            else SyncScrollbar();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !m_Vertical || m_Content == null) return;
            // Wheel down (negative y) moves the content up, showing what is further down.
            MoveTo(m_Content.anchoredPosition.y - data.scrollDelta.y * m_ScrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
        }

        public virtual void OnEndDrag(PointerEventData eventData) => m_Settle = eventData.button == PointerEventData.InputButton.Left;

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !m_Vertical || m_Content == null) return;
            // The pointer's movement since the drag began, in the viewport's local units (the panel may be scaled).
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, null, out var now);
            MoveTo(m_ContentStartPosition.y + (now.y - m_PointerStartLocalCursor.y));
        }
    }
}
