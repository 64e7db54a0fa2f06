// Stand-in for the engine's (Unity) TextMesh Pro text: TMP_Text and TextMeshProUGUI (text measured by a plain rule:
// rich-text tags stripped, each visible character half the font size wide, each line 1.2 font sizes high),
// TMP_FontAsset, the text enums, and TMP_InputField (focus, typing with validation, submit and end-edit events).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// The input field keeps its own string and copies it into textComponent on each set, enabling
    /// the placeholder only while the string is empty. Typed text arrives only through HostType and
    /// HostSubmit, and HostType filters characters by characterValidation, which the contentType
    /// setter derives. The alignment enum has four members whose numeric values differ from
    /// TextMesh Pro's.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft, Left, Center, Right,
    }

    [Flags]
    public enum FontStyles { Bold = 1, Italic = 2 }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        private string _text = "";
        private float _fontSize = 36;
        public string text { get => _text; set => Set(ref _text, value ?? ""); }
        public float fontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get; set; }

        private static readonly Regex s_tag = new Regex(@"</?[a-zA-Z#][^<>]*>");

        public float preferredWidth => GetPreferredValues(text, 0, 0).x;
        public float preferredHeight => GetPreferredValues(text, 0, 0).y;

        /// <summary>Width: the longest line's visible characters times half the font size; height: lines times 1.2
        /// font sizes. A width above 0 wraps the lines at word breaks to fit it.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string shown = s_tag.Replace(value ?? "", "");
            if (shown.Length == 0) return Vector2.zero;
            float charW = fontSize * 0.5f;
            int perLine = width > 0 ? Math.Max(1, (int)(width / charW)) : int.MaxValue, lines = 0, longest = 0;
            foreach (var line in shown.Split('\n'))
            {
                int used = 0;
                lines++;
                foreach (var word in line.Split(' '))
                {
                    if (used > 0 && used + 1 + word.Length > perLine) { lines++; used = 0; }
                    used += (used > 0 ? 1 : 0) + word.Length;
                    for (; used > perLine; used -= perLine) { lines++; longest = perLine; }
                    longest = Math.Max(longest, used);
                }
            }
            return new Vector2(longest * charW, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Pin }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";
        private ContentType _contentType;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool isFocused { get; private set; }

        public ContentType contentType
        {
            get => _contentType;
            set
            {
                _contentType = value;
                characterValidation = value switch
                {
                    ContentType.IntegerNumber => CharacterValidation.Integer,
                    ContentType.DecimalNumber => CharacterValidation.Decimal,
                    ContentType.Alphanumeric => CharacterValidation.Alphanumeric,
                    ContentType.Name => CharacterValidation.Name,
                    ContentType.EmailAddress => CharacterValidation.EmailAddress,
                    ContentType.Pin => CharacterValidation.Digit,
                    _ => CharacterValidation.None,
                };
            }
        }

        /// <summary>Setting the text shows it in the text component and raises onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                if ((value ?? "") == _text) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(_text);
            }
        }

        /// <summary>Sets the text without raising onValueChanged.</summary>
        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        public void ActivateInputField()
        {
            // Focus is taken at once here, while TextMesh Pro defers activating the field to its
            // next update.
            EventSystem.Select(gameObject);
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(text);
        }

        public override void OnSelect(BaseEventData eventData) => isFocused = true;
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        private void OnDisable() => isFocused = false;

        private bool Valid(char c)
        {
            int at = text.Length;
            switch (characterValidation)
            {
                case CharacterValidation.Digit: return char.IsDigit(c);
                case CharacterValidation.Integer: return char.IsDigit(c) || c == '-' && at == 0;
                case CharacterValidation.Decimal: return char.IsDigit(c) || c == '-' && at == 0 || c == '.' && !text.Contains('.');
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(c);
                // Here Name only filters characters, whereas TextMesh Pro's Name validation also
                // capitalises the first letter of each word.
                case CharacterValidation.Name: return char.IsLetter(c) || c == ' ' || c == '\'';
                // EmailAddress falls to this default and accepts any non-control character, while
                // TextMesh Pro restricts it to the characters allowed in an email address.
                default: return !char.IsControl(c);
            }
        }

        /// <summary>The host types: focus, then each accepted character appended (raising onValueChanged).</summary>
        internal void HostType(string typed)
        {
            if (!isActiveAndEnabled || !interactable) return;
            ActivateInputField();
            foreach (char c in typed)
                if (Valid(c) && (characterLimit <= 0 || text.Length < characterLimit)) text += c;
        }

        /// <summary>Enter in the field: onSubmit, then the field lets go (onEndEdit).</summary>
        internal void HostSubmit()
        {
            if (!isActiveAndEnabled) return;
            onSubmit.Invoke(text);
            EventSystem.Select(null);
            DeactivateInputField();
        }
    }
}
