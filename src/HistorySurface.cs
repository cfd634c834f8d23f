/*
 * Draws one quad over the rect using a shared HistoryCard shader, passing corner UVs in uv0 and
 * the rect's width, height and the hover value in uv1.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class HistorySurface : GlassSurface
    {
        /// <summary>
        /// Created the first time any instance is enabled and then shared by every instance.
        /// </summary>
        static Material history;
        public float hover;
        protected override void OnEnable()
        {
            base.OnEnable();
            if (!history) history = new Material(Resources.Load<Shader>("HistoryCard"));
            material = history;
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            for (int i = 0; i < 4; i++)
            {
                // Corners run (0,0), (1,0), (1,1), (0,1), so triangles 0-1-2 and 0-2-3 cover the
                // quad.
                float x = i == 1 || i == 2 ? 1 : 0, y = i >= 2 ? 1 : 0;
                var v = UIVertex.simpleVert;
                v.position = new Vector2(Mathf.Lerp(r.xMin, r.xMax, x), Mathf.Lerp(r.yMin, r.yMax, y));
                v.uv0 = new Vector4(x, y, 0, 0);
                v.color = color;
                v.uv1 = new Vector4(r.width, r.height, hover, 0);
                vh.AddVert(v);
            }
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }
    }
}
