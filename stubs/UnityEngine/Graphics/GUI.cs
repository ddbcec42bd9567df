// Stand-in for the engine (UnityEngine): immediate-mode GUI data holders; drawing calls are recorded, nothing is drawn.
namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum ScaleMode { StretchToFill = 0 }

    public sealed partial class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public static Event current { get; set; } = new Event();
    }

    public partial class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }

        // Plain text metrics: about 0.55 em per character and 1.2 em per line (font size 0 means 13).
        public Vector2 CalcSize(GUIContent content)
        {
            float em = fontSize > 0 ? fontSize : 13f;
            int chars = content?.text?.Length ?? 0;
            return new Vector2(Mathf.Ceil(chars * em * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f)), Mathf.Ceil(em * 1.2f));
        }
    }

    public sealed partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    // One thing drawn in a frame's OnGUI: a label's text or a texture, where, and in which colour.
    public partial class StubGUIDrawing
    {
        public string text;
        public Texture texture;
        public Rect position;
        public Color color;
    }

    public partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        // What Label and DrawTexture drew in the last frame (the engine clears it before each frame's OnGUI).
        public static readonly System.Collections.Generic.List<StubGUIDrawing> StubDrawn = new System.Collections.Generic.List<StubGUIDrawing>();
        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            StubDrawn.Add(new StubGUIDrawing { text = content.text, position = position, color = color * style.normal.textColor });
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            StubDrawn.Add(new StubGUIDrawing { texture = image, position = position, color = color });
    }
}
