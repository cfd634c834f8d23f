/*
 * Custom uGUI graphics and a mesh effect that build their own vertex data in OnPopulateMesh or
 * ModifyMesh, plus serializable song-analysis and note records. CardShadow emits one enlarged quad
 * and passes its size, corner radius and blur to a shared shader material. SoftTextShadow layers
 * eight faint dark copies of a text mesh under the original. StarMedallion draws a feathered disc
 * with a five-pointed star on top. The graphics keep no state beyond their public fields and the
 * shared material, and rebuild their meshes whenever uGUI marks them dirty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class CardShadow : MaskableGraphic
    {
        public float radius = 14f, blur = 9f;
        /// <summary>
        /// One material for every CardShadow instance, created on the first enable and flagged
        /// HideAndDontSave so it is neither saved nor unloaded with a scene.
        /// </summary>
        static Material shared;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!shared)
                shared = new Material(Resources.Load<Shader>("CardShadow")) { hideFlags = HideFlags.HideAndDontSave };
            material = shared;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // Grows the quad by twice the blur on every side so the soft falloff has room: a
            // 100×60 rect with blur 9 becomes a 136×96 quad.
            float m = blur * 2f;
            for (int i = 0; i < 4; i++)
            {
                // For i = 0..3 the corners are (0,0), (1,0), (1,1), (0,1), which the two triangles
                // below split along the 0–2 diagonal.
                float x = i == 1 || i == 2 ? 1 : 0, y = i >= 2 ? 1 : 0;
                UIVertex v = UIVertex.simpleVert;
                v.position = new Vector2(Mathf.Lerp(r.xMin - m, r.xMax + m, x), Mathf.Lerp(r.yMin - m, r.yMax + m, y));
                v.color = color;
                v.uv0 = new Vector2(x, y);
                // uv1 carries the unexpanded rect size, radius and blur for the shader, while uv0
                // gives each vertex its normalized place across the enlarged quad.
                v.uv1 = new Vector4(r.width, r.height, radius, blur);
                vh.AddVert(v);
            }
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }
    }

    public sealed class SoftTextShadow : BaseMeshEffect
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var src = new List<UIVertex>(); vh.GetUIVertexStream(src); vh.Clear();
            var verts = new List<UIVertex>(src.Count * 9);
            // Walks a 3×3 grid of offsets; skipping (0,-1) leaves eight shadow copies, the centre
            // one included, all shifted a further 1.6 units down.
            for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
            {
                if (ox == 0 && oy == -1) continue;
                foreach (UIVertex raw in src)
                {
                    UIVertex v = raw;
                    v.position += new Vector3(ox * 1.4f, oy * 1.4f - 1.6f, 0);
                    // Shadow alpha scales with the source vertex alpha (a 0–255 byte, hence /255),
                    // so fully opaque text gets 0.085 per copy.
                    v.color = new Color(0, 0, 0, .085f * (raw.color.a / 255f));
                    verts.Add(v);
                }
            }
            // Original vertices go last so they draw over the shadow copies; the capacity of nine
            // times the source covers eight copies plus these.
            verts.AddRange(src);
            vh.AddUIVertexTriangleStream(verts);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class StarMedallion : MaskableGraphic
    {
        public Color starColor = Color.white;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // The inner radius sits 0.65 units inside half the shorter side, leaving that band for
            // the feathered rim.
            Rect r = rectTransform.rect; Vector2 c = r.center; float outer = Mathf.Min(r.width, r.height) * .5f, inner = outer - .65f;
            vh.AddVert(c, color, Vector2.zero);
            // A ring of 49 vertices at 7.5° steps, the last repeating the first angle, fanned from
            // centre vertex 0: at i = 1, vertices 1 and 2 form the first wedge.
            for (int i = 0; i <= 48; i++)
            {
                float a = i * Mathf.PI / 24f; vh.AddVert(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * inner, color, Vector2.zero);
                if (i > 0) vh.AddTriangle(0, i, i + 1);
            }
            // Feathering: 48 quads run from the inner ring in full color out to the outer radius
            // at alpha 0, softening the disc's edge.
            for (int i = 0; i < 48; i++)
            {
                int a0 = vh.currentVertCount; float t0 = i * Mathf.PI / 24f, t1 = (i + 1) * Mathf.PI / 24f;
                Vector2 d0 = new Vector2(Mathf.Cos(t0), Mathf.Sin(t0)), d1 = new Vector2(Mathf.Cos(t1), Mathf.Sin(t1));
                Color transparent = color; transparent.a = 0;
                vh.AddVert(c + d0 * inner, color, Vector2.zero); vh.AddVert(c + d1 * inner, color, Vector2.zero);
                vh.AddVert(c + d1 * outer, transparent, Vector2.zero); vh.AddVert(c + d0 * outer, transparent, Vector2.zero);
                vh.AddTriangle(a0, a0 + 1, a0 + 2); vh.AddTriangle(a0, a0 + 2, a0 + 3);
            }
            // The star fan starts at index sc so its triangle indices don't depend on how many
            // vertices the disc used.
            int sc = vh.currentVertCount; vh.AddVert(c, starColor, Vector2.zero);
            for (int i = 0; i <= 10; i++)
            {
                // Starts at the top (π/2) and steps 36°, alternating tips at 0.73 and valleys at
                // 0.30 of the outer radius; eleven points close the five-pointed star.
                float a = Mathf.PI * .5f + i * Mathf.PI / 5f, rr = (i % 2 == 0 ? outer * .73f : outer * .30f);
                vh.AddVert(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr, starColor, Vector2.zero);
                if (i > 0) vh.AddTriangle(sc, sc + i, sc + i + 1);
            }
        }
    }

    [Serializable] public class SongAnalysis
    {
        public int version = 5;
        public float duration, bpm, phase, confidence;
        public float frameStep, audibleEnd;
        public int endingRevision;
        public float[] energy, onset, lowOnset, midOnset, highOnset, intensity;
        public float windowOffset;
        public MusicalEvent[] events;
    }
    [Serializable] public class MusicalEvent { public float time; public float strength, intensity, low, high; public bool accent; }
    [Serializable] public class SlashNote { public float time, x, y, strength; public int direction, swingDirection, pattern; }
}
