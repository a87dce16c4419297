// Stand-in for TextMeshPro (TMPro): text components keep their text and settings and draw nothing;
// the input field keeps its text and runs its submit listeners.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro {
    public enum TextAlignmentOptions { Center, MidlineLeft, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum FontStyles { Normal, Bold, Italic }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings {
        /// <summary>Stand-in only: settable by the host, as the game's settings asset would supply it.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public string text { get; set; } = "";
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool onFocusSelectAll { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public void ActivateInputField() => isFocused = true;
        void OnDisable() => isFocused = false;
    }
}
