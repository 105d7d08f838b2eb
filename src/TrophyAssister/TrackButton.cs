/*
 * Builds a wishbone toggle button over a trophy entry's icon, colouring it and setting its tooltip
 * from the tracked state that TrackedStore keeps per character key and trophy prefab name. A click
 * flips that state, repaints the button and reports the change on the HUD, using the trophy
 * index's display name when one matches. The icon sprite is drawn once from sampled curves and
 * circles, then cached in a static field and reused by every later button.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrophyAssister
{
    // A small wishbone button in a trophy page's icon that toggles tracking of that trophy.
    internal static class TrackButton
    {
        private const float Size = 30f;
        private const string TrackTip = "Track with the wishbone";
        private const string UntrackTip = "Stop tracking";

        private static readonly Color Tracked = new Color(1f, 0.25f, 0.20f, 1f);
        private static readonly Color Untracked = new Color(0.6f, 0.6f, 0.6f, 0.6f);
        private static Sprite _sprite;

        public static void Add(Transform el, string trophy, string charKey)
        {
            // When the icon image sits below a container other than el, the container's rect is
            // used for placement; otherwise the image's own. With no icon image, no button is
            // added.
            var chev = UiUtil.IconImage(el);
            var ci = chev != null && chev.transform.parent != el
                ? chev.transform.parent
                : chev?.transform;
            if (ci == null) return;

            var obj = new GameObject("TrophyAssister_track",
                typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)obj.transform;
            // Passing false keeps the new object's local values instead of preserving its world
            // position under the new parent.
            rt.SetParent(el, false);
            // As the last sibling it is drawn above the icon and the entry's other children.
            rt.SetAsLastSibling();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Size, Size);
            // The icon's top-right corner, nudged in a little.
            var corners = new Vector3[4];
            ((RectTransform)ci).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so index 2
            // is top-right; it is converted into el's local space and moved 9 units left and down.
            rt.localPosition = el.InverseTransformPoint(corners[2]) - new Vector3(9f, 9f, 0f);

            var img = obj.GetComponent<Image>();
            img.sprite = Icon();
            img.preserveAspect = true;
            var btn = obj.GetComponent<Button>();
            var cols = btn.colors;
            cols.normalColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            cols.highlightedColor = Color.white;
            // Using the normal colour for the selected state keeps the button from staying
            // highlighted after a click.
            cols.selectedColor = cols.normalColor;
            cols.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            btn.colors = cols;
            // Disabling navigation keeps keyboard or gamepad focus from landing on the button.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };

            var tip = obj.AddComponent<UITooltip>();
            // The tooltip prefab is borrowed from the inventory's repair button; the
            // null-conditional chain leaves it null if any link is missing.
            tip.m_tooltipPrefab = InventoryGui.instance?.m_repairButton?.GetComponent<UITooltip>()?.m_tooltipPrefab;
            tip.m_topic = "";
            Show(img, tip, TrackedStore.IsTracked(charKey, trophy));
            btn.onClick.AddListener(() =>
            {
                // Toggle returns the new state, which drives both the repaint and the message.
                var tracked = TrackedStore.Toggle(charKey, trophy);
                Show(img, tip, tracked);
                // Falls back to the prefab name when no indexed trophy matches.
                var name = TrophyIndex.AllTrophies.FirstOrDefault(t => t.PrefabName == trophy)?.DisplayName ?? trophy;
                Hud.TopLeft(tracked ? "Tracking " + name + " with the wishbone" : "Stopped tracking " + name);
            });
        }

        private static void Show(Image img, UITooltip tip, bool tracked)
        {
            img.color = tracked ? Tracked : Untracked;
            tip.m_text = tracked ? UntrackTip : TrackTip;
        }

        // A forked wishbone silhouette with knobs on the joint and the three tips.
        private static Sprite Icon()
        {
            if (_sprite != null) return _sprite;
            var joint = new Vector2(100f, 86f);
            var left = Curve(joint, new Vector2(54f, 77f), new Vector2(14f, 63f));
            var down = Curve(joint, new Vector2(99f, 30f), new Vector2(58f, 15f));
            var stem = Curve(joint, new Vector2(108f, 101f), new Vector2(115f, 115f));
            // The shape is a predicate over pixel coordinates: the union of three tapered bones, a
            // knob on the joint and a knob near the end of each bone.
            return _sprite = Prirotra.Shared.ShapeIcon.Create("TrophyAssister_Wishbone", (x, y) =>
                OnBone(left, 7f, 5.5f, x, y) || OnBone(down, 7f, 5.5f, x, y) || OnBone(stem, 8f, 8f, x, y)
                || Prirotra.Shared.ShapeIcon.Ellipse(x, y, joint.x, joint.y, 9f, 9f)
                || Prirotra.Shared.ShapeIcon.Ellipse(x, y, 13f, 63f, 7f, 7f)
                || Prirotra.Shared.ShapeIcon.Ellipse(x, y, 57f, 19f, 7f, 7f)
                || Prirotra.Shared.ShapeIcon.Ellipse(x, y, 115f, 116f, 8f, 9f));
        }

        // Samples a quadratic Bezier curve from a through b to c at 17 points.
        private static Vector2[] Curve(Vector2 a, Vector2 b, Vector2 c)
        {
            var pts = new Vector2[17];
            for (int i = 0; i < pts.Length; i++)
            {
                // Runs t from 0 to 1 in 16 equal steps; i = 8 gives 0.5.
                float t = i / (float)(pts.Length - 1);
                // Quadratic Bezier formula; at t = 0.5 the point is 0.25a + 0.5b + 0.25c, which
                // for the left bone gives (55.5, 75.75).
                pts[i] = (1 - t) * (1 - t) * a + 2 * (1 - t) * t * b + t * t * c;
            }
            return pts;
        }

        /// <summary>
        /// Tests whether (x, y) lies within a radius of the sampled polyline, the radius changing
        /// linearly from start at the first point to end at the last.
        /// </summary>
        private static bool OnBone(Vector2[] bone, float start, float end, float x, float y)
        {
            var point = new Vector2(x, y);
            for (int i = 0; i < bone.Length - 1; i++)
            {
                Vector2 p = bone[i], edge = bone[i + 1] - p;
                // Projects the point onto the segment and clamps the parameter so the nearest
                // point stays between the segment's two ends.
                float t = Mathf.Clamp01(Vector2.Dot(point - p, edge) / edge.sqrMagnitude);
                // (i + t) over the segment count is the fraction along the whole bone; for 17
                // points, the middle of segment 8 gives 8.5 / 16 ≈ 0.53, so a 7 to 5.5 bone has
                // radius about 6.2 there.
                float r = Mathf.Lerp(start, end, (i + t) / (bone.Length - 1));
                // Comparing squared distances avoids a square root.
                if ((point - (p + edge * t)).sqrMagnitude <= r * r) return true;
            }
            return false;
        }
    }
}
