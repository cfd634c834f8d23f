/*
 * Draws a rounded outline for a queue card as one shader-driven quad, fades it on pointer hover,
 * and supplies rounded-corner outline math for other row graphics. The graphic widens its clip and
 * cull rectangles by a halo padding from UiGlowBounds, so blur drawn into UI padding survives
 * masking. It rebuilds its vertices when that padding or its visibility changes, because both
 * reach the shader through vertex channels. The hover component drives Visibility every frame, and
 * the geometry helper turns a perimeter index into a point.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    // A next-card border that can animate inside UI padding without being clipped.
    // The vertex payload intentionally carries only scalar shader inputs.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LobbyNextOutlineGraphic : MaskableGraphic
    {
        /// <summary>
        /// One material instance shared by every outline graphic, created lazily by the first
        /// instance that is enabled.
        /// </summary>
        private static Material outline;
        private float visibility = 1f;
        /// <summary>
        /// Last padding returned by UiGlowBounds.ClipPadding; Cull reuses it, and the mesh flags
        /// its presence to the shader in uv1.w.
        /// </summary>
        private float haloClipPadding;

        public float radius = 6f;
        public bool animate = true;
        public bool rhythmPulse = true;
        public float cyclesPerSecond = 0.25f;

        public float Visibility
        {
            get => visibility;
            // The value is clamped to 0..1 and ignored when unchanged, so writing the same value
            // every frame causes no mesh rebuild.
            set
            {
                value = Mathf.Clamp01(value);
                if (visibility == value) return;
                visibility = value;
                SetVerticesDirty();
            }
        }
        /// <summary>
        /// Elapsed unscaled cycles: for example, 10 s at 0.25 cycles per second gives 2.5. The
        /// value stays at 0 while animation is off.
        /// </summary>
        public float Phase => animate ? Time.unscaledTime * cyclesPerSecond : 0f;
        /// <summary>
        /// Counts OnPopulateMesh calls, including calls that end with an empty mesh.
        /// </summary>
        public int MeshBuilds { get; private set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            // HideAndDontSave keeps the shared material out of the hierarchy and out of saved
            // scenes.
            if (!outline) outline = new Material(Resources.Load<Shader>("LobbyNextOutline"))
            { hideFlags = HideFlags.HideAndDontSave };
            material = outline;
            // With raycastTarget off, the outline never intercepts pointer events meant for the
            // row beneath it.
            raycastTarget = false;
        }

        public override void SetClipRect(Rect clipRect, bool validRect)
        {
            // Remember the halo needed for vertices; keep the real row mask intact.
            float padding = UiGlowBounds.ClipPadding(this, validRect);
            // uv1.w depends on whether padding is positive, so a change in padding requires new
            // vertices.
            if (haloClipPadding != padding)
            {
                haloClipPadding = padding;
                SetVerticesDirty();
            }
            base.SetClipRect(UiGlowBounds.Expand(clipRect, padding), validRect);
        }

        public override void Cull(Rect clipRect, bool validRect)
        {
            // Superclass has set the genuine list mask; now reveal the halo pixels.
            base.Cull(UiGlowBounds.Expand(clipRect, haloClipPadding), validRect);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            MeshBuilds++;
            vh.Clear();
            var r = rectTransform.rect;
            if (r.width <= 0 || r.height <= 0) return;
            // The quad extends 32 units past every edge so the shader has room for blur. For a
            // 100x40 rect centred on the origin, it spans -82..82 by -52..52.
            const float maxBlur = 32f;
            for (int corner = 0; corner < 4; corner++)
            {
                // Corners are emitted bottom-left, bottom-right, top-right, top-left, which
                // matches the triangles 0-1-2 and 0-2-3.
                float u = corner == 1 || corner == 2 ? 1f : 0f;
                float v = corner >= 2 ? 1f : 0f;
                var vertex = UIVertex.simpleVert;
                vertex.position = new Vector2(
                    Mathf.Lerp(r.xMin - maxBlur, r.xMax + maxBlur, u),
                    Mathf.Lerp(r.yMin - maxBlur, r.yMax + maxBlur, v));
                vertex.color = color;
                vertex.uv0 = new Vector2(u, v);
                // uv1 carries the unexpanded size and radius. Its w component holds the animation
                // rate, plus 8 when a halo padding is active, so 0.25 becomes 8.25.
                vertex.uv1 = new Vector4(r.width, r.height, radius,
                    (animate ? cyclesPerSecond : 0f) + (haloClipPadding > 0f ? 8f : 0f));
                // uv2.x is the pulse flag and uv2.y is the hover visibility.
                vertex.uv2 = new Vector4(rhythmPulse ? 1f : 0f, visibility, 0f, 0f);
                vh.AddVert(vertex);
            }
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(0, 2, 3);
        }
    }

    // Optional hover detail for one queue row.
    public sealed class LobbyQueueOutlineHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public LobbyNextOutlineGraphic outline;
        public bool Hovered { get; private set; }

        public void OnPointerEnter(PointerEventData data) => Hovered = true;
        public void OnPointerExit(PointerEventData data) => Hovered = false;

        private void Update()
        {
            if (!outline) return;
            float target = Hovered ? 1f : 0f;
            if (outline.Visibility == target) return;
            // At 12 units per second, a full fade between 0 and 1 takes about 83 ms of unscaled
            // time. Reduced motion jumps straight to the target.
            float speed = Time.unscaledDeltaTime * 12f;
            outline.Visibility = HopSlashApp.Instance && HopSlashApp.Instance.Settings.reducedMotion
                ? target : Mathf.MoveTowards(outline.Visibility, target, speed);
        }
        private void OnDisable()
        {
            // Clearing both lets a re-enabled row start unhighlighted instead of keeping a stale
            // hover.
            Hovered = false;
            if (outline) outline.Visibility = 0f;
        }
    }

    // Shared rounded-rectangle mesh for map-list rows.
    internal static class LobbyRoundedGeometry
    {
        /// <summary>
        /// Maps a perimeter index to a point, walking counterclockwise. Each corner has segments +
        /// 1 samples: top-right spans 0..90 degrees, followed by top-left, bottom-left and
        /// bottom-right. With segments 10, index 12 is corner 1, sample 1, at 99 degrees around the
        /// top-left centre.
        /// </summary>
        public static Vector2 Point(
            Rect rectangle, float radius, int index, int segments, bool leftOnly = false)
        {
            int corner = index / (segments + 1);
            int sample = index % (segments + 1);
            // The radius is capped at half the shorter side so that opposite arcs cannot overlap.
            float r = Mathf.Min(radius,
                Mathf.Min(rectangle.width, rectangle.height) * .5f);
            // With leftOnly, the right-hand corners get radius 0, so all of their samples land on
            // the sharp corner point.
            if (leftOnly && corner is 0 or 3) r = 0;
            var center = corner switch
            {
                0 => new Vector2(rectangle.xMax - r, rectangle.yMax - r),
                1 => new Vector2(rectangle.xMin + r, rectangle.yMax - r),
                2 => new Vector2(rectangle.xMin + r, rectangle.yMin + r),
                _ => new Vector2(rectangle.xMax - r, rectangle.yMin + r)
            };
            float angle = (corner * 90 + sample * 90f / segments) * Mathf.Deg2Rad;
            return center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
        }
    }
}
