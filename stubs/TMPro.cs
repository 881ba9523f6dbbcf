// Stand-in for TextMeshPro (namespace TMPro), which only the game ships. It holds what is set on
// a text and renders nothing; textBounds, which the real one measures from the rendered text, is
// set by the host.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public string text;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool richText = true;
        public bool raycastTarget = true;
        public Color color = Color.white;
        public Bounds textBounds;

        public RectTransform rectTransform => (RectTransform)transform;

        // Nothing draws the text here, so there is no mesh to rebuild.
        public void SetVerticesDirty()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_FontAsset : Object
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset;
    }

    public enum TextAlignmentOptions
    {
        Bottom
    }

    public enum TextOverflowModes
    {
        Overflow
    }
}
