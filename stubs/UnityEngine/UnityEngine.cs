// Stand-in for the Unity engine. It holds only the members src/ calls, and MonoBehaviour.Frame for
// the Host. Nothing is drawn: each IMGUI control adds its text to the frame's shown lines, and the
// Host queues clicks, typed text and key presses by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Coroutine { }

    public class MonoBehaviour
    {
        static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        // Each coroutine is a stack: a nested IEnumerator runs to its end before its parent goes on.
        static readonly List<Stack<IEnumerator>> routines = new List<Stack<IEnumerator>>();
        static readonly Dictionary<Stack<IEnumerator>, float> waits = new Dictionary<Stack<IEnumerator>, float>();

        public MonoBehaviour() { all.Add(this); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Stack<IEnumerator> s = new Stack<IEnumerator>();
            s.Push(routine);
            // As in Unity, the routine runs at once up to its first yield.
            if (Step(s)) routines.Add(s);
            return new Coroutine();
        }

        // Runs the routine until it yields; false once it has ended.
        static bool Step(Stack<IEnumerator> s)
        {
            while (s.Count > 0)
            {
                IEnumerator top = s.Peek();
                if (!top.MoveNext()) { s.Pop(); continue; }
                if (top.Current is IEnumerator) { s.Push((IEnumerator)top.Current); continue; }
                if (top.Current is WaitForSecondsRealtime) waits[s] = Time.realtimeSinceStartup + ((WaitForSecondsRealtime)top.Current).seconds;
                return true;
            }
            return false;
        }

        // One frame: every behaviour's Update, then the coroutines, then every OnGUI.
        public static void Frame()
        {
            Call("Update");
            foreach (Stack<IEnumerator> s in routines.ToArray())
            {
                float until;
                if (waits.TryGetValue(s, out until) && Time.realtimeSinceStartup < until) continue;
                waits.Remove(s);
                bool going;
                try { going = Step(s); }
                catch (Exception e) { Console.WriteLine("Coroutine error: " + e); going = false; }
                if (!going) routines.Remove(s);
            }
            GUI.Begin();
            // This stub calls OnGUI once per frame, as KeyDown when a key was queued and as
            // Repaint otherwise; Unity calls it several times per frame, with at least a layout
            // and a repaint pass plus one call per input event.
            Event.current = new Event { type = Input.down != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = Input.down };
            Call("OnGUI");
            GUI.End();
            Input.down = KeyCode.None;
        }

        static void Call(string name)
        {
            foreach (MonoBehaviour b in all.ToArray())
            {
                MethodInfo m = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine(name + " error: " + e.InnerException); }
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        public float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        public static float timeScale = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed fields in this stub; in Unity, Screen.width and height are read-only and
        /// follow the current resolution.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This stub always returns 1.0.4; in Unity, this is the game's own build version.
        /// </summary>
        public static string version { get { return "1.0.4"; } }
        /// <summary>
        /// This stub only prints the address; Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("Opening " + url); }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        // The key the Host pressed for the coming frame.
        public static KeyCode down;
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == down; }
    }

    public enum EventType { KeyDown, Repaint, Used }

    public class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public void Use() { type = EventType.Used; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture2D
    {
        /// <summary>
        /// This stub keeps no pixels; a Unity texture stores them and uses them once Apply is
        /// called.
        /// </summary>
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleRight }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = other.padding; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; alignment = other.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;
        // What the last whole frame showed, a line a control.
        public static List<string> Shown = new List<string>();
        static List<string> lines = new List<string>();
        static string click, typed;

        // The Host's input: a click by a control's text, and text for the next TextField.
        public static void Click(string text) { click = text.Trim(); }
        public static void Type(string text) { typed = text; }

        internal static void Begin() { lines = new List<string>(); enabled = true; }
        internal static void End() { Shown = lines; click = null; }
        internal static void Show(string line) { lines.Add(line); }

        // True once, for the first enabled control whose text is the queued click.
        internal static bool Clicked(string text)
        {
            if (click == null || !enabled || text.Trim() != click) return false;
            click = null;
            return true;
        }

        internal static string Typed(string text, int max)
        {
            if (typed == null) return text;
            string t = typed.Length > max ? typed.Substring(0, max) : typed;
            typed = null;
            return t;
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { Show(text); }
        public static void SetNextControlName(string name) { }
        public static void DragWindow(Rect position) { }

        /// <summary>
        /// This stub runs the window function at once and returns the same rect; in Unity, dragging
        /// through DragWindow, which does nothing here, can move the rect that comes back.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Show("== " + text + " ==");
            func(id);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Show("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Show((value ? "[x]" : "[ ]") + " " + text.Trim());
            return GUI.Clicked(text) ? !value : value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            string line = "";
            int chosen = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                line += (i == selected ? "[*" : "[") + texts[i] + "] ";
                if (GUI.Clicked(texts[i])) chosen = i;
            }
            GUI.Show(line.TrimEnd());
            return chosen;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            // The queued typing replaces the field's whole text, cut to maxLength, whereas Unity's
            // field edits the text key by key from the frame's events.
            string t = GUI.Typed(text, maxLength);
            GUI.Show("field: " + t);
            return t;
        }
    }
}
