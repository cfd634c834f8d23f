/*
 * Renders cloud radiance for an upper sky plane and a cloud sea plane at reduced resolution inside
 * the URP render graph, and reuses the previous frame's result when the camera and settings have
 * barely changed. RecordUpper has to run before RecordSea in a frame: it fills the per-frame
 * CloudFrame that RecordSea reads, and it records the upper buffers that the sea pass declares as
 * inputs. Each plane keeps two history slots. A pass writes the slot not currently indexed, and
 * when it executes, Commit switches the index and stores the Snapshot that CanReuse compares
 * against on the next frame. Global shader properties carry buffers, sizes and ready flags between
 * passes and to other shaders. Initialize must supply a camera and materials before anything is
 * recorded, because Ready needs both a ray material and an Eye.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.Experimental.Rendering;

namespace HopSlash
{
    /// Low-resolution cloud radiance for the upper sky and the cloud sea. Each plane is
    /// recorded as a render graph pass with a two-slot history for temporal reuse, optionally
    /// rebuilt by a depth-aware reconstruction pass, and the sea plane is composited into the
    /// camera color.
    public sealed class SkyRuinsCloudRendering : MonoBehaviour
    {
        /// <summary>
        /// Created only when the device supports two render targets and both the half and full
        /// float formats. While it is null, Ready is false and no pass is recorded. Its shader
        /// passes 0 to 3 are the upper march, the sea march, the sea composite and the low-grid
        /// reconstruction.
        /// </summary>
        Material rayMaterial;
        /// <summary>
        /// Cloud material passed to Initialize. Each upper recording copies its budget, quadrature
        /// and mist settings, and EffectiveSeaIntervals reads its budget when sample optimization
        /// is off.
        /// </summary>
        Material original;
        /// <summary>
        /// Compared by reference with RenderSettings.skybox to decide whether the upper plane is
        /// visible.
        /// </summary>
        Material sky;
        /// <summary>
        /// Persistent handle for the reconstructed upper buffer, so PresentedUpperRadiance can
        /// expose it after the frame.
        /// </summary>
        RTHandle reconstructedUpper;
        /// <summary>
        /// Allocated only while CapturePresentedRadiance is set. Otherwise sea reconstruction
        /// writes a transient graph texture and this handle is not touched.
        /// </summary>
        RTHandle reconstructedSea;
        /// <summary>
        /// Scene renderer whose enabled and active state stands for sea visibility.
        /// </summary>
        Renderer proxy;
        /// <summary>
        /// Incremented by InvalidateHistory. Snapshots record it, and any mismatch blocks temporal
        /// reuse for both planes.
        /// </summary>
        int historyEpoch;

        readonly ProfilingSampler upperProfile = new ProfilingSampler("Sky ruins sparse upper clouds");
        readonly ProfilingSampler seaProfile = new ProfilingSampler("Sky ruins sparse cloud sea");
        readonly ProfilingSampler compositeProfile = new ProfilingSampler("Sky ruins depth-aware cloud composite");
        readonly ProfilingSampler filterProfile = new ProfilingSampler("Sky ruins low-grid cloud reconstruction");
        /// <summary>
        /// One double-buffered history per plane. The two are committed independently by their own
        /// passes.
        /// </summary>
        readonly CloudHistory upperHistory = new CloudHistory("upper");
        readonly CloudHistory seaHistory = new CloudHistory("sea");

        /// <summary>
        /// Property IDs are resolved once. The same names are read by the cloud shaders and by any
        /// other shader that samples the published buffers.
        /// </summary>
        static readonly int UpperTextureId = Shader.PropertyToID("_SkyRuinsUpperCloudBuffer");
        static readonly int DepthTextureId = Shader.PropertyToID("_SkyRuinsCloudOpaqueDepth");
        static readonly int SeaTextureId = Shader.PropertyToID("_SkyRuinsSeaCloudBuffer");
        static readonly int UpperReadyId = Shader.PropertyToID("_SkyRuinsUpperBufferReady");
        static readonly int SeaReadyId = Shader.PropertyToID("_SkyRuinsSeaBufferReady");
        static readonly int FullSizeId = Shader.PropertyToID("_SkyRuinsCloudFullSize");
        static readonly int LowSizeId = Shader.PropertyToID("_SkyRuinsCloudLowSize");
        static readonly int RenderUpperId = Shader.PropertyToID("_SkyRuinsRenderUpper");
        static readonly int StrictEdgesId = Shader.PropertyToID("_SkyRuinsCloudStrictEdges");
        static readonly int BudgetId = Shader.PropertyToID("_CloudRayBudget");
        static readonly int QuadratureId = Shader.PropertyToID("_CloudQuadrature");
        static readonly int OptimizationId = Shader.PropertyToID("_CloudOptimization");
        static readonly int MistId = Shader.PropertyToID("_CloudContactMist");
        static readonly int HistoryColorId = Shader.PropertyToID("_SkyRuinsCloudHistoryColor");
        static readonly int HistoryMetadataId = Shader.PropertyToID("_SkyRuinsCloudHistoryMetadata");
        static readonly int PreviousVPId = Shader.PropertyToID("_SkyRuinsCloudPreviousVP");
        static readonly int PreviousInverseVPId = Shader.PropertyToID("_SkyRuinsCloudPreviousInverseVP");
        static readonly int PreviousViewId = Shader.PropertyToID("_SkyRuinsCloudPreviousView");
        static readonly int PreviousCameraId = Shader.PropertyToID("_SkyRuinsCloudPreviousCamera");
        static readonly int HistoryMotionId = Shader.PropertyToID("_SkyRuinsCloudHistoryMotion");
        static readonly int TemporalId = Shader.PropertyToID("_SkyRuinsCloudTemporal");
        static readonly int SeaOffsetId = Shader.PropertyToID("_SkyRuinsCloudSeaOffset");
        static readonly int SkyOffsetId = Shader.PropertyToID("_SkyRuinsSkyCloudOffset");
        static readonly int QualityId = Shader.PropertyToID("_SkyRuinsQuality");
        static readonly int DimId = Shader.PropertyToID("_SkyRuinsDim");
        static readonly int FilterSourceId = Shader.PropertyToID("_SkyRuinsCloudFilterSource");
        static readonly int FilterDepthId = Shader.PropertyToID("_SkyRuinsCloudFilterDepth");
        static readonly int FilterSeaId = Shader.PropertyToID("_SkyRuinsCloudFilterSea");
        static readonly int LightReconstructionId = Shader.PropertyToID("_SkyRuinsCloudLightReconstruction");

        /// <summary>
        /// Set by Initialize and by OnEnable once Eye exists. Cleared in OnDisable only if it still
        /// points at this component.
        /// </summary>
        public static SkyRuinsCloudRendering Instance { get; private set; }
        public Camera Eye { get; private set; }
        /// <summary>
        /// When true, Supports returns false and neither plane records any pass.
        /// </summary>
        public bool ForceFullResolution { get; set; }
        public bool StrictSilhouetteReconstruction { get; set; }
        /// <summary>
        /// Keeps the sea reconstruction in a persistent handle so PresentedSeaRadiance can return
        /// it.
        /// </summary>
        public bool CapturePresentedRadiance { get; set; }

        /// Divisor of the low-resolution cloud grid, clamped to 2..4.
        public int RasterDivisor { get; set; } = 3;
        /// Allows reuse of the previous frame's cloud history. False disables temporal reuse.
        public bool TemporalEnabled { get; set; } = true;
        /// Optional depth-aware reconstruction of the low-grid cloud buffers.
        public bool SpatialReconstructionEnabled { get; set; } = true;
        /// Light reconstruction in the filter and composite shaders. When false, reconstruction
        /// is skipped at the highest quality level.
        public bool LightReconstructionEnabled { get; set; } = true;
        /// Selects the reduced 64/32/20 sample budget for the cloud materials.
        public static bool SampleOptimizationEnabled { get; set; } = true;
        /// True when the cloud shader is supported, a camera is assigned and the component is active.
        public bool Ready => rayMaterial && rayMaterial.shader.isSupported && Eye && isActiveAndEnabled;
        /// <summary>
        /// Sea visibility requires the proxy renderer to be enabled and its GameObject to be active
        /// in the hierarchy.
        /// </summary>
        public bool SeaVisible => proxy && proxy.enabled && proxy.gameObject.activeInHierarchy;
        /// <summary>
        /// The upper plane counts as visible only if the camera clears to skybox and the scene
        /// skybox is exactly the sky material given to Initialize.
        /// </summary>
        public bool UpperVisible => Eye && Eye.clearFlags == CameraClearFlags.Skybox && RenderSettings.skybox == sky;
        public int LastLowWidth { get; private set; }
        public int LastLowHeight { get; private set; }
        /// <summary>
        /// These stay at -1 until the first pass executes. They are set inside render functions, so
        /// they track execution rather than recording.
        /// </summary>
        public int LastUpperFrame { get; private set; } = -1;
        public int LastSeaFrame { get; private set; } = -1;
        /// <summary>
        /// Incremented once for each executed sea pass that reused history. This class never resets
        /// it.
        /// </summary>
        public int LastTemporalSamplesFrames { get; private set; }
        public bool LastUpperTemporalEligible { get; private set; }
        public bool LastSeaTemporalEligible { get; private set; }

        /// <summary>
        /// Reads the slot that was last committed. Before any allocation the slot is null, and so
        /// is the result.
        /// </summary>
        public RenderTexture UpperHistoryMetadata => upperHistory.metadata[upperHistory.index]?.rt;
        public RenderTexture SeaHistoryMetadata => seaHistory.metadata[seaHistory.index]?.rt;
        public RenderTexture UpperHistoryRadiance => upperHistory.color[upperHistory.index]?.rt;
        public RenderTexture SeaHistoryRadiance => seaHistory.color[seaHistory.index]?.rt;

        public RenderTexture PresentedUpperRadiance
        {
            get
            {
                // Applies the same skip rule as FilterRadiance, but takes quality from the last
                // upper snapshot rather than the current global. Below 1.5, reconstruction still
                // ran even with light reconstruction off. It also falls back to raw history when
                // the handle was never allocated.
                if (!SpatialReconstructionEnabled ||
                    (!LightReconstructionEnabled && !(upperHistory.snapshot.quality < 1.5f)) ||
                    reconstructedUpper == null) return UpperHistoryRadiance;
                return reconstructedUpper.rt;
            }
        }
        public RenderTexture PresentedSeaRadiance
        {
            get
            {
                // Also requires CapturePresentedRadiance, because without it the sea
                // reconstruction lives only in a transient graph texture and reconstructedSea is
                // stale or null.
                if (!CapturePresentedRadiance || !SpatialReconstructionEnabled ||
                    (!LightReconstructionEnabled && !(seaHistory.snapshot.quality < 1.5f)) ||
                    reconstructedSea == null) return SeaHistoryRadiance;
                return reconstructedSea.rt;
            }
        }

        /// Sample count requested by the sea march for the current quality level.
        public int EffectiveSeaIntervals
        {
            get
            {
                // The global quality is truncated to an int. For example, 1.9 becomes 1 and
                // selects the middle budget.
                int quality = (int)Shader.GetGlobalFloat(QualityId);
                Vector4 graphBudget = original ? original.GetVector(BudgetId)
                                               : new Vector4(96f, 48f, 24f, 0f);
                if (!SampleOptimizationEnabled) {
                    // Without optimization, the level picks a component of the material budget:
                    // above 1 takes x, 1 takes y, and 0 or below takes z.
                    return (int)(quality > 1 ? graphBudget.x : quality > 0 ? graphBudget.y : graphBudget.z);
                }
                // Fixed optimized budgets. Quality 2 or higher gives 64, 1 gives 32, and 0 or a
                // negative value gives 20.
                return quality <= 1 ? (quality <= 0 ? 20 : 32) : 64;
            }
        }
        /// Sample count requested by the upper cloud plane for the current quality level.
        public int EffectiveUpperIntervals
        {
            get
            {
                if (SampleOptimizationEnabled) {
                    // The thresholds 1.5 and 0.5 split the global quality into three levels. For
                    // example, a quality of 1 yields 16 with optimization and 24 without.
                    return Shader.GetGlobalFloat(QualityId) > 1.5f ? 24
                         : Shader.GetGlobalFloat(QualityId) > .5f ? 16 : 8;
                }
                return Shader.GetGlobalFloat(QualityId) > 1.5f ? 40
                     : Shader.GetGlobalFloat(QualityId) > .5f ? 24 : 12;
            }
        }

        #region Scene and pass wiring

        /// <summary>
        /// Stores the scene references and tries to build the ray material. If the shader or the
        /// formats are unavailable, rayMaterial stays null and the component never reports Ready.
        /// </summary>
        public void Initialize(Camera camera, Material cloudMaterial, Material skyMaterial, Renderer cloudProxy)
        {
            Eye = camera; original = cloudMaterial; sky = skyMaterial; proxy = cloudProxy;
            var shader = Resources.Load<Shader>("SkyRuinsCloudPipeline");
            // The upper and sea passes write color and metadata at the same time, hence the two
            // render targets. The half and full float checks match the formats that
            // CloudHistory.Allocate requests.
            if (shader && shader.isSupported && SystemInfo.supportedRenderTargetCount >= 2 &&
                SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormatUsage.Render) &&
                SystemInfo.IsFormatSupported(GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormatUsage.Render)) {
                rayMaterial = new Material(shader) { name = "Sky ruins sparse cloud radiance" };
            }
            // Binds black textures and zero ready flags so that shaders sampling the globals
            // before the first pass read nothing.
            Instance = this; ResetBuffers();
        }
        /// <summary>
        /// Bumping the epoch makes CanReuse reject both stored snapshots on their next comparison.
        /// </summary>
        public void InvalidateHistory() { historyEpoch++; LastUpperTemporalEligible = LastSeaTemporalEligible = false; }
        /// <summary>
        /// Subscribing here pairs with the unsubscribe in OnDisable. Instance is restored only
        /// after Initialize has set Eye.
        /// </summary>
        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            if (Eye) Instance = this;
        }
        /// <summary>
        /// Clears both ready flags for every camera that renders. The passes raise them only when
        /// they execute, so a camera that recorded nothing reads 0.
        /// </summary>
        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            Shader.SetGlobalFloat(UpperReadyId, 0f);
            Shader.SetGlobalFloat(SeaReadyId, 0f);
        }

        /// <summary>
        /// Only the assigned camera is handled, with no XR, a 2D target and a full viewport. Any
        /// other case records nothing and leaves the ready flags at 0.
        /// </summary>
        internal bool Supports(UniversalCameraData camera)
        {
            return Ready && !ForceFullResolution && camera.camera == Eye && !camera.xr.enabled &&
                   camera.cameraTargetDescriptor.dimension == TextureDimension.Tex2D &&
                   Eye.rect == new Rect(0f, 0f, 1f, 1f);
        }
        /// <summary>
        /// Packs a size with its reciprocals. For example, 640x360 gives (640, 360, 1/640, 1/360).
        /// LowDescriptor keeps both sizes at least 1, so the reciprocals stay finite.
        /// </summary>
        static Vector4 Size(int width, int height) => new Vector4(width, height, 1f / width, 1f / height);
        RenderTextureDescriptor LowDescriptor(RenderTextureDescriptor desc)
        {
            // A divisor of 1 becomes 2 and a divisor of 8 becomes 4.
            int s = Mathf.Clamp(RasterDivisor, 2, 4);
            // Ceiling division. With a divisor of 3, a width of 1920 gives 640 and 1921 gives 641,
            // so the low grid covers every full-resolution pixel.
            desc.width = Mathf.Max(1, (desc.width + s - 1) / s);
            desc.height = Mathf.Max(1, (desc.height + s - 1) / s);
            // Strips depth, MSAA, mips and dynamic scale so the low buffers are plain
            // single-sample render targets.
            desc.depthBufferBits = 0; desc.depthStencilFormat = GraphicsFormat.None; desc.msaaSamples = 1; desc.bindMS = false;
            desc.useMipMap = false; desc.autoGenerateMips = false; desc.useDynamicScale = false;
            desc.graphicsFormat = GraphicsFormat.R16G16B16A16_SFloat;
            return desc;
        }

        /// <summary>
        /// Records the camera pose, the frame and time, the shared cloud offsets and quality, and
        /// visibility, so the next frame can judge reuse. The matrix assumes a flipped target.
        /// SetDrawState recomputes it with the real flip before the snapshot is committed.
        /// </summary>
        Snapshot Capture(UniversalCameraData camera, int width, int height)
        {
            Matrix4x4 view = camera.GetViewMatrix(0);
            Matrix4x4 vp = GL.GetGPUProjectionMatrix(camera.GetProjectionMatrix(0), true) * view;
            return new Snapshot {
                vp = vp, inverseVP = vp.inverse, view = view, position = Eye.transform.position,
                rotation = Eye.transform.rotation, fov = Eye.fieldOfView, time = Time.unscaledTimeAsDouble,
                frame = Time.frameCount, epoch = historyEpoch, width = width, height = height,
                seaOffset = Shader.GetGlobalVector(SeaOffsetId),
                skyOffset = Shader.GetGlobalVector(SkyOffsetId),
                quality = Shader.GetGlobalFloat(QualityId), dim = Shader.GetGlobalFloat(DimId),
                sampleOptimization = SampleOptimizationEnabled,
                upperVisible = UpperVisible, seaVisible = SeaVisible,
            };
        }

        /// <summary>
        /// Reuse needs all of the following: the history was committed on the previous frame, the
        /// epoch and low size are unchanged, fov moved under 0.01, quality is identical, dim moved
        /// under 0.001, the optimization flag is the same, and at most 0.25 s has elapsed without
        /// time running backwards. The camera must also have moved at most 0.5 units and turned at
        /// most 7.5 degrees. A move of 0.6 units has a squared length of 0.36, which exceeds 0.25,
        /// so the history is rejected.
        /// </summary>
        bool CanReuse(CloudHistory history, Snapshot current, bool isSea)
        {
            var old = history.snapshot;
            if (!TemporalEnabled || history.lastFrame != current.frame - 1 || old.epoch != current.epoch ||
                old.width != current.width || old.height != current.height || Mathf.Abs(old.fov - current.fov) > .01f ||
                old.quality != current.quality || Mathf.Abs(old.dim - current.dim) > .001f ||
                old.sampleOptimization != current.sampleOptimization ||
                current.time - old.time > .25 || current.time < old.time ||
                (old.position - current.position).sqrMagnitude > .25f ||
                Quaternion.Angle(old.rotation, current.rotation) > 7.5f) return false;
            // The plane must be visible in both frames, and its offset must have shifted less than
            // 8 units, since the squared length has to stay under 64.
            return isSea
                ? old.seaVisible && current.seaVisible && (old.seaOffset - current.seaOffset).sqrMagnitude < 64f
                : old.upperVisible && current.upperVisible && (old.skyOffset - current.skyOffset).sqrMagnitude < 64f;
        }

        /// <summary>
        /// Records the upper march and publishes the per-frame state that RecordSea depends on. It
        /// records even when the upper plane is hidden, with the shader told not to render it.
        /// </summary>
        internal void RecordUpper(RenderGraph graph, ContextContainer frame)
        {
            var camera = frame.Get<UniversalCameraData>(); var resources = frame.Get<UniversalResourceData>();
            if (!Supports(camera) || !resources.cameraDepthTexture.IsValid()) return;
            var desc = camera.cameraTargetDescriptor; var low = LowDescriptor(desc);
            // Allocate reports true when any of the four handles was recreated, for example after
            // a resolution change. The epoch bump then blocks reuse for the sea history as well.
            if (upperHistory.Allocate(low)) InvalidateHistory();
            LastLowWidth = low.width; LastLowHeight = low.height;
            // Setting recorded marks this frame's state as filled for RecordSea.
            var state = frame.GetOrCreate<CloudFrame>();
            state.current = Capture(camera, low.width, low.height);
            state.full = Size(desc.width, desc.height); state.low = Size(low.width, low.height);
            state.recorded = true; state.upperVisible = UpperVisible;
            // Writes the slot opposite the committed one, so the pass reads last frame's data from
            // one slot while writing the other.
            int write = 1 - upperHistory.index;
            state.color = graph.ImportTexture(upperHistory.color[write]);
            state.depth = graph.ImportTexture(upperHistory.metadata[write]);
            var prevColor = graph.ImportTexture(upperHistory.color[upperHistory.index]);
            var prevMeta = graph.ImportTexture(upperHistory.metadata[upperHistory.index]);
            // Copies the current material settings before the pass is recorded.
            CopyAcceptedSettings();
            using (var builder = graph.AddRasterRenderPass<DrawData>("Sky ruins sparse upper cloud buffer", out var data, upperProfile)) {
                Fill(data, state, upperHistory, write, prevColor, prevMeta, false);
                data.camera = camera; data.cameraTarget = resources.activeColorTexture;
                builder.UseTexture(resources.cameraDepthTexture);
                builder.UseTexture(resources.activeColorTexture);
                builder.UseTexture(prevColor, AccessFlags.Read); builder.UseTexture(prevMeta, AccessFlags.Read);
                builder.SetRenderAttachment(state.color, 0, AccessFlags.WriteAll);
                builder.SetRenderAttachment(state.depth, 1, AccessFlags.WriteAll);
                // After the pass, the globals point at this frame's upper color and metadata for
                // later shaders.
                builder.SetGlobalTextureAfterPass(state.color, UpperTextureId);
                builder.SetGlobalTextureAfterPass(state.depth, DepthTextureId);
                // Required because the render function sets global shader properties.
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((DrawData d, RasterGraphContext context) => {
                    SetDrawState(context.cmd, d);
                    context.cmd.SetGlobalFloat(RenderUpperId, d.upperVisible ? 1f : 0f);
                    // Draws a fullscreen triangle with shader pass 0. No mesh is bound, so the
                    // vertex shader generates positions from the vertex index.
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material, 0, MeshTopology.Triangles, 3);
                    context.cmd.SetGlobalFloat(UpperReadyId, d.upperVisible ? 1f : 0f);
                    // Committing inside the render function switches the history slot only when
                    // the pass actually executes.
                    d.history.Commit(d.write, d.current);
                    d.owner.LastUpperFrame = Time.frameCount;
                    d.owner.LastUpperTemporalEligible = d.temporal;
                });
            }
            // Reconstruction runs only for a visible upper plane. Its pass rebinds UpperTextureId
            // to the reconstructed buffer.
            if (state.upperVisible) FilterRadiance(graph, low, state.color, state.depth, state.full, state.low, false, UpperTextureId);
        }

        /// <summary>
        /// Records the sea march, its optional reconstruction and a composite into the camera
        /// color. It depends on RecordUpper having run in the same frame.
        /// </summary>
        internal void RecordSea(RenderGraph graph, ContextContainer frame)
        {
            var camera = frame.Get<UniversalCameraData>(); var resources = frame.Get<UniversalResourceData>();
            if (!Supports(camera) || !SeaVisible || !resources.cameraDepthTexture.IsValid() ||
                !resources.activeColorTexture.IsValid()) return;
            var state = frame.GetOrCreate<CloudFrame>();
            // Without the upper recording, state.current, the sizes and the upper buffers for this
            // frame are missing.
            if (!state.recorded) return;
            var low = LowDescriptor(camera.cameraTargetDescriptor);
            // A reallocation here resets only the sea lastFrame, which fails CanReuse's
            // consecutive-frame test for the sea alone and leaves the epoch untouched.
            if (seaHistory.Allocate(low)) seaHistory.lastFrame = -1;
            int write = 1 - seaHistory.index;
            var cloud = graph.ImportTexture(seaHistory.color[write]);
            var meta = graph.ImportTexture(seaHistory.metadata[write]);
            var prevColor = graph.ImportTexture(seaHistory.color[seaHistory.index]);
            var prevMeta = graph.ImportTexture(seaHistory.metadata[seaHistory.index]);
            using (var builder = graph.AddRasterRenderPass<DrawData>("Sky ruins sparse cloud sea buffer", out var data, seaProfile)) {
                Fill(data, state, seaHistory, write, prevColor, prevMeta, true);
                data.camera = camera; data.cameraTarget = resources.activeColorTexture;
                builder.UseTexture(resources.cameraDepthTexture);
                builder.UseTexture(resources.activeColorTexture);
                // Declaring the upper buffers as reads orders this pass after the upper pass and
                // keeps those textures alive for it.
                builder.UseTexture(state.color, AccessFlags.Read); builder.UseTexture(state.depth, AccessFlags.Read);
                builder.UseTexture(prevColor, AccessFlags.Read); builder.UseTexture(prevMeta, AccessFlags.Read);
                builder.SetRenderAttachment(cloud, 0, AccessFlags.WriteAll);
                builder.SetRenderAttachment(meta, 1, AccessFlags.WriteAll);
                // Only the metadata is published here. Sea color reaches the globals through
                // reconstruction or the composite.
                builder.SetGlobalTextureAfterPass(meta, DepthTextureId);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((DrawData d, RasterGraphContext context) => {
                    SetDrawState(context.cmd, d);
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material, 1, MeshTopology.Triangles, 3);
                    d.history.Commit(d.write, d.current); d.owner.LastSeaTemporalEligible = d.temporal;
                    // Counts executed sea passes that reused history.
                    if (d.temporal) d.owner.LastTemporalSamplesFrames++;
                });
            }
            // Returns either the reconstructed sea or the raw low buffer when reconstruction is
            // skipped.
            var restored = FilterRadiance(graph, low, cloud, meta, state.full, state.low, true, SeaTextureId);
            using (var builder = graph.AddRasterRenderPass<DrawData>("Sky ruins depth-aware cloud sea composite", out var data, compositeProfile)) {
                data.owner = this; data.material = rayMaterial; data.full = state.full; data.low = state.low;
                data.sea = restored; data.depth = meta;
                builder.UseTexture(restored, AccessFlags.Read); builder.UseTexture(meta, AccessFlags.Read);
                builder.UseTexture(resources.cameraDepthTexture, AccessFlags.Read);
                // ReadWrite, because the composite blends the sea over the color already in the
                // camera target.
                builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.ReadWrite);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((DrawData d, RasterGraphContext context) => {
                    SetSizes(context.cmd, d.full, d.low);
                    context.cmd.SetGlobalFloat(StrictEdgesId, d.owner.StrictSilhouetteReconstruction ? 1f : 0f);
                    context.cmd.SetGlobalFloat(LightReconstructionId, d.owner.LightReconstructionEnabled ? 1f : 0f);
                    context.cmd.SetGlobalTexture(SeaTextureId, d.sea);
                    context.cmd.SetGlobalTexture(DepthTextureId, d.depth);
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material, 2, MeshTopology.Triangles, 3);
                    // The sea ready flag is raised only after the composite, not after the march.
                    context.cmd.SetGlobalFloat(SeaReadyId, 1f);
                    d.owner.LastSeaFrame = Time.frameCount;
                });
            }
        }

        /// <summary>
        /// Adds a reconstruction pass that rebuilds a low-grid buffer using its metadata, and
        /// returns the handle that later readers should use.
        /// </summary>
        TextureHandle FilterRadiance(RenderGraph graph, RenderTextureDescriptor desc,
            TextureHandle source, TextureHandle metadata, Vector4 full, Vector4 low, bool isSea, int globalId)
        {
            // Skipped when reconstruction is off, or when light reconstruction is off above
            // quality 1.5. The caller then receives the unfiltered source handle.
            if (!SpatialReconstructionEnabled || (!LightReconstructionEnabled && Shader.GetGlobalFloat(QualityId) > 1.5f)) return source;
            TextureHandle restored;
            if (isSea) {
                if (CapturePresentedRadiance) {
                    RenderingUtils.ReAllocateHandleIfNeeded(ref reconstructedSea, desc, FilterMode.Point, TextureWrapMode.Clamp, name: "Sky ruins captured reconstructed cloud sea");
                    restored = graph.ImportTexture(reconstructedSea);
                } else restored = UniversalRenderer.CreateRenderGraphTexture(graph, desc, "Sky ruins reconstructed cloud sea", false, FilterMode.Point, TextureWrapMode.Clamp);
            } else {
                // Kept persistent so PresentedUpperRadiance can still return it after the graph
                // has finished.
                RenderingUtils.ReAllocateHandleIfNeeded(ref reconstructedUpper, desc, FilterMode.Point, TextureWrapMode.Clamp, name: "Sky ruins reconstructed upper clouds");
                restored = graph.ImportTexture(reconstructedUpper);
            }
            using (var builder = graph.AddRasterRenderPass<DrawData>(isSea ? "Sky ruins low-grid sea reconstruction" : "Sky ruins low-grid upper reconstruction", out var data, filterProfile)) {
                data.owner = this; data.material = rayMaterial; data.full = full; data.low = low; data.isSea = isSea;
                data.historyColor = source; data.historyMetadata = metadata;
                builder.UseTexture(source, AccessFlags.Read); builder.UseTexture(metadata, AccessFlags.Read);
                builder.SetRenderAttachment(restored, 0, AccessFlags.WriteAll);
                // Rebinds the plane's global to the reconstructed result, overriding the raw
                // buffer published earlier.
                builder.SetGlobalTextureAfterPass(restored, globalId);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((DrawData d, RasterGraphContext context) => {
                    SetSizes(context.cmd, d.full, d.low);
                    context.cmd.SetGlobalTexture(FilterSourceId, d.historyColor);
                    context.cmd.SetGlobalTexture(FilterDepthId, d.historyMetadata);
                    context.cmd.SetGlobalFloat(FilterSeaId, d.isSea ? 1f : 0f);
                    context.cmd.SetGlobalFloat(LightReconstructionId, d.owner.LightReconstructionEnabled ? 1f : 0f);
                    // Shader pass 3 does the reconstruction, with its inputs bound through the
                    // filter globals set just above.
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material, 3, MeshTopology.Triangles, 3);
                });
            }
            return restored;
        }

        /// <summary>
        /// Collects the data shared by both march passes. Reuse is decided at record time. Snapshot
        /// is a struct, so previous is a copy that the later Commit does not change.
        /// </summary>
        void Fill(DrawData data, CloudFrame state, CloudHistory history, int write,
                  TextureHandle previousColor, TextureHandle previousMeta, bool isSea)
        {
            data.owner = this; data.material = rayMaterial; data.full = state.full; data.low = state.low;
            data.upperVisible = state.upperVisible; data.history = history; data.write = write;
            data.historyColor = previousColor; data.historyMetadata = previousMeta; data.current = state.current;
            data.previous = history.snapshot; data.temporal = CanReuse(history, state.current, isSea); data.isSea = isSea;
        }

        // Copies the cloud material's settings onto the ray material and applies the sample budget switch.
        void CopyAcceptedSettings()
        {
            if (!original) return;
            rayMaterial.SetVector(BudgetId, original.GetVector(BudgetId));
            // The optimized budget replaces the value copied just before it.
            if (SampleOptimizationEnabled) {
                rayMaterial.SetVector(BudgetId, new Vector4(64f, 32f, 20f, 0f));
            }
            rayMaterial.SetFloat(QuadratureId, original.GetFloat(QuadratureId));
            // Writes the optimization flag onto the source cloud material and the sky material
            // too, not only onto the ray material.
            original.SetFloat(OptimizationId, SampleOptimizationEnabled ? 1f : 0f);
            if (sky) sky.SetFloat(OptimizationId, SampleOptimizationEnabled ? 1f : 0f);
            rayMaterial.SetFloat(OptimizationId, SampleOptimizationEnabled ? 1f : 0f);
            rayMaterial.SetFloat(MistId, original.GetFloat(MistId));
        }
        static void SetSizes(RasterCommandBuffer cmd, Vector4 full, Vector4 low)
        { cmd.SetGlobalVector(FullSizeId, full); cmd.SetGlobalVector(LowSizeId, low); }
        /// <summary>
        /// Runs at execution time. It rebuilds the view-projection for the actual target
        /// orientation, so the snapshot committed afterwards carries the matrix this frame really
        /// used.
        /// </summary>
        static void SetDrawState(RasterCommandBuffer cmd, DrawData data)
        {
            var target = (RTHandle)data.cameraTarget;
            bool flip = data.camera.IsRenderTargetProjectionMatrixFlipped(target, null);
            data.current.vp = GL.GetGPUProjectionMatrix(data.camera.GetProjectionMatrix(0), flip) * data.current.view;
            data.current.inverseVP = data.current.vp.inverse;
            SetSizes(cmd, data.full, data.low);
            cmd.SetGlobalFloat(StrictEdgesId, data.owner.StrictSilhouetteReconstruction ? 1f : 0f);
            cmd.SetGlobalFloat(LightReconstructionId, data.owner.LightReconstructionEnabled ? 1f : 0f);
            // x is the reuse flag, y is the frame modulo 4 and z marks the sea. For example, frame
            // 10 gives y = 2.
            cmd.SetGlobalVector(TemporalId, new Vector4(data.temporal ? 1f : 0f, data.current.frame & 3, data.isSea ? 1f : 0f, 0f));
            cmd.SetGlobalMatrix(PreviousVPId, data.previous.vp); cmd.SetGlobalMatrix(PreviousInverseVPId, data.previous.inverseVP);
            cmd.SetGlobalMatrix(PreviousViewId, data.previous.view); cmd.SetGlobalVector(PreviousCameraId, data.previous.position);
            // Motion is the change in the plane's own offset since the stored snapshot.
            cmd.SetGlobalVector(HistoryMotionId, data.isSea ? data.current.seaOffset - data.previous.seaOffset : data.current.skyOffset - data.previous.skyOffset);
            cmd.SetGlobalTexture(HistoryColorId, data.historyColor); cmd.SetGlobalTexture(HistoryMetadataId, data.historyMetadata);
        }

        /// <summary>
        /// Puts the globals back into their neutral state: ready flags at 0 and black buffers.
        /// </summary>
        void ResetBuffers()
        {
            Shader.SetGlobalFloat(UpperReadyId, 0f); Shader.SetGlobalFloat(SeaReadyId, 0f);
            Shader.SetGlobalTexture(UpperTextureId, Texture2D.blackTexture);
            Shader.SetGlobalTexture(DepthTextureId, Texture2D.blackTexture);
            Shader.SetGlobalTexture(SeaTextureId, Texture2D.blackTexture);
        }

        /// <summary>
        /// Releases every handle and bumps the epoch, so re-enabling starts from fresh buffers with
        /// no reuse.
        /// </summary>
        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            if (Instance == this) Instance = null;
            reconstructedUpper?.Release(); reconstructedUpper = null;
            reconstructedSea?.Release(); reconstructedSea = null;
            upperHistory.Release(); seaHistory.Release(); InvalidateHistory();
            ResetBuffers();
        }
        /// <summary>
        /// Destroys only the material this component created. The cloud and sky materials were
        /// passed in from outside.
        /// </summary>
        void OnDestroy() { if (rayMaterial) Destroy(rayMaterial); }
        #endregion

        /// <summary>
        /// Double-buffered color and metadata history for one plane, together with the snapshot
        /// that describes the committed slot.
        /// </summary>
        sealed class CloudHistory
        {
            internal readonly string name;
            internal Snapshot snapshot;
            internal readonly RTHandle[] color = new RTHandle[2];
            internal readonly RTHandle[] metadata = new RTHandle[2];
            /// <summary>
            /// Names are built once so reallocation does not build new strings every frame.
            /// </summary>
            internal readonly string[] colorNames = new string[2];
            internal readonly string[] metadataNames = new string[2];
            /// <summary>
            /// Starting at 1 makes the first write go to slot 0.
            /// </summary>
            internal int index = 1;
            /// <summary>
            /// -1 marks that there is no committed history from the previous frame.
            /// </summary>
            internal int lastFrame = -1;

            internal CloudHistory(string name)
            {
                this.name = name;
                for (int i = 0; i < 2; i++) {
                    colorNames[i] = "Sky ruins " + name + " history color " + i;
                    metadataNames[i] = "Sky ruins " + name + " history metadata " + i;
                }
            }
            /// <summary>
            /// Both slots share the size from the descriptor, with half float color and full float
            /// metadata. The result is true if any handle was recreated, and in that case lastFrame
            /// is cleared.
            /// </summary>
            internal bool Allocate(RenderTextureDescriptor desc)
            {
                bool changed = false;
                for (int i = 0; i < 2; i++) {
                    desc.graphicsFormat = GraphicsFormat.R16G16B16A16_SFloat;
                    changed |= RenderingUtils.ReAllocateHandleIfNeeded(ref color[i], desc, FilterMode.Point, TextureWrapMode.Clamp, name: colorNames[i]);
                    desc.graphicsFormat = GraphicsFormat.R32G32B32A32_SFloat;
                    changed |= RenderingUtils.ReAllocateHandleIfNeeded(ref metadata[i], desc, FilterMode.Point, TextureWrapMode.Clamp, name: metadataNames[i]);
                }
                if (changed) lastFrame = -1;
                return changed;
            }
            /// <summary>
            /// Makes the written slot current and records the snapshot and frame that CanReuse
            /// checks next frame.
            /// </summary>
            internal void Commit(int write, Snapshot current) { index = write; snapshot = current; lastFrame = current.frame; }
            /// <summary>
            /// Returns the history to its constructed state with no handles.
            /// </summary>
            internal void Release()
            {
                for (int i = 0; i < 2; i++) {
                    color[i]?.Release(); metadata[i]?.Release();
                    color[i] = metadata[i] = null;
                }
                index = 1; lastFrame = -1; snapshot = default;
            }
        }

        /// <summary>
        /// Render function data shared by the march, reconstruction and composite passes. Each kind
        /// fills and reads only the fields it uses.
        /// </summary>
        sealed class DrawData
        {
            internal SkyRuinsCloudRendering owner;
            internal Material material;
            internal Vector4 full;
            internal Vector4 low;
            internal TextureHandle sea;
            internal TextureHandle depth;
            internal TextureHandle historyColor;
            internal TextureHandle historyMetadata;
            internal TextureHandle cameraTarget;
            internal UniversalCameraData camera;
            internal CloudHistory history;
            internal Snapshot current;
            internal Snapshot previous;
            internal int write;
            internal bool upperVisible;
            internal bool temporal;
            internal bool isSea;
        }

        /// <summary>
        /// Per-frame context item that hands the upper results, sizes and snapshot from RecordUpper
        /// to RecordSea.
        /// </summary>
        sealed class CloudFrame : ContextItem
        {
            internal TextureHandle color;
            internal TextureHandle depth;
            internal Vector4 full;
            internal Vector4 low;
            internal Snapshot current;
            internal bool recorded;
            internal bool upperVisible;

            /// <summary>
            /// Clears the state, including recorded, so stale data from an earlier use is not
            /// mistaken for this frame's upper recording.
            /// </summary>
            public override void Reset()
            {
                color = depth = TextureHandle.nullHandle;
                full = low = Vector4.zero;
                current = default;
                recorded = upperVisible = false;
            }
        }

        /// <summary>
        /// Camera pose, settings and visibility at capture time. Because it is a value type, every
        /// assignment makes an independent copy.
        /// </summary>
        struct Snapshot
        {
            internal Matrix4x4 vp;
            internal Matrix4x4 inverseVP;
            internal Matrix4x4 view;
            internal Vector3 position;
            internal Vector3 seaOffset;
            internal Vector3 skyOffset;
            internal Quaternion rotation;
            internal double time;
            internal float fov;
            internal float quality;
            internal float dim;
            internal int frame;
            internal int epoch;
            internal int width;
            internal int height;
            internal bool upperVisible;
            internal bool seaVisible;
            internal bool sampleOptimization;
        }
    }
}
