/*
 * Initialize binds a camera, loads the blur material and puts a black placeholder in the global
 * frost slot. Record runs per frame inside a render graph. It keeps two quarter-size half-float
 * targets alive across frames and ping-pongs six blur blits between them. It then publishes the
 * second target globally. OnDestroy releases both targets and the material and restores the black
 * placeholder, so shaders never keep a released texture.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace HopSlash
{
    // Blurs the camera color at quarter resolution into a global frost texture.
    // Cameras that already target the back buffer are skipped.
    public sealed class SceneFrost : MonoBehaviour
    {
        public static SceneFrost Instance { get; private set; }
        internal RTHandle frostA, frostB;
        internal Material blur;
        public Camera Eye { get; private set; }
        /// <summary>
        /// True once Record has allocated the second target at least once.
        /// </summary>
        public bool Ready => frostB != null;
        public void Initialize(Camera camera)
        {
            Instance = this; Eye = camera; blur = new Material(Resources.Load<Shader>("SceneBlur"));
            // Shaders sampling the global get a defined black texture until the first blur
            // finishes.
            Shader.SetGlobalTexture("_HopSlashFrost", Texture2D.blackTexture);
        }
        internal void Record(RenderGraph graph, ContextContainer frame)
        {
            var resources = frame.Get<UniversalResourceData>();
            // Recording is also skipped when the active color texture is not a valid handle.
            if (resources.isActiveTargetBackBuffer || !resources.activeColorTexture.IsValid()) return;
            var descriptor = frame.Get<UniversalCameraData>().cameraTargetDescriptor;
            // Example: 1920×1080 becomes 480×270; Max keeps at least one pixel for tiny targets.
            descriptor.width = Mathf.Max(1, descriptor.width / 4);
            descriptor.height = Mathf.Max(1, descriptor.height / 4);
            descriptor.depthBufferBits = 0; descriptor.msaaSamples = 1;
            descriptor.graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat;
            // Handles are reallocated only when the descriptor changes, so the same textures
            // persist between frames and can be imported each time.
            RenderingUtils.ReAllocateHandleIfNeeded(ref frostA, descriptor, FilterMode.Bilinear, TextureWrapMode.Clamp,
                name: "HopSlash frost A");
            RenderingUtils.ReAllocateHandleIfNeeded(ref frostB, descriptor, FilterMode.Bilinear, TextureWrapMode.Clamp,
                name: "HopSlash frost B");
            TextureHandle first = graph.ImportTexture(frostA), second = graph.ImportTexture(frostB);
            TextureHandle source = resources.activeColorTexture;
            // Even passes write A with shader pass 0 and odd passes write B with pass 1. Each pass
            // reads the previous output, the first reading the camera color, so three rounds run
            // and the last pass (5) lands in B.
            for (int pass = 0; pass < 6; pass++)
            {
                var destination = pass % 2 == 0 ? first : second;
                RenderGraphUtils.AddBlitPass(graph, new RenderGraphUtils.BlitMaterialParameters(source, destination, blur, pass % 2),
                    passName: $"HopSlash frost {pass}");
                source = destination;
            }
            // B holds the result of the final pass, so it is the texture published.
            Shader.SetGlobalTexture("_HopSlashFrost", frostB);
        }
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The persistent handles belong to this component and are freed only here.
            frostA?.Release(); frostB?.Release();
            if (blur) Destroy(blur);
            Shader.SetGlobalTexture("_HopSlashFrost", Texture2D.blackTexture);
        }
    }
}
