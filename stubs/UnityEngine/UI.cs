// Stand-in for the Unity engine's UI (Image, Button) and for TextMeshPro's text. Nothing is drawn:
// each keeps what it shows, so it can be read back.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Image : EventSystems.UIBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
    }

    public struct Navigation
    {
        /// <summary>
        /// Unity's Navigation.Mode also has Horizontal, Vertical and Explicit, which this stub
        /// leaves out.
        /// </summary>
        public enum Mode { None, Automatic }

        public Mode mode { get; set; }
    }

    public class Button : EventSystems.UIBehaviour
    {
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        /// <summary>
        /// onClick has no public setter here, unlike Unity's Button, where it can be replaced.
        /// </summary>
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> _listeners = new List<Action>();

            public void AddListener(Action listener) => _listeners.Add(listener);

            public void Invoke()
            {
                foreach (Action listener in _listeners.ToArray())
                    listener();
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 24f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
    }
}
