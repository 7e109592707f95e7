/*
 * Stand-in for the Unity engine, not the engine itself: only the members that the plug-in, its
 * panel, the example host and the tests call. Nothing is rendered. The host part drives the
 * frames: it sets the time, the current GUI event and the screen size, and sends the messages
 * Unity would send (Awake, Update, OnGUI, OnDestroy). GUI.Label records what a repaint draws,
 * in screen coordinates and clipped to the scroll view it lies in, so a run can print the panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public bool enabled { get; set; } = true;

        /// <summary>
        /// Calls the named method of this behaviour, public or not, as Unity does for its messages.
        /// </summary>
        public void SendMessage(string methodName)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Settable here, since the host part is the clock.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "(x:{0:0}, y:{1:0}, width:{2:0}, height:{3:0})", x, y, width, height);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Texture
    {
    }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public enum TextAnchor
    {
        MiddleLeft = 3,
        MiddleRight = 5
    }

    public sealed class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
        }

        /// <summary>
        /// Zero means the skin's 13-pixel font, as in Unity.
        /// </summary>
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }

        /// <summary>
        /// Without a font renderer, a character is taken as 0.55 of the font size wide and a line as
        /// 1.3 of it high.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize == 0 ? 13 : fontSize;
            return new Vector2(content.text.Length * size * 0.55f, size * 1.3f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>
        /// Each label drawn by a repaint, in screen coordinates; the host part reads and clears it.
        /// </summary>
        public static readonly List<KeyValuePair<string, Rect>> Labels = new List<KeyValuePair<string, Rect>>();
        /// <summary>
        /// The open scroll views: each one's visible rectangle on screen and the screen position of
        /// its content's origin.
        /// </summary>
        private static readonly Stack<KeyValuePair<Rect, Vector2>> Views = new Stack<KeyValuePair<Rect, Vector2>>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = new Color(1, 1, 1, 1);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Rect screen = OnScreen(position);
            bool shown = Views.Count == 0 || (screen.y < Views.Peek().Key.y + Views.Peek().Key.height && screen.y + screen.height > Views.Peek().Key.y);
            if (Event.current != null && Event.current.type == EventType.Repaint && shown)
            {
                Labels.Add(new KeyValuePair<string, Rect>(text, screen));
            }
        }

        /// <summary>
        /// Clamps the scroll position to the content, and shows the content moved by it inside
        /// position until EndScrollView.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition.x = Math.Max(0, Math.Min(scrollPosition.x, viewRect.width - position.width));
            scrollPosition.y = Math.Max(0, Math.Min(scrollPosition.y, viewRect.height - position.height));
            Rect clip = OnScreen(position);
            Views.Push(new KeyValuePair<Rect, Vector2>(clip, new Vector2(clip.x - scrollPosition.x, clip.y - scrollPosition.y)));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Views.Pop();
        }

        /// <summary>
        /// Moves a rectangle given inside the innermost open scroll view to screen coordinates.
        /// </summary>
        private static Rect OnScreen(Rect position)
        {
            Vector2 origin = Views.Count == 0 ? new Vector2(0, 0) : Views.Peek().Value;
            return new Rect(position.x + origin.x, position.y + origin.y, position.width, position.height);
        }
    }
}
