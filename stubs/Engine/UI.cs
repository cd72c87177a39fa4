// Stand-in for the Unity engine's UI (UnityEngine.Canvas, UnityEngine.UI and TMPro): components holding their state; nothing renders.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Canvas has no members in this stub, unlike Unity's, which carries render mode, sort order
    /// and scaling settings.
    /// </summary>
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true, enableAutoSizing;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
