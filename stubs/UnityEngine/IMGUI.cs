// Stand-in for UnityEngine's immediate-mode GUI: calls draw nothing but record what was drawn in the current OnGUI pass (GUI.drawn) for the host to print.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
public class Font : Object
{
    public Font() { }
    public Font(string name) { this.name = name; }
    public int fontSize { get; set; }
    /// <summary>
    /// Always true in this stub, whatever font it stands for, whereas Unity reports whether the
    /// font is dynamic.
    /// </summary>
    public bool dynamic => true;
}
[Serializable] public sealed class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    public int horizontal => left + right;
    public int vertical => top + bottom;
    public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
    public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
    internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
}
[Serializable] public sealed class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }
[Serializable] public sealed class GUIStyle
{
    public string name = "";
    public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
    public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
    public Font font;
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
    public float fixedWidth, fixedHeight;
    public Vector2 contentOffset;
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
        stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; contentOffset = other.contentOffset;
        normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
        padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
    }
    static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
    public static GUIStyle none => new GUIStyle();
}
[Serializable] public class GUIContent
{
    public string text = "", tooltip = "";
    public Texture image;
    public GUIContent() { }
    public GUIContent(string text) { this.text = text ?? ""; }
    public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    public GUIContent(Texture image) { this.image = image; }
    public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
    public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
    public static GUIContent none => new GUIContent();
}
public sealed class GUISkin : ScriptableObject
{
    public Font font;
    public GUIStyle label = new GUIStyle { name = "label", wordWrap = true, normal = { textColor = new Color(.9f, .9f, .9f, 1f) }, padding = new RectOffset(3, 3, 3, 3) };
    public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, wordWrap = true, normal = { textColor = new Color(.8f, .8f, .8f, 1f) }, padding = new RectOffset(4, 4, 4, 4) };
    public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(.9f, .9f, .9f, 1f) }, padding = new RectOffset(6, 6, 3, 3) };
    public GUIStyle toggle = new GUIStyle { name = "toggle", normal = { textColor = new Color(.9f, .9f, .9f, 1f) } };
    public GUIStyle textField = new GUIStyle { name = "textfield", normal = { textColor = new Color(.8f, .8f, .8f, 1f) }, padding = new RectOffset(3, 3, 3, 3) };
    public GUIStyle window = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter, normal = { textColor = new Color(.9f, .9f, .9f, 1f) } };
}
public sealed class Event
{
    public EventType type = EventType.Repaint;
    public Vector2 mousePosition, delta;
    public char character;
    public int button;
    public bool shift, control, alt, command;
    public static Event current { get; set; } = new Event();
    public void Use() => type = EventType.Used;
}
public static class GUI
{
    // One recorded IMGUI call: its kind ("Label", "Box", "Button", "Texture", "Toggle", "TextField"), screen rect, text, colour and depth.
    public struct Drawn
    {
        public string kind, text; public Rect rect; public Color color; public int depth; public Texture texture; public GUIStyle style;
        public override string ToString() => $"{kind} [{rect.x:0},{rect.y:0} {rect.width:0}x{rect.height:0}] depth {depth}: {text}";
    }
    public static readonly List<Drawn> drawn = new List<Drawn>();
    static readonly HashSet<string> pressNext = new HashSet<string>(), pressing = new HashSet<string>();
    // Hooked to the engine loop's BeforeGUI event when the assembly loads; runs once per frame at the start of the OnGUI pass:
    // the record is cleared and queued button presses take effect.
    [System.Runtime.CompilerServices.ModuleInitializer] internal static void Hook() => Engine.BeforeGUI += BeginFrame;
    static int guiFrame = -1;
    public static void BeginFrame()
    {
        if (Time.frameCount == guiFrame) return; guiFrame = Time.frameCount;
        lock (drawn) { drawn.Clear(); pressing.Clear(); pressing.UnionWith(pressNext); pressNext.Clear(); }
        // Each frame's Event.current is a fresh Repaint event at the mouse position, with y
        // flipped to top-left GUI space; no Layout, mouse or key events are produced, unlike
        // Unity.
        var m = Input.mousePosition; Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(m.x, Screen.height - m.y) };
    }
    // Host input: in the next OnGUI pass, a GUI.Button (or GUILayout.Button) with this text returns true.
    public static void Press(string buttonText) { lock (drawn) pressNext.Add(buttonText ?? ""); }
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static int depth { get; set; }
    public static bool enabled { get; set; } = true;
    public static bool changed { get; set; }
    public static string tooltip { get; set; } = "";
    /// <summary>
    /// Setting matrix has no effect on what is recorded: rects are stored as passed, whereas Unity
    /// transforms GUI drawing by this matrix.
    /// </summary>
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    static GUISkin skinValue;
    public static GUISkin skin { get => skinValue ??= new GUISkin { name = "GameSkin" }; set => skinValue = value; }
    internal static void Record(string kind, Rect rect, string text, GUIStyle style, Texture texture = null)
    {
        lock (drawn) drawn.Add(new Drawn { kind = kind, rect = rect, text = text ?? "", color = color, depth = depth, texture = texture, style = style });
    }
    public static void Label(Rect position, string text) => Record("Label", position, text, skin.label);
    public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);
    public static void Label(Rect position, GUIContent content) => Record("Label", position, content?.text, skin.label, content?.image);
    public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content?.text, style, content?.image);
    public static void Label(Rect position, Texture image) => Record("Label", position, "", skin.label, image);
    public static void Box(Rect position, string text) => Record("Box", position, text, skin.box);
    public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, style);
    public static void Box(Rect position, GUIContent content) => Record("Box", position, content?.text, skin.box, content?.image);
    public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content?.text, style, content?.image);
    public static bool Button(Rect position, string text) => Button(position, text, skin.button);
    /// <summary>
    /// Returns true only when the host queued GUI.Press with this exact text before the pass;
    /// position and mouse are ignored, whereas Unity returns true on a click inside the rect.
    /// </summary>
    public static bool Button(Rect position, string text, GUIStyle style) { Record("Button", position, text, style); return Pressed(text); }
    public static bool Button(Rect position, GUIContent content) => Button(position, content?.text, skin.button);
    public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content?.text, style);
    /// <summary>
    /// A queued press is consumed by the first enabled button or toggle with that text, so a second
    /// one with the same text in the same pass returns false; while GUI.enabled is false the press
    /// is left queued for a later control.
    /// </summary>
    internal static bool Pressed(string text) { lock (drawn) { if (!enabled || !pressing.Remove(text ?? "")) return false; } changed = true; return true; }
    public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, image != null ? image.name : "", null, image);
    /// <summary>
    /// The scale mode, alpha blend and aspect arguments are ignored here; Unity uses them to fit
    /// the texture into the rect.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => DrawTexture(position, image);
    /// <summary>
    /// Flips the value only on a queued GUI.Press of its text, while Unity flips it on a click.
    /// </summary>
    public static bool Toggle(Rect position, bool value, string text) { Record("Toggle", position, (value ? "[x] " : "[ ] ") + text, skin.toggle); return Pressed(text) ? !value : value; }
    /// <summary>
    /// Returns the text unchanged because no typing reaches it, unlike Unity, which returns the
    /// edited text.
    /// </summary>
    public static string TextField(Rect position, string text) { Record("TextField", position, text, skin.textField); return text; }
    public static string TextField(Rect position, string text, GUIStyle style) { Record("TextField", position, text, style); return text; }
}
public sealed class GUILayoutOption { public readonly string type; public readonly float value; internal GUILayoutOption(string type, float value) { this.type = type; this.value = value; } }
// Layout is not computed: GUILayout calls are recorded with the screen's rect.
public static class GUILayout
{
    static Rect Area => new Rect(0f, 0f, Screen.width, Screen.height);
    public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
    public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
    public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("MinWidth", width);
    public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
    public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("Label", Area, text, GUI.skin.label);
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Label", Area, text, style);
    public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("Box", Area, text, GUI.skin.box);
    public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record("Button", Area, text, GUI.skin.button); return GUI.Pressed(text); }
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("Button", Area, text, style); return GUI.Pressed(text); }
    public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { GUI.Record("Toggle", Area, (value ? "[x] " : "[ ] ") + text, GUI.skin.toggle); return GUI.Pressed(text) ? !value : value; }
    public static string TextField(string text, params GUILayoutOption[] options) { GUI.Record("TextField", Area, text, GUI.skin.textField); return text; }
    public static void Space(float pixels) { }
}
}
