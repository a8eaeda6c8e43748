// Stand-in for Unity's IMGUI styles and content (GUIStyle, GUIStyleState, RectOffset, GUIContent, GUISkin, Font, TextAnchor, FontStyle): metrics of a plain fixed-width font.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText;
            padding = new RectOffset(o.padding.left, o.padding.right, o.padding.top, o.padding.bottom);
            normal = Copy(o.normal); hover = Copy(o.hover); active = Copy(o.active); focused = Copy(o.focused);
            onNormal = Copy(o.onNormal); onHover = Copy(o.onHover); onActive = Copy(o.onActive); onFocused = Copy(o.onFocused);
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor };

        // A glyph is 0.55 em wide, a line 1.25 em high; size 0 is the default 13.
        float Em => fontSize > 0 ? fontSize : 13;
        internal string Plain(GUIContent c) => richText ? Regex.Replace(c.text ?? "", "</?(b|i|size|color)(=[^>]*)?>", "") : c.text ?? "";

        /// <summary>
        /// Sizes come from the fixed glyph metrics above, not from a real font, so they differ from
        /// what Unity measures for the same text.
        /// </summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string[] lines = Plain(c).Split('\n');
            int n = 0;
            foreach (string l in lines) n = Math.Max(n, l.Length);
            return new Vector2(n * 0.55f * Em + padding.horizontal, lines.Length * 1.25f * Em + padding.vertical);
        }

        public float CalcHeight(GUIContent c, float width)
        {
            int per = Math.Max(1, (int)((width - padding.horizontal) / (0.55f * Em))), n = 0;
            foreach (string para in Plain(c).Split('\n'))
            {
                n++;
                if (!wordWrap) continue;
                int len = 0;
                foreach (string w in para.Split(' '))
                {
                    if (len > 0 && len + 1 + w.Length > per) { n++; len = 0; }
                    len += (len > 0 ? 1 : 0) + w.Length;
                    while (len > per) { n++; len -= per; }
                }
            }
            return n * 1.25f * Em + padding.vertical;
        }
    }

    public class GUISkin
    {
        static GUIStyle Style(TextAnchor a, bool wrap, RectOffset pad) => new GUIStyle { alignment = a, wordWrap = wrap, padding = pad, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle label = Style(TextAnchor.UpperLeft, true, new RectOffset(2, 2, 1, 2));
        public GUIStyle button = Style(TextAnchor.MiddleCenter, false, new RectOffset(6, 6, 3, 3));
        public GUIStyle toggle = Style(TextAnchor.UpperLeft, false, new RectOffset(15, 0, 3, 0));
    }

    public class Font : Object
    {
        /// <summary>
        /// This stub never raises textureRebuilt; Unity raises it when a font's texture is rebuilt.
        /// </summary>
        public static event Action<Font> textureRebuilt;
        Material mat;
        public Material material => mat ??= new Material(Shader.Find("GUI/Text Shader"));
        /// <summary>
        /// The size is ignored and no system font is loaded; only the name is kept.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }
}
