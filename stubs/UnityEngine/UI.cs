// Stand-in for UnityEngine so the plug-in can run here: immediate-mode GUI styles and calls (nothing is drawn), UnityEngine.UI and EventSystems.
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>
        /// The height is only estimated from the font size (13 when unset, 1.3 of it per line, 0.55
        /// of it per character), whereas Unity measures the glyphs of the style's font.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float line = (fontSize > 0 ? fontSize : 13) * 1.3f;
            float charsPerLine = Math.Max(1f, width / ((fontSize > 0 ? fontSize : 13) * 0.55f));
            int lines = 0;
            foreach (string part in (content?.text ?? "").Split('\n'))
            {
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(part.Length / charsPerLine)) : 1;
            }
            return lines * line;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Labels, boxes and textures draw nothing in this stub, where Unity's immediate-mode GUI
        /// renders them.
        /// </summary>
        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public class EventTrigger : MonoBehaviour
    {
    }
}
