/*
 * Stand-in for Unity's immediate-mode GUI. Nothing is drawn: each label is kept, so the host can
 * show what the screen holds after a frame.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public static Event current { get; } = new Event();
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) => this.text = text;
        public string text { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        public int fontSize { get; set; } = 13;
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        /// <summary>A rough size: half the font size per character, one line high.</summary>
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((content.text ?? "").Length * fontSize * 0.5f, fontSize * 1.25f);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        static List<(Rect, string)> _drawing = new List<(Rect, string)>();

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The labels drawn in the last frame, in order, with where they were drawn.</summary>
        public static IReadOnlyList<(Rect position, string text)> Drawn { get; private set; } = _drawing;

        public static void Label(Rect position, GUIContent content, GUIStyle style) => _drawing.Add((position, content.text));

        internal static void BeginFrame()
        {
            Drawn = _drawing = new List<(Rect, string)>();
        }
    }
}
