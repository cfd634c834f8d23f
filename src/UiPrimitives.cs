/*
 * Small menu presentation components: a string tag for rows, a one-shot slide-in with optional
 * fade, and a graphic that draws one shader quad over its rect. The wave also exposes a
 * piecewise-cubic curve, so other code can query its height and slope.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Object = UnityEngine.Object;

namespace HopSlash
{
    // MARK: Presentation
    public class RowKey : MonoBehaviour { public string value; }

    public class MenuMotion : MonoBehaviour
    {
        RectTransform rect; Vector2 origin, target; float elapsed, duration; CanvasGroup group; bool fade;
        /// <summary>
        /// Call right after adding the component; the current anchored position becomes the
        /// destination, and the element jumps to start.
        /// </summary>
        public void Begin(Vector2 start, bool fadeIn, float seconds = 0.22f)
        {
            rect = GetComponent<RectTransform>(); target = rect.anchoredPosition; origin = start; duration = seconds; fade = fadeIn; elapsed = 0;
            if (fade) { group = gameObject.AddComponent<CanvasGroup>(); group.alpha = 0; }
            rect.anchoredPosition = origin;
        }
        void Update()
        {
            // Cubic ease-out on unscaled time, so it still runs while the game is paused.
            elapsed += Time.unscaledDeltaTime; float t = Mathf.Clamp01(elapsed / duration), eased = 1 - Mathf.Pow(1 - t, 3);
            rect.anchoredPosition = Vector2.LerpUnclamped(origin, target, eased); if (fade) group.alpha = eased;
            // Only this component is removed; an added CanvasGroup stays at alpha 1.
            if (t >= 1) Destroy(this);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MenuRainbowWave : MaskableGraphic
    {
        static Material waveMaterial;
        public static float ScreenCurveTop(float x) { return ScreenCurve(x).x; }
        public static float ScreenCurveSlope(float x) { return ScreenCurve(x).y; }
        /// <summary>
        /// Returns value and slope from five cubic pieces. The first piece ends at x = 0.17 with
        /// 0.58 and slope about -0.103, which are the next piece's a and b.
        /// </summary>
        static Vector2 ScreenCurve(float x)
        {
            if (x < 0.17f) return Segment(x, 0.700f, -1.000f, -0.086998f, 10.688834f);
            if (x < 0.38f) return Segment(x - 0.17f, 0.580f, -0.102857396f, 5.3643074f, -16.193274f);
            if (x < 0.71f) return Segment(x - 0.38f, 0.645f, 0.007781666f, -4.837455f, 9.606558f);
            if (x < 0.88f) return Segment(x - 0.71f, 0.466f, -0.046475995f, 4.6730375f, -16.92446f);
            return Segment(x - 0.88f, 0.510f, 0.07500619f, -3.9584365f, 7.523578f);
        }
        static Vector2 Segment(float x, float a, float b, float c, float d) { return new Vector2(a + x*(b+x*(c+x*d)), b+x*(2*c+x*3*d)); }

        protected override void OnEnable()
        {
            base.OnEnable();
            // One hidden, unsaved material shared by every instance.
            if (!waveMaterial) waveMaterial = new Material(Resources.Load<Shader>("MenuRainbowWave")) { hideFlags = HideFlags.HideAndDontSave };
            material = waveMaterial;
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            for (int i = 0; i < 4; i++)
            {
                float u = i == 1 || i == 2 ? 1 : 0, v = i >= 2 ? 1 : 0;
                var v0 = UIVertex.simpleVert;
                // The quad extends 64 units past each edge, and the UVs extend past 0–1 to match;
                // a 640-wide rect gives u from -0.1 to 1.1. uv1 passes the rect size.
                v0.position = new Vector2(Mathf.Lerp(r.xMin - 64, r.xMax + 64, u), Mathf.Lerp(r.yMin - 64, r.yMax + 64, v));
                v0.color = color;
                v0.uv0 = new Vector2(Mathf.Lerp(-64 / r.width, 1 + 64 / r.width, u), Mathf.Lerp(-64 / r.height, 1 + 64 / r.height, v));
                v0.uv1 = new Vector4(r.width, r.height, 0, 0);
                vh.AddVert(v0);
            }
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }
    }
}
