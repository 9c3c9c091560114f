// Stand-in for Unity's UnityEngine.UI.Slider (not the real UnityEngine), left to right: value kept
// within minValue..maxValue (rounded with wholeNumbers) raising onValueChanged when it changes, the
// fill and handle anchors kept to match; a left press or drag sets the value from the pointer's x
// along the slider's rect.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable, IDragHandler
    {
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        private readonly SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public virtual float value { get => m_Value; set => Set(value); }
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public SliderEvent onValueChanged => m_OnValueChanged;

        private float Normalized => Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            UpdateVisuals();
            m_OnValueChanged.Invoke(v);
        }

        private void UpdateVisuals()
        {
            float t = Normalized;
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = Vector2.zero;
                m_FillRect.anchorMax = new Vector2(t, 1f);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(t, 0f);
                m_HandleRect.anchorMax = new Vector2(t, 1f);
            }
        }

        private void SetFromPointer(PointerEventData eventData)
        {
            if (PointerFraction(eventData, out var f)) value = m_MinValue + f.x * (m_MaxValue - m_MinValue);
        }

        /// <summary>
        /// A press or drag always puts the value where the pointer is; Unity's Slider does that
        /// only for a press off the handle, and a press on the handle keeps its grab offset so the
        /// handle does not jump.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData) => SetFromPointer(eventData);
        public virtual void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);
    }
}
