/*
 * Renders a mirrored copy of the source camera, reflected across a horizontal plane at deck
 * height, into a half-float texture that shaders read through global properties. Initialize builds
 * a disabled child camera, picks the named renderer, allocates the target and hooks the pipeline's
 * begin and end camera callbacks. Apply and LateUpdate enable it only for the Sky Ruins stage at
 * Premium quality. Each LateUpdate mirrors the source pose, clips at the deck with an oblique
 * projection and publishes the view-projection matrix. LateUpdate does nothing until Initialize
 * has set both cameras.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HopSlash
{
    /// <summary>Mirrored URP camera for the one premium-only Sky Ruins polished-stone reflection.</summary>
    public sealed class SkyRuinsReflection : MonoBehaviour
    {
        private Camera source;
        private Camera mirror;
        private RenderTexture target;
        private GameSettings settings;
        private float height;

        public void Initialize(Camera camera, GameSettings value, float deckHeight)
        {
            source = camera; settings = value; height = deckHeight;
            mirror = new GameObject("Sky ruins polished-stone reflection", typeof(Camera)).GetComponent<Camera>();
            mirror.transform.SetParent(transform, false);
            mirror.CopyFrom(source);
            // One lower depth makes the mirror render before the source camera, so the texture is
            // filled before the main view samples it.
            mirror.depth = source.depth - 1f;
            // Only objects on layer 29 appear in the reflection.
            mirror.cullingMask = 1 << 29;
            mirror.useOcclusionCulling = false;
            mirror.clearFlags = CameraClearFlags.SolidColor;
            mirror.backgroundColor = Color.clear;
            var mirrorData = mirror.GetUniversalAdditionalCameraData();
            mirrorData.renderPostProcessing = false;
            // If no renderer entry has this name, the mirror keeps its default renderer.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
                for (int i = 0; i < asset.rendererDataList.Length; i++)
                    if (asset.rendererDataList[i] && asset.rendererDataList[i].name == "SkyRuinsReflectionRenderer") { mirrorData.SetRenderer(i); break; }
            mirrorData.requiresColorTexture = false; mirrorData.requiresDepthTexture = false; mirrorData.renderShadows = false;
            mirrorData.antialiasing = AntialiasingMode.None;
            // Fixed 960x540 with a 16-bit depth buffer, whatever the screen size.
            target = new RenderTexture(960, 540, 16, RenderTextureFormat.ARGBHalf) { name = "Sky ruins architectural reflection" };
            target.Create();
            mirror.targetTexture = target;
            // Stays off until Apply finds the stage and tier match.
            mirror.enabled = false;
            Shader.SetGlobalTexture("_SkyRuinsPlanar", target);
            RenderPipelineManager.beginCameraRendering += Before;
            RenderPipelineManager.endCameraRendering += After;
            Apply(value);
        }

        public void Apply(GameSettings value)
        {
            settings = value;
            bool on = value.stage == (int)StageTheme.SkyRuins && value.quality == (int)GraphicsTier.Premium;
            if (mirror) mirror.enabled = on;
            Shader.SetGlobalFloat("_SkyRuinsHasPlanar", on ? 1 : 0);
        }

        private void LateUpdate()
        {
            if (!source || !mirror) return;
            // Repeats Apply's check every frame against the settings it last stored.
            bool on = settings.stage == (int)StageTheme.SkyRuins && settings.quality == (int)GraphicsTier.Premium;
            mirror.enabled = on;
            Shader.SetGlobalFloat("_SkyRuinsHasPlanar", on ? 1 : 0);
            if (!on) return;
            // Reflects across y = height: y becomes 2·height − y, so with height 5 a camera at y 8
            // maps to y 2.
            Matrix4x4 flip = Matrix4x4.identity; flip.m11 = -1; flip.m13 = 2.0f * height;
            mirror.transform.position = flip.MultiplyPoint(source.transform.position);
            mirror.transform.rotation = source.transform.rotation;
            // Mirroring the world before the source view reverses triangle winding, which Before
            // compensates for.
            mirror.worldToCameraMatrix = source.worldToCameraMatrix * flip;
            mirror.projectionMatrix = source.projectionMatrix;
            // Far clip is capped at 420 units.
            mirror.farClipPlane = Mathf.Min(420, source.farClipPlane);
            // The clip plane sits 0.018 above the deck and is expressed in mirror camera space,
            // with w = −dot(point, normal).
            Vector3 camPoint = mirror.worldToCameraMatrix.MultiplyPoint(new Vector3(0, height + 0.018f, 0));
            Vector3 camNormal = mirror.worldToCameraMatrix.MultiplyVector(Vector3.up).normalized;
            Vector4 plane = new Vector4(camNormal.x, camNormal.y, camNormal.z, -Vector3.Dot(camPoint, camNormal));
            // The oblique matrix makes this plane the near clip plane.
            mirror.projectionMatrix = mirror.CalculateObliqueMatrix(plane);
            // Passing false gives the projection without the render-texture Y flip, matching how
            // target is laid out when sampled, so surface shaders read _SkyRuinsPlanar the right
            // way up.
            Matrix4x4 clip = GL.GetGPUProjectionMatrix(mirror.projectionMatrix, false);
            // Shaders use this matrix to project world positions into the reflection texture.
            Shader.SetGlobalMatrix("_SkyRuinsReflectionVP", clip * mirror.worldToCameraMatrix);
        }

        private void Before(ScriptableRenderContext context, Camera camera)
        {
            // These callbacks fire for every camera, so both return early unless the mirror is
            // rendering.
            if (camera != mirror) return;
            // Keeps front faces visible despite the mirrored winding; After restores it.
            GL.invertCulling = true;
            Shader.SetGlobalFloat("_SkyRuinsReflecting", 1f);
        }
        private void After(ScriptableRenderContext context, Camera camera)
        {
            if (camera != mirror) return;
            GL.invertCulling = false;
            Shader.SetGlobalFloat("_SkyRuinsReflecting", 0f);
        }
        private void OnDisable()
        {
            if (mirror) mirror.enabled = false;
            Shader.SetGlobalFloat("_SkyRuinsHasPlanar", 0f);
        }
        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= Before;
            RenderPipelineManager.endCameraRendering -= After;
            // Resets shared global state so other cameras and shaders are not left with reflection
            // settings.
            GL.invertCulling = false;
            Shader.SetGlobalFloat("_SkyRuinsHasPlanar", 0f);
            Shader.SetGlobalFloat("_SkyRuinsReflecting", 0f);
            // Frees the GPU memory, then destroys the texture object.
            if (target) { target.Release(); Destroy(target); }
        }
    }
}
