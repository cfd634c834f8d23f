// Stand-in for Unity's Universal Render Pipeline API (not the real engine): camera and post-processing settings are kept, handles are
// allocated for real, and no renderer runs the passes.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Keeps camera, frame and post-processing settings as plain data and allocates render textures
    /// at once, with no renderer to use them.
    /// </summary>
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

    public class UniversalRenderPipeline : RenderPipeline
    {
        /// <summary>Renders one camera into a texture (nothing is drawn here).</summary>
        public class SingleCameraRequest
        {
            public RenderTexture destination { get; set; }
        }
    }

    public class ScriptableRendererData : ScriptableObject { }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public ScriptableRendererData[] rendererDataList { get; } = Array.Empty<ScriptableRendererData>();
    }

    public class UniversalRenderer
    {
        /// <summary>A transient graph texture of the descriptor's size and format.</summary>
        public static TextureHandle CreateRenderGraphTexture(RenderGraph renderGraph, RenderTextureDescriptor desc, string name, bool clear,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Clamp)
        {
            // Allocates a full render texture immediately and ignores clear, whereas Unity's graph
            // creates the texture only for the passes that use it.
            var rt = new RenderTexture(desc) { name = name, filterMode = filterMode, wrapMode = wrapMode };
            return renderGraph.ImportTexture(new RTHandle(rt));
        }
    }

    [DisallowMultipleComponent]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public bool renderShadows { get; set; } = true;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        /// <summary>
        /// Only stored in this stub and selects no renderer, whereas Unity renders the camera with
        /// the renderer at that index.
        /// </summary>
        internal int m_RendererIndex = -1;

        /// <summary>Selects the pipeline asset's renderer at that index (-1: the default one).</summary>
        public void SetRenderer(int index) => m_RendererIndex = index;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public class XRPass
    {
        /// <summary>
        /// Always false here, so callers take their single-view paths; Unity enables it when
        /// rendering for XR.
        /// </summary>
        public bool enabled => false;
    }

    /// <summary>The camera a frame renders for.</summary>
    public class UniversalCameraData : ContextItem
    {
        public Camera camera { get; internal set; }
        public RenderTextureDescriptor cameraTargetDescriptor { get; internal set; }
        public XRPass xr { get; internal set; } = new XRPass();

        /// <summary>
        /// viewIndex is ignored here; Unity returns the matrix of that XR view.
        /// </summary>
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => camera ? camera.worldToCameraMatrix : Matrix4x4.identity;
        public Matrix4x4 GetProjectionMatrix(int viewIndex = 0) => camera ? camera.projectionMatrix : Matrix4x4.identity;

        /// <summary>Direct3D conventions: rendering into a texture flips the projection; the back buffer does not.</summary>
        public bool IsRenderTargetProjectionMatrixFlipped(RTHandle color, RTHandle depth = null) => (color ?? depth)?.rt != null || camera && camera.targetTexture;

        public override void Reset()
        {
            camera = null; cameraTargetDescriptor = default; xr = new XRPass();
        }
    }

    /// <summary>The frame's textures.</summary>
    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; internal set; }
        public TextureHandle cameraDepthTexture { get; internal set; }
        public bool isActiveTargetBackBuffer { get; internal set; }

        public override void Reset()
        {
            activeColorTexture = TextureHandle.nullHandle; cameraDepthTexture = TextureHandle.nullHandle; isActiveTargetBackBuffer = false;
        }
    }

    public static class RenderingUtils
    {
        /// <summary>(Re)allocates the handle when it is missing or its texture differs from the descriptor (size, formats, samples,
        /// mips), or the sampling settings or name changed; returns true when it did.</summary>
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, in RenderTextureDescriptor descriptor, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, bool isShadowMap = false, int anisoLevel = 1, float mipMapBias = 0, string name = "")
        {
            // isShadowMap and mipMapBias are ignored in this stub, unlike Unity, which applies
            // them to the allocated texture.
            RenderTextureDescriptor d = descriptor;
            if (d.msaaSamples <= 0) d.msaaSamples = 1;
            RenderTexture rt = handle?.rt;
            if (rt)
            {
                RenderTextureDescriptor have = rt.descriptor;
                if (have.width == d.width && have.height == d.height && have.graphicsFormat == d.graphicsFormat &&
                    have.depthStencilFormat == d.depthStencilFormat && have.msaaSamples == d.msaaSamples && have.useMipMap == d.useMipMap &&
                    have.dimension == d.dimension && have.enableRandomWrite == d.enableRandomWrite &&
                    rt.filterMode == filterMode && rt.wrapMode == wrapMode && rt.anisoLevel == anisoLevel && handle.name == name)
                    return false;
            }
            handle?.Release();
            var texture = new RenderTexture(d) { name = name, filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel };
            texture.Create();
            handle = new RTHandle(texture) { name = name };
            return true;
        }
    }

    // ---- post-processing volume components ----

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(.2f, .01f, 1f);
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }
}
