/*
 * Builds three UI visuals: a panel that fades and grows into view, red edge bands that darken with
 * a damage level, and an Image drawn with a shared glass shader. StageFailedPresentation needs
 * Begin before anything happens, because Apply returns early until Begin has set its rect and
 * group. Begin and Apply then drive alpha and scale from real time. ModifyMesh moves the mesh so
 * the middle of its visible quads sits on the pivot. DamageVeil rebuilds its mesh every frame from
 * level, pulse and failed. Every GlassSurface shares one lazily created material.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class StageFailedPresentation : BaseMeshEffect
    {
        /// <summary>
        /// Duration is the hold time plus the appear time unless motion is reduced: 0.18 + 1 = 1.18
        /// seconds normally, or 1 second when reduced.
        /// </summary>
        internal const float AppearSeconds = 0.18f, HoldSeconds = 1;
        private RectTransform rect;
        private CanvasGroup group;
        private double started;
        private bool reducedMotion;
        internal static float Duration(bool reducedMotion) => (reducedMotion ? 0 : AppearSeconds) + HoldSeconds;

        public void Begin(double time, bool reduced)
        {
            rect = (RectTransform)transform;
            group = gameObject.AddComponent<CanvasGroup>();
            // Apply measures elapsed time against Time.realtimeSinceStartupAsDouble, so time must
            // come from that clock.
            started = time;
            reducedMotion = reduced;
            // The group ignores input and raycasts, so it never catches clicks meant for controls
            // underneath.
            group.interactable = false;
            group.blocksRaycasts = false;
            Apply();
        }
        private void Update() => Apply();
        private void Apply()
        {
            if (!rect || !group) return;
            // This gives a cubic ease-out. At 0.09 seconds elapsed, t = 0.5 and e = 0.875, so
            // alpha is 0.875 and scale is 0.8 + 0.2 × 0.875 = 0.975.
            float t = reducedMotion ? 1 : Mathf.Clamp01((float)(Time.realtimeSinceStartupAsDouble - started) / AppearSeconds);
            float e = 1 - Mathf.Pow(1 - t, 3);
            group.alpha = e; rect.localScale = Vector3.one * Mathf.LerpUnclamped(.8f, 1, e);
        }
        public override void ModifyMesh(VertexHelper mesh)
        {
            if (!IsActive() || mesh.currentVertCount == 0) return;
            Vector2 lo = new(float.PositiveInfinity, float.PositiveInfinity), hi = new(float.NegativeInfinity, float.NegativeInfinity);
            UIVertex v = default; bool found = false;
            // Vertices are read in fours. Any leftover vertices are left out of the bounds but are
            // still shifted below.
            for (int q = 0; q + 3 < mesh.currentVertCount; q += 4)
            {    Vector2 qlo = new(float.PositiveInfinity, float.PositiveInfinity), qhi = new(float.NegativeInfinity, float.NegativeInfinity);
                for (int k = 0; k < 4; k++) { mesh.PopulateUIVertex(ref v, q + k); qlo = Vector2.Min(qlo, v.position); qhi = Vector2.Max(qhi, v.position); }
                // Quads thinner than 0.001 on either axis are excluded, so empty quads do not pull
                // the center.
                if (qhi.x - qlo.x < 0.001f || qhi.y - qlo.y < 0.001f) continue; found = true; lo = Vector2.Min(lo, qlo); hi = Vector2.Max(hi, qhi);
            }
            if (!found) return;
            // Subtracting the center makes the scale set in Apply grow the content from its
            // visible middle.
            Vector3 c = (Vector3)((lo + hi) * .5f);
            for (int i = 0; i < mesh.currentVertCount; i++)
            {
                mesh.PopulateUIVertex(ref v, i); v.position -= c; mesh.SetUIVertex(v, i);
            }
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DamageVeil : MaskableGraphic
    {
        public float level, pulse;
        public bool failed;

        private void Update()
        {
            // Pulse decays by 1.3 per unscaled second, so a pulse of 1 fades in about 0.77
            // seconds, even when the game is paused.
            pulse = Mathf.MoveTowards(pulse, 0, Time.unscaledDeltaTime * 1.3f);
            SetVerticesDirty();
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // For example, level 0.5 with failed set gives 0.36 + 0.24 = 0.6.
            float alpha = Mathf.Clamp01(level * .72f + pulse * .23f + (failed ? .24f : 0));
            if (alpha < .001f) return;
            // Each side gets 36 strips across 27% of the width, or 42% when failed. Alpha falls
            // with the cube of the distance from the edge.
            for (int side = 0; side < 2; side++)
                for (int i = 0; i < 36; i++)
                {
                    float a = i / 36f, b = (i + 1) / 36f;
                    float width = r.width * (failed ? .42f : .27f);
                    float x0 = side == 0 ? r.xMin + a * width : r.xMax - a * width;
                    float x1 = side == 0 ? r.xMin + b * width : r.xMax - b * width;
                    Color ea = new(.72f, .005f, .025f, alpha * Mathf.Pow(1 - a, 3));
                    Color eb = new(.72f, .005f, .025f, alpha * Mathf.Pow(1 - b, 3));
                    int o = vh.currentVertCount;
                    vh.AddVert(new Vector2(x0, r.yMin), (Color32)ea, Vector2.zero);
                    vh.AddVert(new Vector2(x1, r.yMin), (Color32)eb, Vector2.zero);
                    vh.AddVert(new Vector2(x1, r.yMax), (Color32)eb, Vector2.zero);
                    vh.AddVert(new Vector2(x0, r.yMax), (Color32)ea, Vector2.zero);
                    vh.AddTriangle(o, o + 1, o + 2); vh.AddTriangle(o, o + 2, o + 3);
                }
        }
    }

    public class GlassSurface : Image
    {
        private static Material glass;
        public static Material GlassMaterial
        {
            get
            {
                // HideAndDontSave keeps the material out of the scene hierarchy, so it is not
                // unloaded with the scene.
                if (!glass) glass = new(Resources.Load<Shader>("LiquidGlass")) { hideFlags = HideFlags.HideAndDontSave };
                return glass;
            }
        }
        public float press;
        public float tintStrength = 0.48f;
        public bool overlayRim;
        protected override void OnEnable()
        { base.OnEnable(); material = GlassMaterial; }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            base.OnPopulateMesh(vh);
            Rect r = GetPixelAdjustedRect();
            UIVertex v = default;
            // The rim is 14 or 35% of the height, whichever is smaller. A height of 30 gives 10.5.
            float rim = Mathf.Min(14, r.height * 0.35f);
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                // The shader reads size, rim and tint from uv1, and the overlay flag from uv2.y.
                v.uv1 = new Vector4(r.width, r.height, rim, tintStrength);
                v.uv2 = new Vector4(0, overlayRim ? 1 : 0, 0, 0);
                // A press of 1 shrinks the mesh to 96% about the rect's center.
                v.position = (v.position - (Vector3)r.center) * (1 - 0.04f * press) + (Vector3)r.center;
                vh.SetUIVertex(v, i);
            }
        }
    }
}
