/*
 * Renders flat UI icons procedurally: each UiSymbol is described in Draw as a union of strokes,
 * discs, rings, arcs and filled polygons in a Shape, and Mask samples that shape as a signed
 * distance at every pixel centre of a 128×128 grid to build an alpha mask, kept per symbol for the
 * life of the process. SymbolGraphic emits one quad over its RectTransform, mapped across the
 * whole mask and tinted by the Graphic color. NavMorph reads the hover amount of a
 * ButtonPressMotion on its own object to widen the chip, fade the label in and fade the icon out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// Draws a UiSymbol as one quad over a white mask texture tinted by color. Each symbol's mask is
    /// rasterised once from strokes, discs and polygons with antialiased edges, and carries mipmaps
    /// so small icons stay smooth.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SymbolGraphic : MaskableGraphic
    {
        /// <summary>
        /// Edge length in pixels of every mask, and also the factor that turns unit-square
        /// distances into pixel distances for the coverage ramp.
        /// </summary>
        const int Size = 128;
        /// <summary>
        /// Shared by all SymbolGraphic instances, one texture per symbol.
        /// </summary>
        static readonly Dictionary<UiSymbol, Texture2D> masks = new Dictionary<UiSymbol, Texture2D>();
        public UiSymbol symbol;

        /// <summary>
        /// Looked up whenever Unity asks for the texture, so the first request for a symbol pays
        /// for rasterising it and later ones reuse the cached mask.
        /// </summary>
        public override Texture mainTexture => Mask(symbol);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // Corners run counter-clockwise from bottom-left: i=0 is (0,0), 1 is (1,0), 2 is
            // (1,1), 3 is (0,1); the UV equals the corner's fraction, so the whole mask stretches
            // over the rect.
            for (int i = 0; i < 4; i++)
            {
                float u = i == 1 || i == 2 ? 1 : 0, v = i >= 2 ? 1 : 0;
                vh.AddVert(new Vector3(Mathf.Lerp(r.xMin, r.xMax, u), Mathf.Lerp(r.yMin, r.yMax, v)), color, new Vector4(u, v, 0, 0));
            }
            // Two triangles split the quad along the 0–2 diagonal.
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }

        static Texture2D Mask(UiSymbol symbol)
        {
            // The cached check uses Unity's object truth test, so a mask texture that has been
            // destroyed is rebuilt instead of returned.
            if (masks.TryGetValue(symbol, out Texture2D cached) && cached) return cached;
            var shape = new Shape();
            Draw(symbol, shape);
            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // The coverage ramps over one pixel across the edge, which antialiases it.
                    float distance = shape.Distance(new Vector2((x + .5f) / Size, (y + .5f) / Size));
                    // Alpha is 0.5 − distance·128: a pixel centre exactly on the edge gets 0.5,
                    // one half a pixel inside (distance −0.5/128) gets 1, and one half a pixel
                    // outside gets 0.
                    pixels[y * Size + x] = new Color(1, 1, 1, Mathf.Clamp01(.5f - distance * Size));
                }
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloading,
            // so the cache entry outlives scene changes.
            var mask = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = symbol + " symbol", hideFlags = HideFlags.HideAndDontSave };
            mask.wrapMode = TextureWrapMode.Clamp; mask.filterMode = FilterMode.Trilinear;
            // Apply(true, false) builds the mip chain from the full-size pixels and leaves the
            // texture readable.
            mask.SetPixels(pixels); mask.Apply(true, false);
            masks[symbol] = mask;
            return mask;
        }

        /// <summary>
        /// Each symbol in a unit square with y up, drawn with a stroke of about a tenth.
        /// </summary>
        static void Draw(UiSymbol symbol, Shape s)
        {
            // A stroke of 0.09 of the square is about 11.5 pixels at 128.
            const float w = .09f;
            switch (symbol)
            {
                case UiSymbol.Home: s.Line(w, .14f, .5f, .5f, .84f, .86f, .5f); s.Line(w, .26f, .56f, .26f, .16f, .74f, .16f, .74f, .56f); s.Fill(.43f, .16f, .57f, .16f, .57f, .38f, .43f, .38f); break;
                case UiSymbol.Play: s.Fill(.3f, .18f, .82f, .5f, .3f, .82f); break;
                case UiSymbol.Create: s.Line(w * 1.3f, .34f, .34f, .8f, .8f); s.Fill(.16f, .16f, .34f, .22f, .22f, .34f); break;
                case UiSymbol.Options:
                    s.Ring(.5f, .5f, .22f, w);
                    // Eight teeth at 45° steps, each a radial stroke from radius 0.28 to 0.4, just
                    // outside the 0.22 ring.
                    for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4; s.Line(w * 1.2f, .5f + Mathf.Cos(a) * .28f, .5f + Mathf.Sin(a) * .28f, .5f + Mathf.Cos(a) * .4f, .5f + Mathf.Sin(a) * .4f); }
                    break;
                case UiSymbol.Pause: s.Fill(.26f, .18f, .42f, .18f, .42f, .82f, .26f, .82f); s.Fill(.58f, .18f, .74f, .18f, .74f, .82f, .58f, .82f); break;
                case UiSymbol.NoFail: s.Loop(w, .5f, .88f, .82f, .76f, .78f, .4f, .5f, .12f, .22f, .4f, .18f, .76f); break;
                case UiSymbol.FreeCut:
                    s.Line(w, .16f, .5f, .84f, .5f); s.Line(w, .5f, .16f, .5f, .84f);
                    s.Fill(.84f, .36f, .96f, .5f, .84f, .64f); s.Fill(.16f, .36f, .16f, .64f, .04f, .5f); s.Fill(.36f, .84f, .64f, .84f, .5f, .96f); s.Fill(.36f, .16f, .5f, .04f, .64f, .16f);
                    break;
                case UiSymbol.Nightcore: s.Fill(.12f, .2f, .5f, .5f, .12f, .8f); s.Fill(.5f, .2f, .88f, .5f, .5f, .8f); break;
                case UiSymbol.HalfTime: s.Ring(.5f, .5f, .34f, w); s.Fill(.5f, .16f, .5f, .84f, .26f, .76f, .16f, .5f, .26f, .24f); break;
                case UiSymbol.Hardcore: s.Fill(.58f, .9f, .22f, .46f, .46f, .46f, .4f, .1f, .78f, .56f, .54f, .56f); break;
                case UiSymbol.Mirror: s.Fill(.1f, .24f, .4f, .5f, .1f, .76f); s.Fill(.9f, .24f, .9f, .76f, .6f, .5f); s.Line(w * .7f, .5f, .12f, .5f, .88f); break;
                case UiSymbol.Random: s.Loop(w, .16f, .16f, .84f, .16f, .84f, .84f, .16f, .84f); s.Disc(.34f, .66f, .08f); s.Disc(.5f, .5f, .08f); s.Disc(.66f, .34f, .08f); break;
                // The arc sweeps 0.5 to 5.6 rad, leaving a gap of about 0.68 rad right of centre;
                // the triangle sits by the arc's start near (0.76, 0.64).
                case UiSymbol.Retry: s.Arc(.5f, .5f, .3f, w, .5f, 5.6f); s.Fill(.72f, .74f, .96f, .56f, .9f, .86f); break;
                case UiSymbol.AutoPlay: s.Ring(.5f, .5f, .38f, w); s.Fill(.4f, .3f, .7f, .5f, .4f, .7f); break;
                case UiSymbol.Accuracy: s.Ring(.5f, .5f, .38f, w); s.Ring(.5f, .5f, .21f, w); s.Disc(.5f, .5f, .07f); break;
                case UiSymbol.Chain: s.Ring(.36f, .5f, .2f, w); s.Ring(.64f, .5f, .2f, w); break;
                case UiSymbol.Sword: s.Line(w, .3f, .3f, .86f, .86f); s.Line(w, .12f, .36f, .36f, .12f); s.Line(w * 1.2f, .24f, .24f, .12f, .12f); break;
                case UiSymbol.Multi: s.Disc(.35f, .66f, .13f); s.Disc(.68f, .62f, .11f); s.Arc(.35f, .16f, .24f, w, 0, Mathf.PI); s.Arc(.7f, .18f, .19f, w, 0, Mathf.PI); break;
                case UiSymbol.Lock: s.Fill(.2f, .1f, .8f, .1f, .8f, .52f, .2f, .52f); s.Arc(.5f, .56f, .2f, w, 0, Mathf.PI); s.Line(w, .3f, .52f, .3f, .56f); s.Line(w, .7f, .52f, .7f, .56f); break;
                case UiSymbol.Hidden: s.Arc(.5f, .18f, .45f, w, .72f, 2.42f); s.Arc(.5f, .82f, .45f, w, 3.86f, 5.56f); s.Disc(.5f, .5f, .1f); s.Line(w, .14f, .14f, .86f, .86f); break;
                // Symbols without a case fall back to a ringed dot rather than an empty mask.
                default: s.Ring(.5f, .5f, .34f, w); s.Disc(.5f, .5f, .12f); break;
            }
        }

        /// <summary>
        /// A union of primitives measured as a signed distance: negative inside, positive outside.
        /// </summary>
        sealed class Shape
        {
            /// <summary>
            /// Each part maps a point to its signed distance; the union of parts is their minimum.
            /// </summary>
            readonly List<System.Func<Vector2, float>> parts = new List<System.Func<Vector2, float>>();

            public float Distance(Vector2 p)
            {
                // With no parts the result stays float.MaxValue, which gives every pixel zero
                // alpha.
                float d = float.MaxValue;
                foreach (var part in parts) d = Mathf.Min(d, part(p));
                return d;
            }

            static float Segment(Vector2 p, Vector2 a, Vector2 b)
            {
                Vector2 ab = b - a;
                // Projects p onto the segment and clamps t to [0,1], so beyond an end the distance
                // is to that endpoint; for a=(0,0), b=(1,0), p=(2,1), t=2 clamps to 1 and the
                // distance is 1. A zero-length segment measures to a.
                float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
                return (p - (a + ab * t)).magnitude;
            }

            static Vector2[] Points(float[] xy)
            {
                var points = new Vector2[xy.Length / 2];
                for (int i = 0; i < points.Length; i++) points[i] = new Vector2(xy[i * 2], xy[i * 2 + 1]);
                return points;
            }

            /// <summary>
            /// An open polyline stroked with rounded ends.
            /// </summary>
            public void Line(float width, params float[] xy)
            {
                var points = Points(xy);
                // Subtracting half the width inflates the centreline into a stroke; round caps and
                // joins follow from the endpoint clamping in Segment. A single point has no
                // segments and draws nothing.
                parts.Add(p => { float d = float.MaxValue; for (int i = 1; i < points.Length; i++) d = Mathf.Min(d, Segment(p, points[i - 1], points[i])); return d - width * .5f; });
            }

            /// <summary>
            /// A closed polyline stroke.
            /// </summary>
            public void Loop(float width, params float[] xy)
            {
                var points = Points(xy);
                // The modulo adds the closing segment from the last point back to the first.
                parts.Add(p => { float d = float.MaxValue; for (int i = 0; i < points.Length; i++) d = Mathf.Min(d, Segment(p, points[i], points[(i + 1) % points.Length])); return d - width * .5f; });
            }

            /// <summary>
            /// A filled polygon; the inside is found by the even-odd crossing rule.
            /// </summary>
            public void Fill(params float[] xy)
            {
                var points = Points(xy);
                parts.Add(p =>
                {
                    float d = float.MaxValue; bool inside = false;
                    // j trails i, starting at the last point, so every edge including the closing
                    // one is visited once.
                    for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
                    {
                        d = Mathf.Min(d, Segment(p, points[j], points[i]));
                        // Casts a ray toward +x: an edge that straddles p.y flips inside when its
                        // crossing x lies right of p. The straddle test also keeps the division
                        // away from horizontal edges.
                        if ((points[i].y > p.y) != (points[j].y > p.y) && p.x < (points[j].x - points[i].x) * (p.y - points[i].y) / (points[j].y - points[i].y) + points[i].x) inside = !inside;
                    }
                    // Outside the value is the distance to the nearest edge and inside it is
                    // negated, so a fill has no stroke width and its edge lies on the polygon
                    // outline.
                    return inside ? -d : d;
                });
            }

            public void Disc(float x, float y, float radius) { var c = new Vector2(x, y); parts.Add(p => (p - c).magnitude - radius); }

            /// <summary>
            /// Absolute distance from the circle minus half the width gives a band of that width
            /// centred on the radius.
            /// </summary>
            public void Ring(float x, float y, float radius, float width) { var c = new Vector2(x, y); parts.Add(p => Mathf.Abs((p - c).magnitude - radius) - width * .5f); }

            /// <summary>
            /// A ring stroke from angle `from` to `to` in radians, counter-clockwise, with round ends.
            /// </summary>
            public void Arc(float x, float y, float radius, float width, float from, float to)
            {
                var c = new Vector2(x, y);
                Vector2 start = c + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * radius, end = c + new Vector2(Mathf.Cos(to), Mathf.Sin(to)) * radius;
                parts.Add(p =>
                {
                    Vector2 offset = p - c;
                    float angle = Mathf.Atan2(offset.y, offset.x);
                    // Atan2 gives (−π, π]; adding 2π lifts angles below from into the sweep's
                    // range, so for Retry's 0.5 to 5.6 a point at −0.3 becomes 5.98 and falls in
                    // the gap.
                    if (angle < from) angle += Mathf.PI * 2;
                    // Inside the sweep the distance is to the circle; outside it is to the nearer
                    // end point, which rounds both ends.
                    float d = angle <= to ? Mathf.Abs(offset.magnitude - radius) : Mathf.Min((p - start).magnitude, (p - end).magnitude);
                    return d - width * .5f;
                });
            }
        }
    }

    /// <summary>
    /// A navigation chip that shows its icon at rest and morphs into its label while hovered or
    /// focused, widening so the label fits; NavStrip then pushes the later chips along.
    /// </summary>
    public sealed class NavMorph : MonoBehaviour
    {
        /// <summary>
        /// Target width of an expanded chip; the Max below keeps a chip already wider than this
        /// from shrinking.
        /// </summary>
        const float Expanded = 150f;
        public SymbolGraphic icon;
        public Text label;
        ButtonPressMotion motion;
        RectTransform rect;
        /// <summary>
        /// shown starts at −1, which no hover amount equals, so the first Update always lays the
        /// chip out.
        /// </summary>
        float collapsed, shown = -1;

        void Start()
        {
            motion = GetComponent<ButtonPressMotion>();
            rect = (RectTransform)transform;
            // The width at Start becomes the resting size, so the chip must already be laid out
            // when Start runs.
            collapsed = rect.rect.width;
        }

        void Update()
        {
            // Without a ButtonPressMotion the chip stays collapsed.
            float t = motion ? motion.HoverAmount : 0;
            // Nothing is touched once the morph has settled, so a resting icon stays still.
            if (t == shown) return;
            shown = t;
            // For a resting width of 60 and t = 0.5, the chip is 105 wide.
            float width = Mathf.Lerp(collapsed, Mathf.Max(collapsed, Expanded), t);
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
            if (label)
            {
                // The label keeps the button's 3-unit inset, so the best-fit text grows as the chip widens.
                label.rectTransform.sizeDelta = new Vector2(width - 6, label.rectTransform.sizeDelta.y);
                // The label fades in as t rises while the icon below fades out by 1 − t, so the
                // two cross-fade.
                Color c = label.color; c.a = t; label.color = c;
            }
            if (icon)
            {
                Vector2 position = icon.rectTransform.anchoredPosition;
                // The x offset (width − icon width) / 2 centres the icon when it is anchored and
                // pivoted on the chip's left edge; a 105-wide chip and a 40-wide icon give 32.5.
                icon.rectTransform.anchoredPosition = new Vector2((width - icon.rectTransform.sizeDelta.x) * .5f, position.y);
                Color c = icon.color; c.a = 1 - t; icon.color = c;
            }
        }
    }
}
