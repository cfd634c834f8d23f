// Stand-in for Unity's render graph API (not the real engine): passes can be declared, but no graph is executed here, so their render
// functions never run.
using System;

namespace UnityEngine.Rendering.RenderGraphModule
{
    /// <summary>
    /// Declares render graph passes and textures but never runs them: builders ignore every setting
    /// and render function, and textures are handles around real render textures.
    /// </summary>
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = Write | Discard, ReadWrite = Read | Write }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    /// <summary>A texture known to the graph: an imported handle or a graph-made one.</summary>
    public struct TextureHandle
    {
        internal RTHandle m_Handle;
        internal bool m_Valid;

        internal TextureHandle(RTHandle handle) { m_Handle = handle; m_Valid = true; }

        public static TextureHandle nullHandle => default;
        public bool IsValid() => m_Valid;

        public static implicit operator RenderTargetIdentifier(TextureHandle texture) => texture.m_Handle;
        public static implicit operator RTHandle(TextureHandle texture) => texture.m_Handle;
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    /// <summary>What a raster pass's render function gets.</summary>
    public struct RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; internal set; }
    }

    /// <summary>Commands of a raster pass: global values are set as the GPU would see them; draws do nothing.</summary>
    public class RasterCommandBuffer
    {
        /// <summary>
        /// Sets the global value immediately through Shader, whereas Unity's raster command buffer
        /// records it for when the pass executes.
        /// </summary>
        public void SetGlobalFloat(int nameID, float value) => Shader.SetGlobalFloat(nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Shader.SetGlobalVector(nameID, value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Shader.SetGlobalMatrix(nameID, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Shader.SetGlobalTexture(nameID, value.texture);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which records the draw into the pass.
        /// </summary>
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { }
    }

    /// <summary>Collects passes; the stand-in has no renderer that would compile and execute them.</summary>
    public class RenderGraph
    {
        sealed class Builder : IRasterRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void AllowPassCulling(bool value) { }
            public void AllowGlobalStateModification(bool value) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId) { }
            /// <summary>
            /// The render function is dropped, so it never runs; Unity keeps it and calls it when
            /// the graph executes.
            /// </summary>
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData, ProfilingSampler sampler) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new() =>
            AddRasterRenderPass(passName, out passData, null);

        public TextureHandle ImportTexture(RTHandle rt) => rt == null ? TextureHandle.nullHandle : new TextureHandle(rt);
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        public struct BlitMaterialParameters
        {
            public TextureHandle source;
            public TextureHandle destination;
            public Material material;
            public int shaderPass;

            public BlitMaterialParameters(TextureHandle source, TextureHandle destination, Material material, int shaderPass)
            {
                this.source = source; this.destination = destination; this.material = material; this.shaderPass = shaderPass;
            }
        }

        /// <summary>Declares a material blit pass (never executed here).</summary>
        public static void AddBlitPass(RenderGraph graph, BlitMaterialParameters blitParameters, string passName = "Blit Pass Utility w. Material")
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            using (graph.AddRasterRenderPass(passName, out BlitPassData data)) { data.parameters = blitParameters; }
        }

        sealed class BlitPassData { public BlitMaterialParameters parameters; }
    }
}
