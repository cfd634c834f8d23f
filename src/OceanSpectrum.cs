/*
 * Builds two tiled ocean-wave height fields on the GPU and publishes them as global shader
 * textures. The constructor fills one random starting spectrum per band on the CPU, and it leaves
 * the object inert when compute shaders or float render textures are unavailable. Each Tick, for
 * every band, runs four kernels in order: evolve the spectrum, run a ping-pong series of Inverse
 * passes, build displacement, then derive normals. Dispose releases the GPU resources and clears
 * the `_OceanSpectral` flag that Tick sets.
 */
using System;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// Synthesizes two wind-wave bands on the GPU and publishes their displacement
    /// and normal maps as global shader textures.
    /// </summary>
    public sealed class OceanSpectrum : IDisposable
    {
        private const int Size = 256;
        private readonly ComputeShader shader;
        private readonly Band[] bands;
        private readonly int evolve;
        private readonly int inverse;
        private readonly int surface;
        private readonly int normals;

        public bool Supported => shader != null;
        public RenderTexture Displacement => bands?[0].displacement;
        public RenderTexture DetailNormals => bands?[1].normal;

        public OceanSpectrum()
        {
            if (!SystemInfo.supportsComputeShaders ||
                !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)) return;
            // Instantiating gives this object its own copy of the shader, so the parameters set
            // here stay separate from the loaded asset, and Dispose can destroy the copy.
            shader = UnityEngine.Object.Instantiate(Resources.Load<ComputeShader>("OceanSpectrum"));
            evolve = shader.FindKernel("Evolve");
            inverse = shader.FindKernel("Inverse");
            surface = shader.FindKernel("Surface");
            normals = shader.FindKernel("Normals");
            bands = new[]
            {
                Create(96f, 0.22f, 3.8f, 81),
                Create(13f, 0.022f, 0.6f, 413),
            };
            // Running Tick at time zero fills the displacement and normal textures and sets the
            // globals before the first frame reads them.
            Tick(0f);
        }

        private static RenderTexture Buffer(string name, bool mips = false)
        {
            var texture = new RenderTexture(Size, Size, 0, RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear)
            {
                name = name, enableRandomWrite = true
            };
            // Repeat wrapping lets the 256×256 result tile across the surface; only the two output
            // textures get mips and trilinear filtering, and Tick regenerates those mips by hand
            // because autoGenerateMips is off.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = mips ? FilterMode.Trilinear : FilterMode.Point;
            texture.useMipMap = mips;
            texture.autoGenerateMips = false;
            texture.anisoLevel = mips ? 8 : 0;
            texture.Create();
            return texture;
        }

        private static Band Create(float length, float rms, float shortest, int seed)
        {
            var band = new Band {length = length};
            var random = new System.Random(seed);
            var data = new Color[Size * Size];
            double energy = 0.0;
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // The grid is centred at index 128, so x=129, y=128 with length 96 gives k =
                // (2π/96, 0) ≈ (0.0654, 0).
                Vector2 k = new Vector2(x - 128, y - 128) * (2f * Mathf.PI / length);
                float kl = k.magnitude;
                // The centre texel (k = 0) is skipped and keeps its default all-zero colour, which
                // avoids dividing by zero in the kl⁴ term.
                if (kl < 1e-4f) continue;
                float align = Vector2.Dot(k / kl, new Vector2(0.82f, 0.57f));
                // The exponential term suppresses the smallest wavenumbers, 1/kl⁴ makes longer
                // waves carry more energy, and the squared dot product weights waves aligned with
                // one fixed direction while keeping a floor of 0.16 for the rest.
                float spectrum = Mathf.Exp(-1f / (kl * kl * 144f)) * (0.16f + 0.84f * align * align) /
                    Mathf.Pow(kl, 4f);
                // A larger `shortest` damps high wavenumbers harder, which is 3.8 for the long
                // band and 0.6 for the short band.
                spectrum *= Mathf.Exp(-kl * kl * shortest * shortest * 0.015f);
                // Only the 13-unit band meets this test, and it also loses its lowest wavenumbers
                // so that it adds detail on top of the long band.
                if (length < 20f) spectrum *= 1f - Mathf.Exp(-kl * kl * 0.32f);

                // A Rayleigh-distributed radius (u1) with a uniform phase gives each texel a
                // complex Gaussian amplitude scaled by the spectrum.
                float u1 = Mathf.Sqrt(-2f * Mathf.Log(Mathf.Max(1e-6f, (float)random.NextDouble())));
                float theta = (float)random.NextDouble() * Mathf.PI * 2f;
                float mag = Mathf.Sqrt(spectrum * 0.5f) * u1;
                Color c = new Color(Mathf.Cos(theta) * mag, Mathf.Sin(theta) * mag, 0f, 0f);
                data[y * Size + x] = c;
                energy += 2f * (c.r * c.r + c.g * c.g);
            }

            // Rescaling makes the total 2·Σ(r²+g²) equal rms², so the long band ends with an RMS
            // of 0.22 and the short band with an RMS of 0.022, whatever the raw sum was.
            float scale = rms / (float)Math.Sqrt(energy);
            for (int i = 0; i < data.Length; i++) data[i] *= scale;
            band.initial = new Texture2D(Size, Size, TextureFormat.RGBAFloat, false, true)
            {
                name = "Wind spectrum " + length, filterMode = FilterMode.Point
            };
            band.initial.SetPixels(data);
            // Passing true for the second argument drops the CPU-side pixel copy after the upload,
            // so SetPixels can't be called on this texture again.
            band.initial.Apply(false, true);
            band.spectrumA = Buffer("Ocean spectrum A");
            band.spectrumB = Buffer("Ocean spectrum B");
            band.transformA = Buffer("Ocean transform A");
            band.transformB = Buffer("Ocean transform B");
            band.displacement = Buffer("Ocean displacement " + length, true);
            band.normal = Buffer("Ocean normals " + length, true);
            return band;
        }

        public void Tick(float clock)
        {
            if (!shader) return;
            shader.SetInt("Size", Size);
            shader.SetFloat("Clock", clock);

            for (int i = 0; i < bands.Length; i++)
            {
                Band band = bands[i];
                shader.SetFloat("Length", band.length);
                shader.SetTexture(evolve, "Initial", band.initial);
                shader.SetTexture(evolve, "OutputA", band.spectrumA);
                shader.SetTexture(evolve, "OutputB", band.spectrumB);
                // Dispatching Size/8 groups gives 32 groups per axis for Size 256.
                shader.Dispatch(evolve, Size / 8, Size / 8, 1);

                var inA = band.spectrumA; var inB = band.spectrumB; var outA = band.transformA; var outB = band.transformB;
                // This loop makes two axes × eight steps = 16 dispatches, with eight matching
                // log2(256). After each dispatch the swap makes `inA`/`inB` name the newest
                // output, and after an even number of swaps they point back at
                // spectrumA/spectrumB.
                for (int axis = 0; axis < 2; axis++)
                for (int step = 0; step < 8; step++)
                {
                    shader.SetInt("Vertical", axis); shader.SetInt("Step", step);
                    shader.SetTexture(inverse, "InputA", inA); shader.SetTexture(inverse, "InputB", inB);
                    shader.SetTexture(inverse, "OutputA", outA); shader.SetTexture(inverse, "OutputB", outB);
                    shader.Dispatch(inverse, Size / 8, Size / 8, 1);
                    (inA, outA) = (outA, inA);
                    (inB, outB) = (outB, inB);
                }

                shader.SetTexture(surface, "InputA", inA); shader.SetTexture(surface, "InputB", inB);
                shader.SetTexture(surface, "Displacement", band.displacement);
                shader.Dispatch(surface, Size / 8, Size / 8, 1);
                // Normals read the displacement written by the previous dispatch, so these two
                // kernels must stay in this order.
                shader.SetTexture(normals, "DisplacementRead", band.displacement);
                shader.SetTexture(normals, "Normal", band.normal);
                shader.Dispatch(normals, Size / 8, Size / 8, 1);
                band.displacement.GenerateMips();
                band.normal.GenerateMips();
                // The globals are indexed by band, giving `_OceanDisplacement0`/`_OceanNormals0`
                // for the long band and `_OceanDisplacement1`/`_OceanNormals1` for the short one.
                Shader.SetGlobalTexture("_OceanDisplacement" + i, band.displacement);
                Shader.SetGlobalTexture("_OceanNormals" + i, band.normal);
            }
            Shader.SetGlobalFloat("_OceanSpectral", 1f);
        }

        public void Dispose()
        {
            // The flag is cleared before the null check, so shaders stop sampling the spectral
            // textures even when the object was never supported.
            Shader.SetGlobalFloat("_OceanSpectral", 0f);
            if (bands == null) return;
            foreach (var band in bands)
            {
                UnityEngine.Object.Destroy(band.initial);
                foreach (var texture in new[] {band.spectrumA, band.spectrumB, band.transformA, band.transformB, band.displacement, band.normal})
                { texture.Release(); UnityEngine.Object.Destroy(texture); }
            }
            UnityEngine.Object.Destroy(shader);
        }

        /// <summary>
        /// Holds one band's repeat length, the immutable starting spectrum, two ping-pong pairs
        /// used by the evolve and Inverse passes, and the two published outputs.
        /// </summary>
        private sealed class Band
        {
            public float length;
            public Texture2D initial;
            public RenderTexture spectrumA, spectrumB, transformA, transformB, displacement, normal;
        }
    }
}
