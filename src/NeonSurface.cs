using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// The rounded neon panel behind buttons, fields and pills: one quad that reaches past the rect
    /// by the halo, so the glow can be drawn outside the hit area. The shared material draws the
    /// fill, the contour and the glow from the per-vertex values below; the music pulse comes from
    /// the global _HopSlashMenuPulse, so pulsing never dirties the mesh.
    /// </summary>
    public class NeonSurface : GlassSurface
    {
        static Material neon;
        public static Material NeonMaterial
        {
            get
            {
                if (!neon) neon = new Material(Resources.Load<Shader>("NeonSurface")) { hideFlags = HideFlags.HideAndDontSave };
                return neon;
            }
        }
        /// <summary>
        /// Contour colour; an alpha of 0 marks the rainbow contour.
        /// </summary>
        public Color accent = Color.clear;
        public float emphasis, hover, cornerRadius = 10;
        public bool passive, capsule, noGlow, outlineOnly, rhythmHover, rhythmPulse, navigationAction;
        float haloClipPadding;
        /// <summary>
        /// True when the contour pulses on the shared menu clock, always or while hovered/focused,
        /// through the shared material.
        /// </summary>
        public bool SharedRhythmContour => (rhythmPulse || rhythmHover) && !noGlow && material == NeonMaterial;

        protected override void OnEnable()
        {
            base.OnEnable();
            material = NeonMaterial;
        }

        public override void SetClipRect(Rect clipRect, bool validRect)
        {
            // Inside a halo-aware scroll mask the clip is widened by the halo; the flag in uv1.w
            // tells the shader to keep the body inside the original clip.
            float padding = UiGlowBounds.ClipPadding(this, validRect);
            if (haloClipPadding != padding) { haloClipPadding = padding; SetVerticesDirty(); }
            base.SetClipRect(UiGlowBounds.Expand(clipRect, padding), validRect);
        }

        public override void Cull(Rect clipRect, bool validRect)
        {
            // A body scrolled out of view stays drawn while its halo still reaches inside.
            base.Cull(UiGlowBounds.Expand(clipRect, haloClipPadding), validRect);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            if (r.width <= 0 || r.height <= 0) return;
            float halo = noGlow ? 2 : UiGlowBounds.HaloPadding;
            // A capsule rounds by half its short side; a 5-wide thumb gets 2.5.
            float radius = Mathf.Min(capsule ? Mathf.Min(r.width, r.height) * .5f : cornerRadius, Mathf.Min(r.width, r.height) * .5f);
            float flags = (outlineOnly ? 1 : 0) + (rhythmPulse ? 2 : 0) + (rhythmHover ? 4 : 0) + (haloClipPadding > 0 ? 8 : 0);
            for (int i = 0; i < 4; i++)
            {
                float u = i == 1 || i == 2 ? 1 : 0, v = i >= 2 ? 1 : 0;
                Vector2 corner = new Vector2(Mathf.Lerp(r.xMin - halo, r.xMax + halo, u), Mathf.Lerp(r.yMin - halo, r.yMax + halo, v));
                var vertex = UIVertex.simpleVert;
                // Pressing shrinks the drawn panel by up to 4% about its centre, as GlassSurface does.
                vertex.position = (corner - r.center) * (1 - 0.04f * press) + r.center;
                vertex.color = color;
                // The shader measures its rounded rect from the centre in rect units.
                vertex.uv0 = corner - r.center;
                vertex.uv1 = new Vector4(r.width, r.height, radius, flags);
                vertex.uv2 = accent;
                vertex.uv3 = new Vector4(emphasis, hover, noGlow ? 1 : 0, passive ? 1 : 0);
                vh.AddVert(vertex);
            }
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }
    }

    /// <summary>
    /// Marks a scroll viewport whose content may glow past its edges. It clips like RectMask2D,
    /// with the same padding and hit area; only neon halos are let through (UiGlowBounds).
    /// </summary>
    public sealed class GlowScrollMask : RectMask2D { }

    public static class UiGlowBounds
    {
        /// <summary>
        /// How far a neon halo reaches past its rect.
        /// </summary>
        public const float HaloPadding = 32f;

        public static void AddScrollMask(GameObject viewport) { viewport.AddComponent<GlowScrollMask>(); }

        /// <summary>
        /// The halo allowance of a graphic whose nearest clipping mask is a GlowScrollMask; any
        /// other mask, or no valid clip, allows none.
        /// </summary>
        public static float ClipPadding(Graphic graphic, bool validRect)
        {
            return validRect && graphic.GetComponentInParent<RectMask2D>() is GlowScrollMask ? HaloPadding : 0f;
        }

        public static Rect Expand(Rect rect, float padding)
        {
            return padding <= 0 ? rect : new Rect(rect.xMin - padding, rect.yMin - padding, rect.width + padding * 2, rect.height + padding * 2);
        }
    }
}
