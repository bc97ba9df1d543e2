// A stand-in for TextMeshPro's input field. It takes focus when selected or activated; while
// focused it takes the typed characters (Input.inputString) and Backspace, Enter submits and
// leaves it, Esc leaves it. Its text shows in its text component, the placeholder when empty.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IDeselectHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string value = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused { get; private set; }

        public string text { get => value; set => Set(value, true); }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string input, bool notify)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == value) return;
            value = input;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }

        void Show()
        {
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled) return;
            isFocused = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        public override void OnSelect(BaseEventData eventData) { if (Usable) ActivateInputField(); }
        public void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }
        void OnDisable() { DeactivateInputField(); }

        void Update()
        {
            if (!isFocused) return;
            var typed = value;
            foreach (var c in Input.inputString)
                if (!char.IsControl(c)) typed += c;
            // Backspace always drops the last character here, as this stub keeps no caret or
            // selection; TextMeshPro's field deletes at the caret or removes the selected text.
            if (Input.GetKeyDown(KeyCode.Backspace) && typed.Length > 0) typed = typed.Substring(0, typed.Length - 1);
            Set(typed, true);
            // Esc only ends editing here and keeps the typed text; TextMeshPro's field by default
            // restores the text it had before editing began.
            if (Input.GetKeyDown(KeyCode.Escape)) DeactivateInputField();
            else if (lineType != LineType.MultiLineNewline && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                DeactivateInputField();
                onSubmit.Invoke(value);
            }
        }
    }
}
