using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    // Maps each vertex into the stable hit rect's space, projects it through the
    // owner's tilt and scale, and maps it back. Only rendered vertices change;
    // the hit rect itself is left untouched.
    public sealed class HomeButtonPerspectiveMesh : BaseMeshEffect
    {
        public HomeButtonTilt owner;
        public override void ModifyMesh(VertexHelper vh)
        {
            // A missing owner or hit rect leaves the mesh unchanged.
            if (!IsActive() || !owner) return;
            var hit = owner.StableHitRect; if (!hit) return;
            // The two matrices are inverses; vertices travel into hit-rect space for projection
            // and come back, so nested graphics with their own offsets share one projection
            // center.
            var toHit = hit.worldToLocalMatrix * transform.localToWorldMatrix;
            var toMesh = transform.worldToLocalMatrix * hit.localToWorldMatrix;
            UIVertex v = UIVertex.simpleVert;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                v.position = toMesh.MultiplyPoint3x4(owner.Project(toHit.MultiplyPoint3x4(v.position)));
                vh.SetUIVertex(v, i);
            }
        }
    }
}
