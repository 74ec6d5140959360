// Stand-in for the Unity engine (UnityEngine): the immediate-mode GUI (GUI, GUILayout, styles, skin, Event, Cursor,
// Screen). Nothing is drawn. Each OnGUI pass is recorded by GUIRecorder (a stand-in extra): every control call
// appends a Control (kind, text, value, on), and the list of the last finished pass is GUIRecorder.Controls, which
// the host prints. The host clicks by text (GUIRecorder.Click); the matching control of the next pass then answers as
// if the player had used it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Records the controls of each OnGUI pass and plays back the host's clicks (stand-in extra).</summary>
    public static class GUIRecorder
    {
        public class Control
        {
            /// <summary>"Window", "Label", "Button", "Toggle", "Slider", "Texture".</summary>
            public string Kind;
            /// <summary>The label text, button text, toggle label or window title; a texture's name.</summary>
            public string Text;
            /// <summary>A slider's value; a texture's alpha (GUI.color.a).</summary>
            public float Value;
            /// <summary>A toggle's state; true for a button that was clicked in this pass.</summary>
            public bool On;

            public override string ToString()
            {
                switch (Kind)
                {
                    case "Toggle": return "[" + (On ? "x" : " ") + "] " + Text;
                    case "Slider": return "<" + Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ">";
                    case "Button": return "(" + Text + ")";
                    default: return Kind + ": " + Text;
                }
            }
        }

        private static List<Control> s_pass = new List<Control>();
        private static readonly List<string> s_clicks = new List<string>();
        private static string s_lastLabel = "";

        /// <summary>The controls of the last finished OnGUI pass.</summary>
        public static List<Control> Controls { get; private set; } = new List<Control>();

        /// <summary>The clicks that no control of the last finished pass took; they were dropped.</summary>
        public static List<string> MissedClicks { get; private set; } = new List<string>();

        /// <summary>Called by the frame loop before the OnGUI phase: starts a fresh list.</summary>
        public static void BeginFrame()
        {
            s_pass = new List<Control>();
            s_lastLabel = "";
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;
            Event e = Event.current;
            e.type = EventType.Layout;
            e.keyCode = KeyCode.None;
        }

        /// <summary>Called by the frame loop after the OnGUI phase: publishes the pass as Controls and drops the clicks
        /// that no control took as MissedClicks.</summary>
        public static void EndFrame()
        {
            Controls = s_pass;
            s_pass = new List<Control>();
            MissedClicks = new List<string>(s_clicks);
            s_clicks.Clear();
        }

        /// <summary>Arms a click for the next pass: a Button with this text returns true once, or a Toggle with this label flips once.
        /// "ROW > TEXT" names the row: only a control whose last Label before it in the pass is ROW matches.</summary>
        public static void Click(string text)
        {
            s_clicks.Add((text ?? "").Trim());
        }

        internal static Control Record(string kind, string text, float value = 0f, bool on = false)
        {
            Control c = new Control { Kind = kind, Text = text ?? "", Value = value, On = on };
            if (kind == "Label")
            {
                s_lastLabel = c.Text.Trim();
            }
            s_pass.Add(c);
            return c;
        }

        // True once when a click is armed for this text and the GUI is enabled.
        internal static bool TakeClick(string text)
        {
            if (!GUI.enabled)
            {
                return false;
            }
            int i = s_clicks.IndexOf((text ?? "").Trim());
            if (i < 0)
            {
                i = s_clicks.IndexOf(s_lastLabel + " > " + (text ?? "").Trim());
            }
            if (i < 0)
            {
                return false;
            }
            s_clicks.RemoveAt(i);
            return true;
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        Layout = 8,
        Used = 12,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21
    }

    /// <summary>The GUI event being handled. The stand-in runs one pass per frame, a Layout pass.</summary>
    public class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Layout };

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }

        public bool isMouse
        {
            get
            {
                switch (type)
                {
                    case EventType.MouseDown:
                    case EventType.MouseUp:
                    case EventType.MouseMove:
                    case EventType.MouseDrag:
                    case EventType.ContextClick:
                    case EventType.MouseEnterWindow:
                    case EventType.MouseLeaveWindow:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>Marks the event as handled.</summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum CursorLockMode
    {
        None = 0
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    /// <summary>The display. A headless host has none; it reports a fixed 1920 x 1080 so GUI rectangles have a size.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        /// <summary>A copy of another style, with its own states and offsets.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = CopyState(other.normal);
            onNormal = CopyState(other.onNormal);
            hover = CopyState(other.hover);
            active = CopyState(other.active);
            padding = CopyOffset(other.padding);
            margin = CopyOffset(other.margin);
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        private static GUIStyleState CopyState(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset CopyOffset(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        internal GUIStyle(string name, Color textColor)
        {
            this.name = name;
            normal.textColor = textColor;
            onNormal.textColor = textColor;
        }

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public override string ToString() => name;
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle("label", new Color(0.9f, 0.9f, 0.9f));
        public GUIStyle button { get; set; } = new GUIStyle("button", new Color(0.9f, 0.9f, 0.9f));
        public GUIStyle toggle { get; set; } = new GUIStyle("toggle", new Color(0.9f, 0.9f, 0.9f));
        public GUIStyle window { get; set; } = new GUIStyle("window", Color.white);
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle("horizontalslider", Color.black);
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle("horizontalsliderthumb", Color.black);
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;

        internal GUILayoutOption(string kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;

        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    s_skin = new GUISkin();
                }
                return s_skin;
            }
            set => s_skin = value;
        }

        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        /// <summary>Records the window, then runs its contents. It does not move (no one drags it here).</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GUIRecorder.Record("Window", text);
            func?.Invoke(id);
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            return Window(id, clientRect, func, text);
        }

        /// <summary>Makes the window draggable by the mouse; there is no mouse drag in the stand-in.</summary>
        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GUIRecorder.Record("Label", text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            GUIRecorder.Record("Texture", ReferenceEquals(image, null) ? "" : image.name, color.a);
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        // Layout groups and spacing place controls; nothing is placed here, so they record nothing.
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIRecorder.Record("Label", text);
        }

        /// <summary>True once after the host armed a click on this text.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            bool clicked = GUIRecorder.TakeClick(text);
            GUIRecorder.Record("Button", text, 0f, clicked);
            return clicked;
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Button(text, options);
        }

        /// <summary>The new state: flipped once after the host armed a click on this label.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUIRecorder.TakeClick(text))
            {
                value = !value;
            }
            GUIRecorder.Record("Toggle", text, 0f, value);
            return value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Toggle(value, text, options);
        }

        /// <summary>The value it is given (recorded as a Slider).</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIRecorder.Record("Slider", "", value);
            return value;
        }
    }
}
