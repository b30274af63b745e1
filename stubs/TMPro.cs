/*
 * Stand-in for TextMeshPro, not the library itself: the text components keep the settings they
 * are given; nothing is laid out or drawn.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset? defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        public TMP_FontAsset? font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }

        /// <summary>Would rebuild the text mesh; there is no mesh here.</summary>
        public void ForceMeshUpdate()
        {
        }
    }

    /// <summary>Like the real component, it brings the MeshRenderer that draws it.</summary>
    public class TextMeshPro : TMP_Text
    {
        private void Awake()
        {
            if (GetComponent<MeshRenderer>() == null)
                gameObject.AddComponent<MeshRenderer>();
        }
    }
}
