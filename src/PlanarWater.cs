/*
 * Draws a planar reflection of the scene across the horizontal plane y = Height. Initialize
 * creates a second camera that renders into an offscreen texture and publishes it to all shaders
 * as a global. Every LateUpdate then rebuilds that camera's pose and an oblique clipped projection
 * from the source camera. The pipeline callbacks invert culling only while the mirror camera
 * renders, because reflecting the view flips triangle winding. LateUpdate does nothing until
 * Initialize has run.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HopSlash
{
    public sealed class PlanarWater : MonoBehaviour
    {
        Camera source, mirror;
        RenderTexture target;
        GameSettings settings;
        const float Height = -3.150f;

        public void Apply(GameSettings s)
        {
            settings = s;
        }

        public void Initialize(Camera camera, GameSettings s)
        {
            source = camera;
            settings = s;
            var go = new GameObject("Water reflection camera");
            go.transform.SetParent(transform);
            mirror = go.AddComponent<Camera>();
            mirror.CopyFrom(source);
            // Cameras render in ascending depth order, so a depth two lower makes the reflection
            // texture ready before the source camera samples it.
            mirror.depth = source.depth - 2;
            // Layer index 4 is removed from what the reflection draws.
            mirror.cullingMask = source.cullingMask & ~(1 << 4);
            mirror.useOcclusionCulling = false;
            mirror.clearFlags = CameraClearFlags.SolidColor;
            mirror.backgroundColor = Color.clear;
            mirror.GetUniversalAdditionalCameraData().renderPostProcessing = false;
            mirror.GetUniversalAdditionalCameraData().requiresColorTexture = false;
            mirror.GetUniversalAdditionalCameraData().requiresDepthTexture = false;
            target = new RenderTexture(1280, 720, 16, RenderTextureFormat.ARGBHalf)
                { name = "Architectural water reflection" };
            target.Create();
            mirror.targetTexture = target;
            Shader.SetGlobalTexture("_HopSlashPlanar", target);
            RenderPipelineManager.beginCameraRendering += Before;
            RenderPipelineManager.endCameraRendering += After;
        }

        void LateUpdate()
        {
            if (!source || !mirror)
            {
                return;
            }

            // The reflection renders only when quality is above 0 and stage is 1. The global flag
            // tells materials whether _HopSlashPlanar holds a current image.
            mirror.enabled = settings.quality > 0 && settings.stage == 1;
            Shader.SetGlobalFloat("_HopSlashHasPlanar", mirror.enabled ? 1 : 0);

            // m maps y to −y + 2·Height, reflecting points across the water plane. A camera at y =
            // 2 maps to −2 − 6.3 = −8.3.
            Matrix4x4 m = Matrix4x4.identity;
            m.m11 = -1;
            m.m13 = 2 * Height;
            mirror.transform.position = m.MultiplyPoint(source.transform.position);
            mirror.transform.rotation = source.transform.rotation;
            // Composing the source view with m makes the mirror see the world reflected while
            // matching the source's framing.
            mirror.worldToCameraMatrix = source.worldToCameraMatrix * m;
            mirror.projectionMatrix = source.projectionMatrix;
            mirror.fieldOfView = source.fieldOfView;
            mirror.aspect = source.aspect;
            mirror.farClipPlane = source.farClipPlane;
            // The clip plane sits 0.05 above the water and is expressed in mirror camera space.
            // The oblique projection then cuts away everything below the surface, so submerged
            // geometry does not leak into the reflection.
            Vector3 p = mirror.worldToCameraMatrix.MultiplyPoint(new Vector3(0, Height + 0.05f, 0));
            Vector3 n = mirror.worldToCameraMatrix.MultiplyVector(Vector3.up).normalized;
            mirror.projectionMatrix = mirror.CalculateObliqueMatrix(
                new Vector4(n.x, n.y, n.z, -Vector3.Dot(p, n)));
        }

        void Before(ScriptableRenderContext context, Camera camera)
        {
            if (camera == mirror)
            {
                // Without this, the reversed winding would cull front faces and draw back faces in
                // the reflection.
                GL.invertCulling = true;
            }
        }

        void After(ScriptableRenderContext context, Camera camera)
        {
            if (camera == mirror)
            {
                GL.invertCulling = false;
            }
        }

        void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= Before;
            RenderPipelineManager.endCameraRendering -= After;
            // Culling is reset here in case the object is destroyed between the two callbacks.
            GL.invertCulling = false;

            if (target)
            {
                target.Release();
                Destroy(target);
            }
        }
    }
}
