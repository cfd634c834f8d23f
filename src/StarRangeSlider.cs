/*
 * A UI graphic that picks a star range from 1 to 8 with two handles and draws the ribbon behind
 * them. A press selects the nearer handle. Dragging snaps the pointer to a whole star, and
 * `SetRange` keeps `Minimum` below `Maximum`, repositions the handles, rebuilds the mesh and
 * raises `changed`. `OnPopulateMesh` draws 72 vertical strips tinted from
 * `GameUI.DifficultyColors`, brighter inside the chosen range.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace HopSlash
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class StarRangeSlider : MaskableGraphic, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Values are 1-based stars. `SetRange` keeps `Minimum` in 1–7 and `Maximum` in
        /// `Minimum`+1–8.
        /// </summary>
        public int Minimum = 1, Maximum = 8;
        public Action<int, int> changed;
        public RectTransform lower, upper;
        public Text lowerText, upperText;
        bool draggingLower, pressed;
        static Material ribbon;

        protected override void OnEnable()
        {
            base.OnEnable();
            // One static material is built from the `RoundedTint` shader and shared by every
            // slider.
            if (!ribbon) ribbon = new Material(Resources.Load<Shader>("RoundedTint")) { hideFlags = HideFlags.HideAndDontSave };
            material = ribbon;
        }

        /// <summary>
        /// Maps a star to a local x with a 23 px inset on each side and seven equal gaps, e.g.
        /// width 246 and xMin -123 put star 1 at -100 and star 8 at 100.
        /// </summary>
        float X(int value) => rectTransform.rect.xMin + 23f + (rectTransform.rect.width - 46f) * (value - 1) / 7f;

        public void SetRange(int minimum, int maximum, bool notify = true)
        {
            Minimum = Mathf.Clamp(minimum, 1, 7);
            // `Maximum` is clamped after `Minimum`, so it always ends above it, e.g. `SetRange(5,
            // 3)` gives 5 and 6.
            Maximum = Mathf.Clamp(maximum, Minimum + 1, 8);
            Place();
            SetVerticesDirty();
            if (notify) changed?.Invoke(Minimum, Maximum);
        }

        void Place()
        {
            if (lower)
            {
                lower.anchoredPosition = new Vector2(X(Minimum) - 23f, -3f);
                lower.localScale = Vector3.one * (pressed && draggingLower ? 0.94f : 1f);
                lowerText.text = Minimum.ToString();
            }
            if (upper)
            {
                upper.anchoredPosition = new Vector2(X(Maximum) - 23f, -3f);
                upper.localScale = Vector3.one * (pressed && !draggingLower ? 0.94f : 1f);
                upperText.text = Maximum.ToString();
            }
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            Place();
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, e.position, e.pressEventCamera, out var local);
            // The nearer handle is chosen, and a tie goes to the lower one. If the two values are
            // equal, the side of the pointer decides.
            draggingLower = Minimum == Maximum ? local.x < X(Minimum) : Mathf.Abs(local.x - X(Minimum)) <= Mathf.Abs(local.x - X(Maximum));
            // `OnDrag` runs immediately, so a plain click jumps the chosen handle to the clicked
            // star.
            pressed = true; OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (!pressed) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, e.position, e.pressEventCamera, out var local);
            // Inverse of `X`, rounded to the nearest star, e.g. with the sizes above, x = 10 gives
            // 110/200·7 = 3.85, rounded to 4, which is star 5.
            int star = Mathf.Clamp(Mathf.RoundToInt((local.x - rectTransform.rect.xMin - 23f) / (rectTransform.rect.width - 46f) * 7f) + 1, 1, 8);
            // The dragged handle stops one star short of the other one.
            int minimum = draggingLower ? Mathf.Min(star, Maximum - 1) : Minimum;
            int maximum = draggingLower ? Maximum : Mathf.Max(star, Minimum + 1);
            if (minimum != Minimum || maximum != Maximum) SetRange(minimum, maximum);
            else Place();
        }

        public void OnPointerUp(PointerEventData e) { pressed = false; Place(); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Color Tint(float v)
            {
                // Maps 0..1 onto palette indices 0..7 and blends neighbours, e.g. 0.5 gives a =
                // 3.5, halfway between colours 3 and 4. `Min(7)` guards the top end.
                float a = v * 7f;
                return Color.Lerp(GameUI.DifficultyColors[Mathf.Min(7, (int)a)], GameUI.DifficultyColors[Mathf.Min(7, (int)a + 1)], a % 1f);
            }
            vh.Clear();
            Rect r = rectTransform.rect;
            float left = X(1), right = X(8);
            void Vertex(float x, float y, Color m)
            {
                var v = UIVertex.simpleVert;
                v.position = new Vector2(x, y);
                v.color = m; v.uv0 = new Vector2((x - left) / (right - left), (y - r.yMin - 6f) / (r.height - 12f));
                // `uv1` passes the ribbon's size in pixels to the shader, alongside the normalized
                // `uv0`.
                v.uv1 = new Vector4(right - left, r.height - 12f, 0f, 0f); vh.AddVert(v);
            }
            const int steps = 72;
            for (int i = 0; i < steps; i++)
            {
                float tv = i / (float)steps, bv = (i + 1) / (float)steps;
                Color t = Tint(tv), b = Tint(bv);
                // The star value at the strip's midpoint is 1 + mid·7, e.g. the first strip gives
                // about 1.05.
                float topLevel = 1f + (tv + bv) * 3.5f;
                float alpha = topLevel >= Minimum && topLevel <= Maximum ? 0.8f : 0.13f;
                t.a = b.a = alpha;
                int start = vh.currentVertCount;
                float lx = Mathf.Lerp(left, right, tv), rx = Mathf.Lerp(left, right, bv);
                // Each strip is a quad inset 6 px top and bottom, split into two triangles.
                Vertex(lx, r.yMin + 6f, t); Vertex(lx, r.yMax - 6f, t);
                Vertex(rx, r.yMax - 6f, b); Vertex(rx, r.yMin + 6f, b);
                vh.AddTriangle(start, start + 1, start + 2); vh.AddTriangle(start, start + 2, start + 3);
            }
        }
    }
}
