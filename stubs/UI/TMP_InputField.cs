// Stand-in for TextMeshPro's TMP_InputField (not the real TMPro): selecting it focuses it (onSelect),
// deselecting unfocuses it (onDeselect); while focused, each frame's typed characters and
// Backspace/Return key presses go through KeyPressed(Event evt), which edits the text at its end and
// raises onValueChanged. The text component mirrors the text; the placeholder is enabled only while
// the text is empty. Caret and selection colours are kept, not shown.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineNewline }
        public enum ContentType { Standard }
        protected enum EditState { Continue, Finish }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private RectTransform m_TextViewport;
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private int m_CaretWidth = 1;
        [SerializeField] private bool m_CustomCaretColor;
        [SerializeField] private Color m_CaretColor = new Color(0.2f, 0.2f, 0.2f, 1f);
        [SerializeField] private Color m_SelectionColor = new Color(0.66f, 0.81f, 1f, 0.75f);
        private readonly OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private readonly SelectionEvent m_OnSelect = new SelectionEvent();
        private readonly SelectionEvent m_OnDeselect = new SelectionEvent();
        private bool m_Focused;
        private int m_CaretPosition;

        public string text { get => m_Text; set => SetText(value, true); }
        public bool isFocused => m_Focused;
        public OnChangeEvent onValueChanged => m_OnValueChanged;
        public SelectionEvent onSelect => m_OnSelect;
        public SelectionEvent onDeselect => m_OnDeselect;
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public int caretPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value = value ?? "";
            bool changed = value != m_Text;
            m_Text = value;
            m_CaretPosition = Mathf.Min(m_CaretPosition, m_Text.Length);
            UpdateLabel();
            if (changed && notify) m_OnValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>Selects the field (which focuses it) if it is not selected yet.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            // Focus is set at once here, while the real field defers activation, and the
            // EventSystem selection, to its next Update.
            m_Focused = true;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (IsActive() && IsInteractable()) m_Focused = true;
            m_OnSelect.Invoke(m_Text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            m_Focused = false;
            base.OnDeselect(eventData);
            m_OnDeselect.Invoke(m_Text);
        }

        // Going inactive ends editing (the EventSystem still has it selected, as in Unity).
        protected virtual void OnDisable() => m_Focused = false;

        private void Update()
        {
            if (!m_Focused) return;
            foreach (char c in Input.inputString ?? "")
                if (!char.IsControl(c) && !Press(new Event { keyCode = KeyFor(c), character = c })) return;
            if (Input.GetKeyDown(KeyCode.Backspace) && !Press(new Event { keyCode = KeyCode.Backspace })) return;
            if (Input.GetKeyDown(KeyCode.Return)) Press(new Event { keyCode = KeyCode.Return });
        }

        // False once the key finished editing (the field is no longer focused).
        private bool Press(Event evt)
        {
            if (KeyPressed(evt) != EditState.Finish) return true;
            // Finishing here only drops focus, while the real field also raises onSubmit and
            // onEndEdit as it deactivates.
            m_Focused = false;
            return false;
        }

        private static KeyCode KeyFor(char c)
        {
            string name = char.IsLetter(c) ? char.ToUpperInvariant(c).ToString() : char.IsDigit(c) ? "Alpha" + c : c == ' ' ? "Space" : null;
            return name != null && Enum.TryParse(name, out KeyCode key) ? key : KeyCode.None;
        }

        // Patched by name (Harmony); kept out of line so the patch always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual EditState KeyPressed(Event evt)
        {
            // Every edit works on the end of the text and then moves the caret there; the real
            // field inserts and deletes at the caret and replaces any selected text.
            switch (evt.keyCode)
            {
                case KeyCode.Backspace:
                    if (m_Text.Length > 0) text = m_Text.Substring(0, m_Text.Length - 1);
                    break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (m_LineType != LineType.MultiLineNewline) return EditState.Finish;
                    text = m_Text + "\n";
                    break;
                default:
                    if (evt.character == '\0' || char.IsControl(evt.character)) return EditState.Continue;
                    text = m_Text + evt.character;
                    break;
            }
            m_CaretPosition = m_Text.Length;
            return EditState.Continue;
        }
    }
}
