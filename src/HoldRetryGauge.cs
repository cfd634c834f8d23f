/*
 * Renders hold-to-retry progress as a UI mesh. The Progress setter clamps to 0..1 and marks
 * vertices dirty only when the value actually changes, and OnPopulateMesh rebuilds both pills from
 * the current rect. Each pill is a middle quad plus two half-disc caps, so one helper serves both
 * the full track and the shortened fill.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    // A faint white pill track with a solid white pill filled up to the current
    // progress; nothing is drawn while progress is zero.
    public sealed class HoldRetryGauge : MaskableGraphic
    {
        float progress;
        public float Progress { get { return progress; } set { float v = Mathf.Clamp01(value); if (progress == v) return; progress = v; SetVerticesDirty(); } }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (progress <= 0f) return;
            var track = rectTransform.rect;
            Pill(mesh, track, new Color(1f, 1f, 1f, .18f));
            // The fill keeps the track's left edge and height, so 0.5 progress on a 100-wide rect
            // draws a 50-wide pill starting at the left.
            track.width *= progress;
            Pill(mesh, track, Color.white);
        }
        static void Pill(VertexHelper mesh, Rect rect, Color32 tint)
        {
            if (rect.width <= 0 || rect.height <= 0) return;
            // The radius is also capped at half the width. With width 4 and height 6, r is 2 and
            // left equals right, so the quad is skipped and only the two caps draw.
            float r = Mathf.Min(rect.height * .5f, rect.width * .5f);
            float middle = rect.center.y, left = rect.xMin + r, right = rect.xMax - r;
            if (right > left)
            {
                int v0 = mesh.currentVertCount;
                mesh.AddVert(new Vector3(left, rect.yMin), tint, Vector2.zero);
                mesh.AddVert(new Vector3(left, rect.yMax), tint, Vector2.zero);
                mesh.AddVert(new Vector3(right, rect.yMax), tint, Vector2.zero);
                mesh.AddVert(new Vector3(right, rect.yMin), tint, Vector2.zero);
                mesh.AddTriangle(v0, v0 + 1, v0 + 2); mesh.AddTriangle(v0, v0 + 2, v0 + 3);
            }
            Cap(mesh, new Vector2(left, middle), r, 90, tint);
            Cap(mesh, new Vector2(right, middle), r, -90, tint);
        }
        static void Cap(VertexHelper mesh, Vector2 center, float radius, float start, Color32 tint)
        {
            const int Segments = 8;
            int first = mesh.currentVertCount;
            mesh.AddVert(center, tint, Vector2.zero);
            for (int i = 0; i <= Segments; i++)
            {
                // Sweeps 180 degrees in eight 22.5-degree steps. A start of 90 traces the left
                // half from top to bottom, and -90 traces the right half.
                float angle = (start + i * 180f / Segments) * Mathf.Deg2Rad;
                mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, tint, Vector2.zero);
                if (i > 0) mesh.AddTriangle(first, first + i, first + i + 1);
            }
        }
    }
}
