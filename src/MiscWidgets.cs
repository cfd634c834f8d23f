/*
 * Small uGUI pieces: a textured spectator icon, a right-click hook, a list that scrolls a chosen
 * row into view, procedural circle and ring meshes, and a label that rewrites a relative play time
 * once a second. They share no state; each is driven by its own Unity callbacks or by a caller
 * setting its fields.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
namespace HopSlash
{
    public sealed class SpectatorMouseGraphic : MaskableGraphic
    {
        public const float IconAspect = 0.6532258f;
        private static readonly Rect IconUv = new(0.18359375f, 1f / 64f, 0.6328125f, 62f / 64f);
        private static Texture2D source;
        private static Material alphaMaterial;
        /// <summary>
        /// The texture and alpha material are static, loaded or created once and shared by every
        /// instance. Without the texture the graphic draws white.
        /// </summary>
        public static Texture2D SourceTexture => source
            ? source : source = Resources.Load<Texture2D>("UI/SpectatorMouse");
        public override Texture mainTexture => SourceTexture ? SourceTexture : Texture2D.whiteTexture;
        protected override void OnEnable()
        {
            base.OnEnable();
            if (!alphaMaterial)
                alphaMaterial = new Material(Resources.Load<Shader>("UIAlphaMask")) { hideFlags = HideFlags.HideAndDontSave };
            material = alphaMaterial;
        }
    }
    public class RightClickAction : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
    {
        public Action action;
        public void OnPointerClick(PointerEventData e)
        {
            // When no LibraryAutoScroll is found above, the comparison with true still passes, so
            // the action runs.
            if (e.button == PointerEventData.InputButton.Right
                && GetComponentInParent<LibraryAutoScroll>()?.SuppressContext != true)
            {
                action?.Invoke();
            }
        }
    }
    [RequireComponent(typeof(CanvasRenderer))]
    public class SkewGraphic : GlassSurface { }
    public sealed class HistoryCarousel : MonoBehaviour
    {
        public readonly System.Collections.Generic.List<RectTransform> rows = new();
        private SmoothScrollRect scroll;
        private int selected = -1;
        private bool centering;
        private float velocity;
        public void Initialize(SmoothScrollRect view)
        {
            scroll = view;
            // Any user scroll cancels a centering in progress.
            scroll.onUserScroll = () => centering = false;
        }
        public void Select(int index)
        {
            selected = index;
            centering = true;
            scroll.StopMovement();
        }
        /// <summary>
        /// Initialize must run before the first Update, which reads scroll unconditionally.
        /// </summary>
        private void Update()
        {
            float viewport = scroll.viewport.rect.height;

            if (centering)
            {
                float max = Mathf.Max(0, scroll.content.rect.height - viewport);
                // Row i sits i·79 units down and is aimed at 42% of the viewport height, clamped
                // to the scrollable range. Example: index 5 in a 400-unit viewport targets 395 −
                // 168 = 227.
                float target = Mathf.Clamp(selected * 79f - viewport * 0.42f, 0, max);
                scroll.content.anchoredPosition = new(0, Mathf.SmoothDamp(
                    scroll.content.anchoredPosition.y, target, ref velocity, 0.2f));
                if (Mathf.Abs(scroll.content.anchoredPosition.y - target) < 0.2f)
                    centering = false;
            }

            foreach (RectTransform row in rows)
                row.GetComponent<ButtonPressMotion>().selected = false;
        }
    }
    [RequireComponent(typeof(CanvasRenderer))]
    public class CircleGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            Vector2 center = rect.center;
            // Using half the shorter side keeps the shape round in a non-square rect.
            float r = Mathf.Min(rect.width, rect.height) / 2;
            vh.AddVert(center, color, Vector2.zero);
            // Vertex 0 is the center, and rim points 1–101 close the loop with the last repeating
            // the first. Triangles start at i = 1, giving 100 fan slices.
            for (int i = 0; i <= 100; i++)
            {
                float a = i * Mathf.PI * 2 / 100;
                vh.AddVert(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r,
                           color, Vector2.zero);
                if (i > 0) vh.AddTriangle(0, i, i + 1);
            }
        }
    }
    [RequireComponent(typeof(CanvasRenderer))]
    public class RingGraphic : MaskableGraphic
    {
        public float thickness = 0.015f;
        private float fillAmount = 1;
        public float fill
        {
            get => fillAmount;
            set {
                float clamped = Mathf.Clamp01(value);
                // Values are clamped to 0–1, and the mesh is rebuilt only when the fill moves by
                // more than 1e-5.
                if (Mathf.Abs(fillAmount - clamped) > 1e-05f)
                {
                    fillAmount = clamped;
                    SetVerticesDirty();
                }
            }
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            Vector2 center = rect.center;
            float r = Mathf.Min(rect.width, rect.height) / 2;
            const int segments = 160;
            for (int i = 0; i < segments; i++)
            {
                float a = i / (float)segments * Mathf.PI * 2;
                float next = (i + 1) / (float)segments * Mathf.PI * 2;
                Color tint = color;
                // Sine for x and cosine for y start the ring at the top and run it clockwise. A
                // segment whose start fraction is at or past fill is drawn at 15% alpha, so fill
                // 0.5 keeps segments 0–79 full and dims 80–159.
                if (i / (float)segments >= fillAmount)
                    tint.a *= 0.15f;
                int v = vh.currentVertCount;
                vh.AddVert(center + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r, tint, Vector2.zero);
                vh.AddVert(center + new Vector2(Mathf.Sin(next), Mathf.Cos(next)) * r, tint, Vector2.zero);
                // The inner radius is r·(1 − 2·thickness), so the band is thickness times the
                // diameter: 1.5 units for the default on a 100-unit rect.
                vh.AddVert(center + new Vector2(Mathf.Sin(next), Mathf.Cos(next)) * r * (1 - thickness * 2), tint, Vector2.zero);
                vh.AddVert(center + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r * (1 - thickness * 2), tint, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
        }
    }
    public sealed class RelativeRecordTime : MonoBehaviour
    {
        public string date;
        private float next;
        private void Update()
        {
            // next starts at 0, so the first Update writes the text immediately. The Text must be
            // on the same GameObject.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1;
            GetComponent<Text>().text = GameUI.RelativePlayTime(date, DateTime.UtcNow);
        }
    }
}
