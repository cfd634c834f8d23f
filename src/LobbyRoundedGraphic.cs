/*
 * Fills a rounded rectangle, optionally square on its right side, as a triangle fan from the
 * centre to 44 perimeter points taken from LobbyRoundedGeometry.Point. An optional artwork texture
 * is mapped across it with an aspect-preserving crop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LobbyRoundedGraphic : MaskableGraphic
    {
        public float radius = 10f;
        public bool leftOnly;
        public Texture artwork;

        public override Texture mainTexture => artwork ? artwork : base.mainTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rectangle = rectTransform.rect;
            Vector2 SampleUv(Vector2 position)
            {
                var uv = new Vector2(
                    (position.x - rectangle.xMin) / rectangle.width,
                    (position.y - rectangle.yMin) / rectangle.height);
                if (!artwork) return uv;
                // For a 2:1 image on a square panel, image exceeds panel, so u is squeezed to
                // 0.25..0.75 and the centre half of the image fills the panel.
                float image = (float)artwork.width / artwork.height;
                float panel = rectangle.width / rectangle.height;
                // Fill and crop: preserve the artwork ratio, then clip to the fixed panel.
                if (image > panel) uv.x = (uv.x - 0.5f) * panel / image + 0.5f;
                else uv.y = (uv.y - 0.5f) * image / panel + 0.5f;
                return uv;
            }
            if (rectangle.width <= 0 || rectangle.height <= 0) return;
            float r = Mathf.Clamp(radius, 0, Mathf.Min(rectangle.width, rectangle.height) * .5f);
            const int segments = 10;
            vh.AddVert(rectangle.center, color, SampleUv(rectangle.center));
            // 44 is 4 corners times (segments + 1). The last triangle wraps back to vertex 1
            // through the modulo.
            for (int i = 0; i < 44; i++)
            {
                var point = LobbyRoundedGeometry.Point(rectangle, r, i, segments, leftOnly);
                vh.AddVert(point, color, SampleUv(point));
            }
            for (int i = 0; i < 44; i++) vh.AddTriangle(0, i + 1, (i + 1) % 44 + 1);
        }
    }
}
