// Stand-in for TextMeshPro: text components, input field and dropdown that keep their values and raise their events; sizes are estimated.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_SpriteGlyph
    {
        public Sprite sprite;
        public uint index;
        public GlyphMetrics metrics;
        public GlyphRect glyphRect;
        /// <summary>
        /// The scale and atlasIndex arguments are dropped here, whereas TextMeshPro's
        /// TMP_SpriteGlyph stores them.
        /// </summary>
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex) { this.index = index; this.metrics = metrics; this.glyphRect = glyphRect; }
    }

    public class TMP_SpriteCharacter
    {
        public string name;
        public uint unicode;
        public TMP_SpriteGlyph glyph;
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph) { this.unicode = unicode; this.glyph = glyph; }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();
        /// <summary>
        /// Does nothing in this stub, whereas TextMeshPro rebuilds the asset's glyph and character
        /// lookup dictionaries.
        /// </summary>
        public void UpdateLookupTables() { }
    }

    public static class MaterialReferenceManager
    {
        /// <summary>
        /// Registers nothing here, whereas TextMeshPro adds the font asset and its material to its
        /// shared material lookup.
        /// </summary>
        public static void AddFontAsset(TMP_FontAsset fontAsset) { }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_TextInfo
    {
        public int pageCount = 1;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string txt = "";
        public virtual string text { get => txt; set => txt = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool richText { get; set; } = true;
        public bool enableVertexGradient { get; set; }
        public bool overrideColorTags { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        string Plain(string s) => richText ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "";
        float CharWidth => fontSize * .5f + characterSpacing;
        float LineHeight => Mathf.Max(fontSize * 1.2f + lineSpacing, .001f);

        /// <summary>
        /// Sizes come from a fixed width per character and a fixed line height, not from glyph
        /// metrics as in TextMeshPro. Each plain character is half the font size plus character
        /// spacing wide. Each line is 1.2 times the font size plus line spacing high. For example,
        /// at size 36 a 300-wide box with no margins fits floor(300/18) = 16 characters a line, so
        /// a 40-character line counts as 3 lines, 129.6 high.
        /// </summary>
        Vector2 Measure(string s, float maxWidth)
        {
            int lines = 0, longest = 0;
            int perLine = textWrappingMode == TextWrappingModes.Normal && maxWidth > 0f && !float.IsInfinity(maxWidth) && CharWidth > 0f
                ? Mathf.Max(1, Mathf.FloorToInt((maxWidth - margin.x - margin.z) / CharWidth)) : int.MaxValue;
            foreach (var line in Plain(s).Split('\n'))
            {
                lines += Mathf.Max(1, Mathf.CeilToInt(line.Length / (float)perLine));
                longest = Math.Max(longest, Math.Min(line.Length, perLine));
            }
            return new Vector2(longest * CharWidth + margin.x + margin.z, lines * LineHeight + margin.y + margin.w);
        }

        public Vector2 GetPreferredValues() => Measure(txt, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);
        public float preferredHeight => Measure(txt, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity).y;

        public TMP_TextInfo textInfo
        {
            get
            {
                // Only pageCount is filled, and it stays 1 unless overflowMode is Page and a
                // RectTransform exists, whereas TextMeshPro's textInfo also holds character, word
                // and line data.
                if (overflowMode != TextOverflowModes.Page || rectTransform == null) return new TMP_TextInfo();
                var r = rectTransform.rect;
                float lines = (Measure(txt, r.width).y - margin.y - margin.w) / LineHeight;
                int perPage = Mathf.Max(1, Mathf.FloorToInt((r.height - margin.y - margin.w) / LineHeight));
                return new TMP_TextInfo { pageCount = Mathf.Max(1, Mathf.CeilToInt(Mathf.Round(lines) / perPage)) };
            }
        }
        /// <summary>
        /// Does nothing here, whereas TextMeshPro regenerates the text mesh and textInfo at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }

    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TouchScreenKeyboardEvent : UnityEvent<TouchScreenKeyboard.Status> { }

        string txt = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get; set; } = new TouchScreenKeyboardEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public LineType lineType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool richText { get; set; } = true;
        public bool shouldHideMobileInput { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(.66f, .8f, 1f, .75f);
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = .85f;
        public int selectionStringAnchorPosition { get; set; }
        public int selectionStringFocusPosition { get; set; }
        public bool isFocused { get; private set; }

        public string text { get => txt; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        void Set(string value, bool notify)
        {
            value = value ?? "";
            if (txt == value) return;
            txt = value;
            ForceLabelUpdate();
            if (notify) onValueChanged.Invoke(value);
        }

        public void ForceLabelUpdate()
        {
            bool hidden = inputType == InputType.Password || contentType == ContentType.Password || contentType == ContentType.Pin;
            if (textComponent != null) textComponent.text = hidden ? new string('*', txt.Length) : txt;
            if (placeholder != null) placeholder.enabled = txt.Length == 0;
        }

        public void ActivateInputField()
        {
            if (isFocused || !IsInteractable()) return;
            Select();
            isFocused = true;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(txt);
        }

        public virtual void OnSelect(BaseEventData eventData) { onSelect.Invoke(txt); ActivateInputField(); }
        public virtual void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(txt); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsInteractable()) onSubmit.Invoke(txt); }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class OptionData { public string text; public Sprite image; public OptionData(string text) { this.text = text; } }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public TMP_Text captionText { get; set; }
        public bool IsExpanded { get; private set; }
        int val;
        public int value { get => val; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool notify)
        {
            int v = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            if (v == val) return;
            val = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }
        public void AddOptions(List<OptionData> list) { options.AddRange(list); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); val = 0; RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText != null) captionText.text = val < options.Count ? options[val].text : ""; }
        /// <summary>
        /// Only sets IsExpanded, whereas TextMeshPro's dropdown also builds and shows the option
        /// list.
        /// </summary>
        public void Show() { if (IsActive() && IsInteractable()) IsExpanded = true; }
        public void Hide() => IsExpanded = false;
    }
}
