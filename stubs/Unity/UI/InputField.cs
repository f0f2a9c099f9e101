// Stand-in for Unity UI's InputField: only the members the game calls.
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds text within characterLimit. While focused (it became the EventSystem's selection, or
    /// ActivateInputField was called) it takes the characters typed this frame through
    /// InputSystem.QueueTextEvent, filtered by characterValidation and onValidateInput; Backspace
    /// removes the last character; Enter ends the edit (onEndEdit). The text component shows the text
    /// (asterisks for passwords) and the placeholder shows only while the text is empty.
    /// </summary>
    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom,
        }

        public enum CharacterValidation
        {
            None, Integer, Decimal, Alphanumeric, Name, EmailAddress,
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        string value = "";
        int limit;
        bool focused, wasSelected;
        ContentType content;
        Text label;
        Graphic hint;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnValidateInput onValidateInput { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool isFocused => focused;

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (limit > 0 && v.Length > limit) v = v.Substring(0, limit);
                if (v == this.value) { Show(); return; }
                this.value = v;
                Show();
                onValueChanged.Invoke(v);
            }
        }

        public int characterLimit
        {
            get => limit;
            set { limit = Mathf.Max(0, value); text = this.value; }
        }

        public ContentType contentType
        {
            get => content;
            // Only the label masking follows from the content type here; Unity's InputField also
            // sets characterValidation and related settings from it, which this stub leaves alone.
            set { content = value; Show(); }
        }

        public Text textComponent
        {
            get => label;
            set { label = value; Show(); }
        }

        public Graphic placeholder
        {
            get => hint;
            set { hint = value; Show(); }
        }

        public void ActivateInputField() => focused = true;

        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(value);
        }

        void Show()
        {
            if (label) label.text = content == ContentType.Password ? new string('*', value.Length) : value;
            if (hint) hint.enabled = value.Length == 0;
        }

        void Append(char c)
        {
            if (char.IsControl(c) || (limit > 0 && value.Length >= limit)) return;
            // Only Alphanumeric and Integer filter anything in this stub; Decimal, Name and
            // EmailAddress let every non-control character through, unlike Unity, which checks
            // them.
            if (characterValidation == CharacterValidation.Alphanumeric && !char.IsLetterOrDigit(c)) return;
            if (characterValidation == CharacterValidation.Integer && !(char.IsDigit(c) || (c == '-' && value.Length == 0))) return;
            if (onValidateInput != null) c = onValidateInput(value, value.Length, c);
            if (c != '\0') text = value + c;
        }

        protected internal override void EngineUpdate()
        {
            var es = EventSystem.current;
            bool selected = es && es.currentSelectedGameObject == gameObject;
            if (selected && !wasSelected && IsInteractable()) focused = true;
            if (!selected && wasSelected) DeactivateInputField();
            wasSelected = selected;
            if (!focused || !IsInteractable()) return;
            foreach (var d in InputSystem.InputSystem.All)
            {
                if (!(d is Keyboard kb)) continue;
                string typed = kb.typedThisFrame.ToString();
                foreach (char c in typed) Append(c);
                // Text is edited only at its end here, as there is no caret; Unity deletes the
                // character before the caret.
                if (kb.backspaceKey.wasPressedThisFrame && value.Length > 0) text = value.Substring(0, value.Length - 1);
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) DeactivateInputField();
            }
        }
    }
}
