/*
 * Builds the base cover mesh, then writes into uv1.z of every vertex a value capped at 6 and at
 * half the rect height; a 10-unit-tall rect gets 5.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class LobbyMapCoverImage : CoverImage
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            base.OnPopulateMesh(vh);
            var vertex = new UIVertex();
            for (int i = 0; i < vh.currentVertCount; ++i)
            {
                vh.PopulateUIVertex(ref vertex, i);
                vertex.uv1.z = Mathf.Min(6f, rectTransform.rect.height * 0.5f);
                vh.SetUIVertex(vertex, i);
            }
        }
    }
}
