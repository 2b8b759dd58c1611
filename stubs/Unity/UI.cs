// Stand-in for UnityEngine.UI (Graphic, Image) and TextMeshPro (TMPro: TMP_Text, TextMeshPro, TextMeshProUGUI,
// TMP_InputField): the values the plugin and the game set and read. A Graphic's rectTransform turns its
// GameObject's Transform into a RectTransform, as Unity does for UI components. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => gameObject?.EnsureRectTransform();
    }

    public class Image : Graphic
    {
        public float fillAmount { get; set; } = 1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    public class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : MonoBehaviour
    {
        /// <summary>
        /// A plain property in this stub. In TextMeshPro, setting the input field's text also
        /// raises onValueChanged.
        /// </summary>
        public string text { get; set; } = string.Empty;
    }
}
