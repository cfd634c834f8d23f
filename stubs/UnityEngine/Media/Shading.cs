// Stand-in for Unity's Shader, Material, MaterialPropertyBlock and ComputeShader (not the real engine): properties and keywords are real stores;
// no shader code runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Named values keyed by Shader.PropertyToID.</summary>
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public int Count => m_Values.Count;
        public void Set(int id, object value) => m_Values[id] = value;
        public bool Has(int id) => m_Values.ContainsKey(id);
        public void Clear() => m_Values.Clear();
        public IEnumerable<KeyValuePair<int, object>> All => m_Values;

        public float GetFloat(int id) => m_Values.TryGetValue(id, out object v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public int GetInt(int id) => m_Values.TryGetValue(id, out object v) ? v is int i ? i : v is float f ? (int)f : 0 : 0;
        public Color GetColor(int id) => m_Values.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Vector4 GetVector(int id) => m_Values.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Matrix4x4 GetMatrix(int id) => m_Values.TryGetValue(id, out object v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
        public Texture GetTexture(int id) => m_Values.TryGetValue(id, out object v) ? v as Texture : null;
        public float[] GetFloatArray(int id) => m_Values.TryGetValue(id, out object v) ? v as float[] : null;
        public Vector4[] GetVectorArray(int id) => m_Values.TryGetValue(id, out object v) ? v as Vector4[] : null;

        public void CopyFrom(PropertyStore other)
        {
            m_Values.Clear();
            foreach (var pair in other.m_Values) m_Values[pair.Key] = pair.Value is Array a ? a.Clone() : pair.Value;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly PropertyStore s_Globals = new PropertyStore();
        static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();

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

        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public int renderQueue => 2000;
        public int passCount => 1;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_Ids)
            {
                if (s_Ids.TryGetValue(name, out int id)) return id;
                id = s_Names.Count + 1;
                s_Ids[name] = id;
                s_Names.Add(name);
                return id;
            }
        }
        internal static string IDToName(int id) { lock (s_Ids) return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : null; }

        public static void SetGlobalFloat(string name, float value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalInt(string name, int value) => s_Globals.Set(PropertyToID(name), (float)value);
        public static void SetGlobalInt(int nameID, int value) => s_Globals.Set(nameID, (float)value);
        public static void SetGlobalInteger(string name, int value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalInteger(int nameID, int value) => s_Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);
        public static void SetGlobalFloatArray(string name, float[] values) => s_Globals.Set(PropertyToID(name), (float[])values?.Clone());
        public static void SetGlobalFloatArray(int nameID, float[] values) => s_Globals.Set(nameID, (float[])values?.Clone());
        public static void SetGlobalVectorArray(string name, Vector4[] values) => s_Globals.Set(PropertyToID(name), (Vector4[])values?.Clone());
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_Globals.Set(nameID, (Vector4[])values?.Clone());

        public static float GetGlobalFloat(string name) => s_Globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_Globals.GetFloat(nameID);
        public static int GetGlobalInt(string name) => (int)s_Globals.GetFloat(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => (int)s_Globals.GetFloat(nameID);
        public static int GetGlobalInteger(string name) => s_Globals.GetInt(PropertyToID(name));
        public static int GetGlobalInteger(int nameID) => s_Globals.GetInt(nameID);
        public static Color GetGlobalColor(string name) => s_Globals.GetColor(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => s_Globals.GetColor(nameID);
        public static Vector4 GetGlobalVector(string name) => s_Globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.GetVector(nameID);
        public static Matrix4x4 GetGlobalMatrix(string name) => s_Globals.GetMatrix(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(int nameID) => s_Globals.GetMatrix(nameID);
        public static Texture GetGlobalTexture(string name) => s_Globals.GetTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => s_Globals.GetTexture(nameID);
        public static float[] GetGlobalFloatArray(string name) => s_Globals.GetFloatArray(PropertyToID(name));
        public static Vector4[] GetGlobalVectorArray(string name) => s_Globals.GetVectorArray(PropertyToID(name));

        public static void EnableKeyword(string keyword) => s_GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_GlobalKeywords.Contains(keyword);
        public static void WarmupAllShaders() { }

        public int FindPropertyIndex(string propertyName) => -1;
        public int FindPassTagValue(int passIndex, int tagName) => 0;
    }

    public class Material : Object
    {
        Shader m_Shader;
        readonly PropertyStore m_Properties = new PropertyStore();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;
        static readonly int s_Color = Shader.PropertyToID("_Color"), s_BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex"), s_BaseMap = Shader.PropertyToID("_BaseMap");

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            m_Shader = shader;
            m_Name = "";
        }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            m_Name = source.m_Name;
            CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get => m_Shader; set { if (!(value is null)) m_Shader = value; } }
        /// <summary>The queue set on the material, or the shader's own (-1 = use the shader's).</summary>
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public int rawRenderQueue => m_RenderQueue;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount => m_Shader ? m_Shader.passCount : 0;

        public Color color
        {
            get => m_Properties.Has(s_BaseColor) && !m_Properties.Has(s_Color) ? m_Properties.GetColor(s_BaseColor) : m_Properties.Has(s_Color) ? m_Properties.GetColor(s_Color) : Color.white;
            set => m_Properties.Set(s_Color, value);
        }
        public Texture mainTexture
        {
            get => m_Properties.Has(s_MainTex) ? m_Properties.GetTexture(s_MainTex) : m_Properties.GetTexture(s_BaseMap);
            set => m_Properties.Set(s_MainTex, value);
        }
        public Vector2 mainTextureScale { get => GetTextureScale(s_MainTex); set => SetTextureScale(s_MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(s_MainTex); set => SetTextureOffset(s_MainTex, value); }

        /// <summary>True when the property has a value on this material (the shader's declarations are not known here).</summary>
        public bool HasProperty(string name) => m_Properties.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Properties.Has(nameID);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int nameID) => HasProperty(nameID);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasTexture(int nameID) => HasProperty(nameID);

        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetInt(string name, int value) => m_Properties.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => m_Properties.Set(nameID, (float)value);
        public void SetInteger(string name, int value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => m_Properties.Set(nameID, value);
        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public void SetFloatArray(string name, float[] values) => m_Properties.Set(Shader.PropertyToID(name), (float[])values?.Clone());
        public void SetFloatArray(int nameID, float[] values) => m_Properties.Set(nameID, (float[])values?.Clone());
        public void SetVectorArray(string name, Vector4[] values) => m_Properties.Set(Shader.PropertyToID(name), (Vector4[])values?.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Properties.Set(nameID, (Vector4[])values?.Clone());

        public float GetFloat(string name) => m_Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.GetFloat(nameID);
        public int GetInt(string name) => (int)m_Properties.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)m_Properties.GetFloat(nameID);
        public int GetInteger(string name) => m_Properties.GetInt(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => m_Properties.GetInt(nameID);
        public Color GetColor(string name) => m_Properties.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.GetColor(nameID);
        public Vector4 GetVector(string name) => m_Properties.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.GetVector(nameID);
        public Matrix4x4 GetMatrix(string name) => m_Properties.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => m_Properties.GetMatrix(nameID);
        public Texture GetTexture(string name) => m_Properties.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Properties.GetTexture(nameID);
        public float[] GetFloatArray(string name) => m_Properties.GetFloatArray(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(string name) => m_Properties.GetVectorArray(Shader.PropertyToID(name));

        static int ScaleOffsetId(int textureId) => Shader.PropertyToID(Shader.IDToName(textureId) + "_ST");
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) { Vector4 st = GetST(nameID); m_Properties.Set(ScaleOffsetId(nameID), new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) { Vector4 st = GetST(nameID); m_Properties.Set(ScaleOffsetId(nameID), new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { Vector4 st = GetST(nameID); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { Vector4 st = GetST(nameID); return new Vector2(st.z, st.w); }
        Vector4 GetST(int textureId)
        {
            int id = ScaleOffsetId(textureId);
            return m_Properties.Has(id) ? m_Properties.GetVector(id) : new Vector4(1, 1, 0, 0);
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetKeyword(string keyword, bool value) { if (value) EnableKeyword(keyword); else DisableKeyword(keyword); }
        public string[] shaderKeywords
        {
            get { var k = new string[m_Keywords.Count]; m_Keywords.CopyTo(k); Array.Sort(k, StringComparer.Ordinal); return k; }
            set { m_Keywords.Clear(); if (value != null) foreach (string k in value) m_Keywords.Add(k); }
        }

        /// <summary>Pass lookup needs the shader's code, which is not known here: no pass is found.</summary>
        public int FindPass(string passName) => -1;
        public string GetPassName(int pass) => "";
        public void SetPass(int pass) { }
        public bool SetPass(int pass, bool ignored) => true;
        public void SetShaderPassEnabled(string passName, bool enabled) { m_DisabledPasses.Remove(passName); if (!enabled) m_DisabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !m_DisabledPasses.Contains(passName);
        readonly HashSet<string> m_DisabledPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat is null) throw new ArgumentNullException(nameof(mat));
            m_Properties.CopyFrom(mat.m_Properties);
            m_Keywords.Clear();
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
        }

        public void Lerp(Material start, Material end, float t)
        {
            foreach (var pair in start.m_Properties.All)
            {
                if (!end.m_Properties.Has(pair.Key)) continue;
                if (pair.Value is float a) m_Properties.Set(pair.Key, Mathf.Lerp(a, end.m_Properties.GetFloat(pair.Key), t));
                else if (pair.Value is Color c) m_Properties.Set(pair.Key, Color.Lerp(c, end.m_Properties.GetColor(pair.Key), t));
                else if (pair.Value is Vector4 v) m_Properties.Set(pair.Key, Vector4.Lerp(v, end.m_Properties.GetVector(pair.Key), t));
            }
        }

        internal override Object CloneObject() => new Material(this);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore m_Properties = new PropertyStore();

        public MaterialPropertyBlock() { }
        public bool isEmpty => m_Properties.Count == 0;
        public void Clear() => m_Properties.Clear();

        public void SetFloat(string name, float value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);
        public void SetInt(string name, int value) => m_Properties.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => m_Properties.Set(nameID, (float)value);
        public void SetColor(string name, Color value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
        public void SetFloatArray(int nameID, float[] values) => m_Properties.Set(nameID, (float[])values?.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Properties.Set(nameID, (Vector4[])values?.Clone());

        public float GetFloat(string name) => m_Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Properties.GetFloat(nameID);
        public int GetInt(int nameID) => (int)m_Properties.GetFloat(nameID);
        public Color GetColor(string name) => m_Properties.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Properties.GetColor(nameID);
        public Vector4 GetVector(string name) => m_Properties.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Properties.GetVector(nameID);
        public Matrix4x4 GetMatrix(int nameID) => m_Properties.GetMatrix(nameID);
        public Texture GetTexture(string name) => m_Properties.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Properties.GetTexture(nameID);
        public bool HasProperty(string name) => m_Properties.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Properties.Has(nameID);
    }

    /// <summary>Compute kernels cannot run here: kernels and parameters are recorded, Dispatch does nothing.</summary>
    public sealed class ComputeShader : Object
    {
        readonly List<string> m_Kernels = new List<string>();
        readonly PropertyStore m_Properties = new PropertyStore();
        readonly Dictionary<(int, int), Texture> m_Textures = new Dictionary<(int, int), Texture>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        internal ComputeShader(string name) { m_Name = name ?? ""; }

        public int FindKernel(string name)
        {
            int index = m_Kernels.IndexOf(name);
            if (index >= 0) return index;
            m_Kernels.Add(name);
            return m_Kernels.Count - 1;
        }
        public bool HasKernel(string name) => m_Kernels.Contains(name);
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 8; y = 8; z = 1; }

        public void SetFloat(string name, float val) => m_Properties.Set(Shader.PropertyToID(name), val);
        public void SetFloat(int nameID, float val) => m_Properties.Set(nameID, val);
        public void SetInt(string name, int val) => m_Properties.Set(Shader.PropertyToID(name), val);
        public void SetInt(int nameID, int val) => m_Properties.Set(nameID, val);
        public void SetBool(string name, bool val) => m_Properties.Set(Shader.PropertyToID(name), val ? 1 : 0);
        public void SetVector(string name, Vector4 val) => m_Properties.Set(Shader.PropertyToID(name), val);
        public void SetVector(int nameID, Vector4 val) => m_Properties.Set(nameID, val);
        public void SetMatrix(string name, Matrix4x4 val) => m_Properties.Set(Shader.PropertyToID(name), val);
        public void SetTexture(int kernelIndex, string name, Texture texture) => m_Textures[(kernelIndex, Shader.PropertyToID(name))] = texture;
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => m_Textures[(kernelIndex, nameID)] = texture;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (kernelIndex < 0 || kernelIndex >= m_Kernels.Count) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
        }
    }
}
