// Stand-in for Unity's scene renderers, lights, particles and render settings (not the real engine): their settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>The mesh-space box of what this renderer draws.</summary>
        internal virtual Bounds LocalBounds() => default;

        /// <summary>World-space box around the renderer's local bounds under its transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock();
            m_Block.m_Properties.CopyFrom(properties.m_Properties);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = Array.Empty<Vector3>();

        public int positionCount
        {
            get => m_Positions.Length;
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds!");
            m_Positions[index] = position;
        }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        /// <summary>
        /// Positions are taken as local here even when useWorldSpace is true, so bounds moves them
        /// by the renderer's transform. In Unity, world-space positions are not moved by the
        /// transform, and the bounds cover them where they are.
        /// </summary>
        internal override Bounds LocalBounds()
        {
            if (m_Positions.Length == 0) return default;
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (Vector3 p in m_Positions) b.Encapsulate(p);
            return b;
        }
    }

    /// <summary>Nothing is drawn here: the trail keeps its settings only.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = .1f;
        /// <summary>
        /// Clear has an empty body here because no trail points are kept; in Unity it removes the
        /// trail's points. With no LocalBounds override, bounds here is a zero-size box at the
        /// transform's position, whereas Unity's covers the trail.
        /// </summary>
        public void Clear() { }
    }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    /// <summary>Particles are not simulated here: the system keeps its settings and its play state and time.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_Space; set => m_System.m_Space = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }
            public MinMaxCurve rateOverTime { get => m_System.m_Rate; set => m_System.m_Rate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }
            public ParticleSystemShapeType shapeType { get => m_System.m_Shape; set => m_System.m_Shape = value; }
            public Vector3 scale { get => m_System.m_ShapeScale; set => m_System.m_ShapeScale = value; }
        }

        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_Rate = 10f;
        MinMaxGradient m_StartColor = Color.white;
        int m_MaxParticles = 1000;
        ParticleSystemSimulationSpace m_Space;
        ParticleSystemShapeType m_Shape = ParticleSystemShapeType.Cone;
        Vector3 m_ShapeScale = Vector3.one;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool isPlaying { get; private set; }
        public float time { get; private set; }

        /// <summary>
        /// Play only sets isPlaying here, and time is not advanced afterwards; it keeps the value
        /// Simulate last gave it. In Unity, time grows while the system plays.
        /// </summary>
        public void Play() { isPlaying = true; }
        /// <summary>Fast-forwards the system to time t from its start; it is left paused, as in Unity.</summary>
        public void Simulate(float t)
        {
            time = t;
            isPlaying = false;
        }
    }

    /// <summary>
    /// With no LocalBounds override, bounds here is a zero-size box at the transform's position,
    /// unlike Unity, where it covers the particles being drawn.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer { }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    /// <summary>No physics runs here; the game only removes the colliders of primitives.</summary>
    public class Collider : Component { }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(.212f, .227f, .259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(.114f, .125f, .133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(.047f, .043f, .035f, 1f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1f);
        public static float fogDensity { get; set; } = .01f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public struct FrameTiming
    {
        /// <summary>Milliseconds.</summary>
        public double cpuFrameTime;
        /// <summary>Milliseconds; 0 here, where no GPU timer exists.</summary>
        public double gpuFrameTime;
        /// <summary>Stopwatch ticks at the start of the frame.</summary>
        public ulong frameStartTimestamp;
    }

    /// <summary>Timings of the frames the loop has finished: how long each took on the CPU (wall time between frame starts).</summary>
    public static class FrameTimingManager
    {
        static readonly List<FrameTiming> s_Captured = new List<FrameTiming>();
        static int s_LastFrame = -1;

        /// <summary>Records the frame before the current one (the latest that has finished).</summary>
        public static void CaptureFrameTimings()
        {
            if (Time.frameCount == s_LastFrame || Time.frameCount < 1) return;
            s_LastFrame = Time.frameCount;
            double delta = Time.unscaledDeltaTime, start = Time.unscaledTimeAsDouble - delta;
            if (delta <= 0) return;
            s_Captured.Add(new FrameTiming
            {
                cpuFrameTime = delta * 1000.0,
                gpuFrameTime = 0,
                frameStartTimestamp = (ulong)Math.Max(0, start * Stopwatch.Frequency),
            });
            if (s_Captured.Count > 64) s_Captured.RemoveAt(0);
        }

        /// <summary>Copies up to numFrames of the latest captured timings, newest first; returns how many were copied.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (timings == null) return (uint)s_Captured.Count;
            int n = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)s_Captured.Count);
            for (int i = 0; i < n; i++) timings[i] = s_Captured[s_Captured.Count - 1 - i];
            return (uint)n;
        }
    }
}
