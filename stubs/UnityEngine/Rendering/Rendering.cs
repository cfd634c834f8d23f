// Stand-in for Unity's UnityEngine.Rendering and UnityEngine.Experimental.Rendering types (not the real engine): render pipeline hooks that never
// fire (no camera draws), real RTHandle allocation, volume profiles as plain data.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52,
        D16_UNorm = 90, D24_UNorm_S8_UInt = 92, D32_SFloat_S8_UInt = 94
    }

    [Flags]
    public enum GraphicsFormatUsage { None = 0, Sample = 1, Render = 16 }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }

    /// <summary>The per-camera render context; nothing is submitted here.</summary>
    public struct ScriptableRenderContext { }

    /// <summary>Camera render callbacks. No camera renders in the stand-in, so they are never raised.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public abstract class RenderPipeline
    {
        /// <summary>Only single-camera requests are known.</summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) =>
            camera && data is Universal.UniversalRenderPipeline.SingleCameraRequest;

        /// <summary>The camera draws nothing here, so the request leaves its destination as it was.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset s_Pipeline;

        /// <summary>The project's Universal Render Pipeline asset (it lists no renderer data here).</summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (!s_Pipeline) s_Pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                return s_Pipeline;
            }
        }
    }

    /// <summary>Per-frame data that render passes share, one item per type.</summary>
    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!m_Items.TryGetValue(typeof(T), out ContextItem item))
                throw new InvalidOperationException("Type " + typeof(T).FullName + " has not been created yet.");
            return (T)item;
        }

        public T GetOrCreate<T>() where T : ContextItem, new()
        {
            if (!m_Items.TryGetValue(typeof(T), out ContextItem item)) m_Items[typeof(T)] = item = new T();
            return (T)item;
        }
    }

    public abstract class ContextItem
    {
        public abstract void Reset();
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { }
    }

    /// <summary>Names a render target (here: a texture).</summary>
    public struct RenderTargetIdentifier
    {
        internal readonly Texture texture;
        public RenderTargetIdentifier(Texture tex) { texture = tex; }
    }

    /// <summary>A render texture handle, as URP allocates them.</summary>
    public class RTHandle
    {
        internal RenderTexture m_RT;
        internal RTHandle(RenderTexture rt) { m_RT = rt; name = rt ? rt.name : ""; }

        public RenderTexture rt => m_RT;
        public string name { get; internal set; }

        public void Release()
        {
            if (m_RT) { m_RT.Release(); Object.DestroyImmediate(m_RT); }
            m_RT = null;
        }

        public static implicit operator Texture(RTHandle handle) => handle?.m_RT;
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => new RenderTargetIdentifier(handle?.m_RT);
    }

    // ---- volumes ----

    /// <summary>Post-processing settings in a scene. Nothing is post-processed here; the settings are kept.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T (one per type); overrides marks all its parameters as overridden.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            T component = CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
    }

    public class VolumeComponent : ScriptableObject
    {
        /// <summary>The component's parameter fields, in declaration order.</summary>
        IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (FieldInfo info in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (info.GetValue(this) is VolumeParameter p) yield return p;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }

        /// <summary>Sets the value and marks it as overridden.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
}
