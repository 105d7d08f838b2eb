namespace TrophyAssister
{
    using System.Collections.Generic;
    using System.Text;
    using TMPro;

    // Shows the pity result in its own text element below the top-left
    // messages (a copy of the game's message text, slightly smaller):
    // dry kills and the new chance after that kill. Several results live
    // at once: each line stays 6s and fades out over its last second.
    internal static class PityLabel
    {
        const float ShowSeconds = 6f;
        const float FadeSeconds = 1f;
        /// <summary>
        /// When a fourth result arrives, the oldest line is dropped.
        /// </summary>
        const int MaxLines = 3;

        static TMP_Text _label;

        // Alpha is compared per line so no string is joined every frame.
        class Line
        {
            public string Text;
            public float Until;
            /// <summary>
            /// -1 is outside the 0..255 range of a computed alpha, so the first Refresh always
            /// rebuilds the text.
            /// </summary>
            public int Alpha = -1;
        }

        static readonly List<Line> Lines = new List<Line>();
        static readonly StringBuilder Text = new StringBuilder();
        static bool _changed;

        public static void Show(string text)
        {
            Lines.Add(new Line { Text = text, Until = UnityEngine.Time.time + ShowSeconds });
            if (Lines.Count > MaxLines)
            {
                Lines.RemoveAt(0);
            }
            _changed = true;
            // If the message HUD doesn't exist yet, the line waits in Lines until a later Refresh
            // can create the label.
            Refresh();
        }

        // Called from the plugin's Update.
        public static void Tick()
        {
            if (Lines.Count == 0)
            {
                return; // nothing to do when nothing is shown
            }
            // Iterates backwards so RemoveAt doesn't skip the next entry. Lines still expire while
            // the HUD is hidden.
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                if (Lines[i].Until <= UnityEngine.Time.time)
                {
                    Lines.RemoveAt(i);
                    _changed = true;
                }
            }
            Refresh();
        }

        static void Refresh()
        {
            var label = Label();
            if (label == null)
            {
                return;
            }

            bool visible = Lines.Count > 0 && !global::Hud.IsUserHidden();
            if (label.gameObject.activeSelf != visible)
            {
                label.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }

            bool changed = _changed;
            foreach (var line in Lines)
            {
                // Alpha stays 255 until the last second. For example, 0.25s left gives 0.25 * 255
                // = 63.75, which rounds to 64.
                int alpha = UnityEngine.Mathf.RoundToInt(
                    UnityEngine.Mathf.Clamp01((line.Until - UnityEngine.Time.time) / FadeSeconds) * 255f);
                if (alpha != line.Alpha)
                {
                    line.Alpha = alpha;
                    changed = true;
                }
            }
            if (!changed)
            {
                return;
            }

            _changed = false;
            Text.Length = 0;
            foreach (var line in Lines)
            {
                if (Text.Length > 0)
                {
                    Text.Append('\n');
                }
                // Each line fades on its own timer.
                Text.Append("<alpha=#").Append(line.Alpha.ToString("X2")).Append('>').Append(line.Text);
            }
            label.text = Text.ToString();
        }

        static TMP_Text Label()
        {
            if (_label != null)
            {
                return _label;
            }

            var source = MessageHud.instance != null ? MessageHud.instance.m_messageText : null;
            if (source == null)
            {
                return null;
            }

            // The copy shares the message text's parent, so it inherits the same canvas and
            // anchoring.
            var copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            copy.name = "TrophyAssister_pity";
            // Drop the template's child objects; only the text is needed.
            foreach (System.Collections.IEnumerable child in copy.transform)
            {
                UnityEngine.Object.Destroy(((UnityEngine.Transform)child).gameObject);
            }

            _label = copy.GetComponent<TMP_Text>();
            _label.canvasRenderer.SetAlpha(1f); // the game keeps message texts faded via their canvas renderer
            _label.fontSize = source.fontSize * 0.8f;
            _label.text = "";

            var rect = (UnityEngine.RectTransform)copy.transform;
            var top = (UnityEngine.RectTransform)source.transform;
            // Places the copy one text-box height below the game's message text.
            rect.anchoredPosition = top.anchoredPosition - new UnityEngine.Vector2(0f, top.rect.height);
            return _label;
        }
    }
}
