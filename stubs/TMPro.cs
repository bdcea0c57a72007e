// Stand-in for TextMeshPro (TMPro), not TextMeshPro itself: text settings kept as values, font assets
// that know their characters, and an input field with focus, caret, typing and submit. Written from this
// project's callers; it lays out and renders no text.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, MidlineLeft }
    public enum VerticalAlignmentOptions { Top, Middle, Bottom }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public enum FontStyles { Normal, Bold }

    public class TMP_FontAsset : UnityEngine.Object
    {
        private readonly HashSet<int> characters;
        public TMP_FontAsset(string name, IEnumerable<int> characters)
        {
            this.name = name;
            this.characters = new HashSet<int>(characters);
            material = new Material(name + " Material", "_FaceColor");
        }
        public Material material { get; }
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            // searchFallbacks and tryAddCharacter are ignored, so only the listed characters
            // count. TextMeshPro would also search fallback fonts or add the character to a
            // dynamic font.
            return characters.Contains(character);
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset("Default SDF", System.Linq.Enumerable.Range(0x20, 0x5F));
    }

    public class TMP_Text : Graphic
    {
        private Material sharedMaterial;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public VerticalAlignmentOptions verticalAlignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableVertexGradient { get; set; }
        public Material fontMaterial { get; set; }
        /// <summary>The font's material unless one is set.</summary>
        public Material fontSharedMaterial
        {
            get { return sharedMaterial ?? font?.material; }
            set { sharedMaterial = value; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }

        private string value = "";
        private bool m_ShouldActivateNextUpdate;
        private bool focused;

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public float pointSize { get; set; }
        public int caretWidth { get; set; } = 1;
        /// <summary>0 means no limit.</summary>
        public int characterLimit { get; set; }
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public bool isFocused { get { return focused; } }
        public int stringPosition { get; set; }
        /// <summary>
        /// caretPosition is the same number as stringPosition here, while in TextMeshPro the caret
        /// counts rendered characters and differs once rich-text tags are present.
        /// </summary>
        public int caretPosition { get { return stringPosition; } set { stringPosition = value; } }
        public int stringSelectPosition { get; set; }

        /// <summary>Cut to characterLimit; the caret goes to the end.</summary>
        public string text
        {
            get { return value; }
            set
            {
                string text = value ?? "";
                this.value = characterLimit > 0 && text.Length > characterLimit ? text.Substring(0, characterLimit) : text;
                stringPosition = stringSelectPosition = this.value.Length;
                ForceLabelUpdate();
            }
        }

        public void ForceLabelUpdate()
        {
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        /// <summary>The field takes focus and the selection on its next update.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateInputField() { m_ShouldActivateNextUpdate = true; }
        public void DeactivateInputField() { focused = false; }

        /// <summary>Keyboard input at the caret, within characterLimit.</summary>
        internal void Insert(string typed)
        {
            int position = Math.Max(0, Math.Min(stringPosition, value.Length));
            int room = characterLimit > 0 ? Math.Max(0, characterLimit - value.Length) : typed.Length;
            typed = typed.Substring(0, Math.Min(room, typed.Length));
            value = value.Insert(position, typed);
            stringPosition = stringSelectPosition = position + typed.Length;
            ForceLabelUpdate();
        }

        private void Update()
        {
            if (m_ShouldActivateNextUpdate)
            {
                m_ShouldActivateNextUpdate = false;
                focused = true;
                if (UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
            }
            if (focused && Engine.EnterPressed && lineType != LineType.MultiLineNewline) onSubmit.Invoke(value);
        }
    }
}
