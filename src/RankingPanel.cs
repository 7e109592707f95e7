/*
 * Draws the engine's rows with Unity's immediate-mode GUI: a title, then one line a player with the
 * name on the left and the level on the right, on a black background of the chosen opacity. All
 * sizes are given for a screen 1080 pixels high and follow the real height times the scale. The
 * panel is as wide as its widest line, up to the maximum width, its right edge keeps the margin
 * from the screen's right edge, and rows past the visible count scroll.
 */
using System;
using UnityEngine;

namespace CyvaNia.CharacterLevel
{
    internal sealed class RankingPanel
    {
        private const float FontSize = 14;
        private const float LineHeight = 22;
        private const float Padding = 10;
        private const float ColumnGap = 16;
        private const float ScrollbarWidth = 16;
        private readonly string _title;
        private Vector2 _scroll;

        internal RankingPanel(bool french)
        {
            _title = french ? "Joueurs connectés" : "Connected players";
        }

        /// <summary>
        /// Unity calls OnGUI once per GUI event, so only the KeyDown event of the key counts, and it
        /// is used so that one press flips the panel once.
        /// </summary>
        internal static bool TogglePressed(KeyCode key)
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.KeyDown || current.keyCode != key)
            {
                return false;
            }
            current.Use();
            return true;
        }

        internal void Draw(RankingEngine engine, float scale, float width, float top, float margin, int rows, float backgroundOpacity)
        {
            RankRow[] list = engine.DisplayRows();
            if (list.Length == 0)
            {
                return;
            }
            float factor = scale * Screen.height / 1080f;
            GUIStyle nameStyle = new GUIStyle(GUI.skin.label) { fontSize = (int)Math.Round(FontSize * factor), alignment = TextAnchor.MiddleLeft };
            GUIStyle levelStyle = new GUIStyle(nameStyle) { alignment = TextAnchor.MiddleRight };
            float line = LineHeight * factor;
            float padding = Padding * factor;
            // A row with no level shows a dash.
            string[] levels = new string[list.Length];
            float content = nameStyle.CalcSize(new GUIContent(_title)).x;
            for (int i = 0; i < list.Length; i++)
            {
                levels[i] = list[i].Level.HasValue ? list[i].Level.Value.ToString() : "-";
                float rowWidth = nameStyle.CalcSize(new GUIContent(list[i].Name)).x + ColumnGap * factor + levelStyle.CalcSize(new GUIContent(levels[i])).x;
                content = Math.Max(content, rowWidth);
            }
            int visible = Math.Min(rows, list.Length);
            float scrollbar = list.Length > visible ? ScrollbarWidth * factor : 0;
            float panelWidth = Math.Min(content + scrollbar + 2 * padding, width * factor);
            Rect area = new Rect(Screen.width - margin - panelWidth, top * Screen.height, panelWidth, 2 * padding + (visible + 1) * line);

            Color previous = GUI.color;
            GUI.color = new Color(0, 0, 0, backgroundOpacity);
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = previous;

            GUI.Label(new Rect(area.x + padding, area.y + padding, area.width - 2 * padding, line), _title, nameStyle);
            Rect view = new Rect(area.x + padding, area.y + padding + line, area.width - 2 * padding, visible * line);
            Rect inner = new Rect(0, 0, view.width - scrollbar, list.Length * line);
            _scroll = GUI.BeginScrollView(view, _scroll, inner);
            for (int i = 0; i < list.Length; i++)
            {
                Rect row = new Rect(0, i * line, inner.width, line);
                GUI.Label(row, list[i].Name, nameStyle);
                GUI.Label(row, levels[i], levelStyle);
            }
            GUI.EndScrollView();
        }
    }
}
