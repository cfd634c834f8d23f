// Stand-in for Unity's Shader, Material, MaterialPropertyBlock and ComputeShader (not the real engine): properties are real stores;
// no shader code runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Named values keyed by Shader.PropertyToID.</summary>
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void Set(int id, object value) => m_Values[id] = value;
        public bool Has(int id) => m_Values.ContainsKey(id);
        public float GetFloat(int id) => m_Values.TryGetValue(id, out object v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public Color GetColor(int id) => m_Values.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Vector4 GetVector(int id) => m_Values.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Texture GetTexture(int id) => m_Values.TryGetValue(id, out object v) ? v as Texture : null;

        public void CopyFrom(PropertyStore other)
        {
            m_Values.Clear();
            foreach (var pair in other.m_Values) m_Values[pair.Key] = pair.Value;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly PropertyStore s_Globals = new PropertyStore();

        Shader(string name) { m_Name = name; }

        /// <summary>The shader of that name; every name is known here (the shader code itself is not run).</summary>
        public static Shader Find(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!s_Shaders.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader(name);
                s_Shaders[name] = shader;
            }
            return shader;
        }

        /// <summary>
        /// Always true here; Unity gives false when the shader cannot run on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);

        public static float GetGlobalFloat(string name) => s_Globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_Globals.GetFloat(nameID);
        public static Color GetGlobalColor(string name) => s_Globals.GetColor(PropertyToID(name));
        public static Vector4 GetGlobalVector(string name) => s_Globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.GetVector(nameID);
        public static Texture GetGlobalTexture(string name) => s_Globals.GetTexture(PropertyToID(name));
        internal static Texture GetGlobalTexture(int nameID) => s_Globals.GetTexture(nameID);
    }

    public class Material : Object
    {
        readonly PropertyStore m_Properties = new PropertyStore();
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            this.shader = shader;
            m_Name = "";
        }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            m_Name = source.m_Name;
            m_Properties.CopyFrom(source.m_Properties);
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        /// <summary>Geometry queue unless set (shader tags are not read here).</summary>
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public Texture mainTexture
        {
            get => m_Properties.GetTexture(s_MainTex);
            set => m_Properties.Set(s_MainTex, value);
        }

        /// <summary>True when the property has a value on this material (the shader's declarations are not known here).</summary>
        public bool HasProperty(string name) => m_Properties.Has(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(string name, Vector4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);

        public float GetFloat(string name) => m_Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.GetFloat(nameID);
        public Color GetColor(string name) => m_Properties.GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.GetVector(nameID);
        public Texture GetTexture(string name) => m_Properties.GetTexture(Shader.PropertyToID(name));

        /// <summary>Pass lookup needs the shader's code, which is not known here: no pass is found.</summary>
        public int FindPass(string passName) => -1;

        internal override Object CloneObject() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore m_Properties = new PropertyStore();

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
    }

    /// <summary>Compute kernels cannot run here: kernels and parameters are recorded, Dispatch does nothing.</summary>
    public sealed class ComputeShader : Object
    {
        readonly List<string> m_Kernels = new List<string>();
        readonly PropertyStore m_Properties = new PropertyStore();

        internal ComputeShader(string name) { m_Name = name ?? ""; }

        /// <summary>
        /// Any name gives a kernel here: an unknown name is added at the next index, so the first
        /// new name gets 0. Unity throws when the shader has no kernel of that name.
        /// </summary>
        public int FindKernel(string name)
        {
            int index = m_Kernels.IndexOf(name);
            if (index >= 0) return index;
            m_Kernels.Add(name);
            return m_Kernels.Count - 1;
        }

        public void SetFloat(string name, float val) => m_Properties.Set(Shader.PropertyToID(name), val);
        public void SetInt(string name, int val) => m_Properties.Set(Shader.PropertyToID(name), val);
        public void SetTexture(int kernelIndex, string name, Texture texture) => m_Properties.Set(Shader.PropertyToID(kernelIndex + ":" + name), texture);

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (kernelIndex < 0 || kernelIndex >= m_Kernels.Count) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
        }

        internal override Object CloneObject()
        {
            var copy = new ComputeShader(m_Name);
            copy.m_Kernels.AddRange(m_Kernels);
            copy.m_Properties.CopyFrom(m_Properties);
            return copy;
        }
    }
}
