// Stand-in for Unity's uGUI InputField (not the real engine): a selectable text box that takes typed text while
// focused. Typed characters arrive as the OS's text input (Keyboard.OnTextInput): printable ones are inserted at
// the caret, '\b' deletes back, '\r'/'\n' submit (or break a multi-line field), ESC (0x1B) cancels the edit; the
// arrow, Home, End and Delete keys move or delete at the caret.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    /// <summary>
    /// Keeps the text, caret and focus state of a uGUI-style text box. Once per selected frame, it
    /// applies the characters buffered from keyboard text input, plus Left, Right, Home, End and
    /// Delete presses from enabled keyboards. Focus requested by selecting, clicking or submitting
    /// is taken at the next LateUpdate, which subscribes to text input. Ending the edit
    /// unsubscribes, restores the starting text if ESC cancelled it, and raises onEndEdit. Unlike
    /// Unity's InputField, it draws no caret or selection highlight, and the only selection is the
    /// whole text on focus.
    /// </summary>
    public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        Text m_TextComponent;
        Graphic m_Placeholder;
        ContentType m_ContentType = ContentType.Standard;
        LineType m_LineType = LineType.SingleLine;
        int m_CharacterLimit;
        string m_Text = "";
        string m_OriginalText = "";
        bool m_AllowInput, m_ShouldActivateNextUpdate, m_WasCanceled, m_SelectAll;
        int m_CaretPosition;
        readonly List<char> m_PendingText = new List<char>();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// <summary>
        /// Stored only and never used for drawing, whereas Unity paints the selection highlight in
        /// this color.
        /// </summary>
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);

        public bool isFocused => m_AllowInput;
        bool multiLine => m_LineType != LineType.SingleLine;

        public Text textComponent
        {
            get => m_TextComponent;
            set { m_TextComponent = value; EnforceTextHOverflow(); }
        }

        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }

        public ContentType contentType
        {
            get => m_ContentType;
            set { m_ContentType = value; if (value != ContentType.Standard && value != ContentType.Autocorrected && value != ContentType.Custom) lineType = LineType.SingleLine; }
        }

        public LineType lineType { get => m_LineType; set { m_LineType = value; EnforceTextHOverflow(); } }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit); }
        }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // Single-line text loses newlines and tabs; content types keep only the characters they accept, up to the limit.
        void SetText(string value, bool sendCallback)
        {
            if (m_Text == value) return;
            value = (value ?? "").Replace("\0", "");
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            int count = m_CharacterLimit > 0 ? Math.Min(m_CharacterLimit, value.Length) : value.Length;
            if (Validates)
            {
                var accepted = new System.Text.StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    char c = Validate(accepted.ToString(), accepted.Length, value[i]);
                    if (c != 0) accepted.Append(c);
                }
                m_Text = accepted.ToString();
            }
            else m_Text = value.Substring(0, count);
            m_CaretPosition = m_AllowInput ? Mathf.Clamp(m_CaretPosition, 0, m_Text.Length) : m_Text.Length;
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        /// <summary>
        /// Name and EmailAddress are not in this list, so they accept any character here, while
        /// Unity validates both.
        /// </summary>
        bool Validates => m_ContentType == ContentType.IntegerNumber || m_ContentType == ContentType.DecimalNumber ||
                          m_ContentType == ContentType.Alphanumeric || m_ContentType == ContentType.Pin;

        // The character to insert at pos, or 0 when the content type refuses it.
        char Validate(string current, int pos, char ch)
        {
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.DecimalNumber:
                case ContentType.Pin:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && m_ContentType != ContentType.Pin && pos == 0 && !current.StartsWith("-")) return ch;
                    if ((ch == '.' || ch == ',') && m_ContentType == ContentType.DecimalNumber && current.IndexOf('.') < 0 && current.IndexOf(',') < 0) return ch;
                    return (char)0;
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(ch) && ch < 128 ? ch : (char)0;
                default:
                    return ch;
            }
        }

        void EnforceTextHOverflow()
        {
            if (m_TextComponent) m_TextComponent.horizontalOverflow = multiLine ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
        }

        // The label shows the text (masked for passwords); the placeholder only while it is empty.
        void UpdateLabel()
        {
            if (m_Placeholder) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            if (!m_TextComponent) return;
            m_TextComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin
                ? new string('*', m_Text.Length)
                : m_Text;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Text ??= "";
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            StopListening();
            m_AllowInput = false;
            m_ShouldActivateNextUpdate = false;
            base.OnDisable();
        }

        // Focus is taken at the next LateUpdate, as in Unity.
        public void ActivateInputField()
        {
            if (!m_TextComponent || !IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        protected virtual void LateUpdate()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            if (!isFocused) ActivateInputFieldInternal();
        }

        void ActivateInputFieldInternal()
        {
            if (!EventSystem.current) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            m_CaretPosition = m_Text.Length;
            m_SelectAll = true; // focus selects all (onFocusSelectAll): typing replaces the text
            m_PendingText.Clear();
            StopListening();
            Keyboard.anyTextInput += OnTypedCharacter;
            UpdateLabel();
        }

        void StopListening()
        {
            Keyboard.anyTextInput -= OnTypedCharacter;
            m_PendingText.Clear();
        }

        void OnTypedCharacter(char c)
        {
            if (m_AllowInput) m_PendingText.Add(c);
        }

        // Leaving the field ends the edit: a cancelled edit restores the text it started with; onEndEdit follows.
        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            StopListening();
            if (m_Placeholder) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            if (m_TextComponent && IsInteractable())
            {
                if (m_WasCanceled) text = m_OriginalText;
                onEndEdit.Invoke(m_Text);
                m_CaretPosition = 0;
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left || !m_TextComponent) return;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
            eventData.Use();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
        }

        // While focused, each frame's typed text and editing keys are applied; Enter submits (onSubmit, then the edit
        // ends), ESC cancels.
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            char[] typed = m_PendingText.ToArray();
            m_PendingText.Clear();
            foreach (char c in typed)
            {
                if (Typed(c)) continue;
                if (!m_WasCanceled) onSubmit.Invoke(m_Text);
                DeactivateInputField();
                eventData.Use();
                return;
            }
            foreach (Keyboard keyboard in KeyboardsWithInput())
            {
                // Only plain caret moves are handled. Unlike Unity's field, Shift does not extend
                // a selection, and Ctrl shortcuts such as copy, paste and select-all do nothing
                // here.
                if (keyboard[Key.LeftArrow].wasPressedThisFrame || keyboard[Key.RightArrow].wasPressedThisFrame || keyboard[Key.Home].wasPressedThisFrame || keyboard[Key.End].wasPressedThisFrame) m_SelectAll = false;
                if (keyboard[Key.LeftArrow].wasPressedThisFrame) m_CaretPosition = Math.Max(0, m_CaretPosition - 1);
                if (keyboard[Key.RightArrow].wasPressedThisFrame) m_CaretPosition = Math.Min(m_Text.Length, m_CaretPosition + 1);
                if (keyboard[Key.Home].wasPressedThisFrame) m_CaretPosition = 0;
                if (keyboard[Key.End].wasPressedThisFrame) m_CaretPosition = m_Text.Length;
                if (keyboard[Key.Delete].wasPressedThisFrame && m_CaretPosition < m_Text.Length)
                    text = m_Text.Remove(m_CaretPosition, 1);
            }
            eventData.Use();
        }

        static IEnumerable<Keyboard> KeyboardsWithInput()
        {
            foreach (InputDevice device in InputSystem.InputSystem.devices)
                if (device is Keyboard keyboard && keyboard.enabled) yield return keyboard;
        }

        // False when the character finishes the edit (submit or cancel).
        bool Typed(char c)
        {
            if (m_SelectAll && (c == '\b' || c == '\u007f' || !char.IsControl(c))) { text = ""; m_CaretPosition = 0; if (c == '\b' || c == '\u007f') c = '\0'; }
            m_SelectAll = false;
            switch (c)
            {
                case '\u001b':
                    m_WasCanceled = true;
                    return false;
                case '\r':
                case '\n':
                    if (m_LineType != LineType.MultiLineNewline) return false;
                    Insert('\n');
                    return true;
                case '\b':
                    if (m_CaretPosition > 0)
                    {
                        int at = m_CaretPosition - 1;
                        text = m_Text.Remove(at, 1);
                        m_CaretPosition = at;
                    }
                    return true;
                case '\u007f':
                    if (m_CaretPosition < m_Text.Length) text = m_Text.Remove(m_CaretPosition, 1);
                    return true;
                default:
                    if (!char.IsControl(c) || (c == '\t' && multiLine)) Insert(c);
                    return true;
            }
        }

        void Insert(char c)
        {
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            if (Validates && (c = Validate(m_Text.Substring(0, m_CaretPosition), m_CaretPosition, c)) == 0) return;
            int at = m_CaretPosition;
            text = m_Text.Insert(at, c.ToString());
            m_CaretPosition = Math.Min(at + 1, m_Text.Length);
        }
    }
}
