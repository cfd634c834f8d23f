using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// The lookup textures of the SKY RUINS cloud shaders: a tileable 3D density noise and the
    /// light-scattering phase table.
    /// </summary>
    public static class SkyRuinsCloudField
    {
        const int NoiseSize = 32, PhaseWidth = 256, PhaseHeight = 16;

        /// <summary>
        /// 32³ tileable fractal value noise, wrapping on every axis: red holds the broad shapes
        /// (periods 4, 8 and 16 cells), green the fine detail (8, 16 and 32).
        /// </summary>
        public static Texture3D CreateNoise()
        {
            var pixels = new Color[NoiseSize * NoiseSize * NoiseSize];
            for (int z = 0; z < NoiseSize; z++)
                for (int y = 0; y < NoiseSize; y++)
                    for (int x = 0; x < NoiseSize; x++)
                    {
                        var p = new Vector3(x, y, z) / NoiseSize;
                        pixels[(z * NoiseSize + y) * NoiseSize + x] = new Color(Fractal(p, 4), Fractal(p, 8), 0, 1);
                    }
            var noise = new Texture3D(NoiseSize, NoiseSize, NoiseSize, TextureFormat.RGBA32, false) { name = "Sky ruins cloud noise" };
            noise.wrapMode = TextureWrapMode.Repeat; noise.filterMode = FilterMode.Bilinear;
            noise.SetPixels(pixels); noise.Apply(false, true);
            return noise;
        }

        /// <summary>
        /// Henyey-Greenstein scattering by angle: u runs from cos θ = -1 to 1 and v over the
        /// forward eccentricity g from 0 to 0.9. Red is the forward lobe, green a back lobe of
        /// -g/2, blue their 7:3 blend used for cloud light.
        /// </summary>
        public static Texture2D CreatePhase()
        {
            var pixels = new Color[PhaseWidth * PhaseHeight];
            for (int y = 0; y < PhaseHeight; y++)
            {
                float g = .9f * y / (PhaseHeight - 1);
                for (int x = 0; x < PhaseWidth; x++)
                {
                    float cosine = x / (PhaseWidth - 1f) * 2 - 1;
                    float forward = HenyeyGreenstein(g, cosine), back = HenyeyGreenstein(-g * .5f, cosine);
                    pixels[y * PhaseWidth + x] = new Color(forward, back, Mathf.Lerp(back, forward, .7f), 1);
                }
            }
            var phase = new Texture2D(PhaseWidth, PhaseHeight, TextureFormat.RGBAFloat, false) { name = "Sky ruins cloud phase" };
            phase.wrapMode = TextureWrapMode.Clamp; phase.filterMode = FilterMode.Bilinear;
            phase.SetPixels(pixels); phase.Apply(false, true);
            return phase;
        }

        static float HenyeyGreenstein(float g, float cosine)
        {
            float g2 = g * g;
            return (1 - g2) / (4 * Mathf.PI * Mathf.Pow(1 + g2 - 2 * g * cosine, 1.5f));
        }

        /// <summary>
        /// Three octaves starting at the given period, each half the weight of the one before,
        /// scaled back to 0–1.
        /// </summary>
        static float Fractal(Vector3 p, int period)
        {
            float sum = 0, weight = .5f, total = 0;
            for (int octave = 0; octave < 3; octave++, period *= 2, weight *= .5f)
            {
                sum += Value(p * period, period) * weight;
                total += weight;
            }
            return sum / total;
        }

        /// <summary>
        /// Smoothly interpolated lattice values that repeat every `period` cells.
        /// </summary>
        static float Value(Vector3 p, int period)
        {
            int x0 = Mathf.FloorToInt(p.x), y0 = Mathf.FloorToInt(p.y), z0 = Mathf.FloorToInt(p.z);
            float fx = Smooth(p.x - x0), fy = Smooth(p.y - y0), fz = Smooth(p.z - z0);
            float Corner(int dx, int dy, int dz) => Hash(Wrap(x0 + dx, period), Wrap(y0 + dy, period), Wrap(z0 + dz, period));
            float x00 = Mathf.Lerp(Corner(0, 0, 0), Corner(1, 0, 0), fx), x10 = Mathf.Lerp(Corner(0, 1, 0), Corner(1, 1, 0), fx);
            float x01 = Mathf.Lerp(Corner(0, 0, 1), Corner(1, 0, 1), fx), x11 = Mathf.Lerp(Corner(0, 1, 1), Corner(1, 1, 1), fx);
            return Mathf.Lerp(Mathf.Lerp(x00, x10, fy), Mathf.Lerp(x01, x11, fy), fz);
        }

        static float Smooth(float t) => t * t * (3 - 2 * t);
        static int Wrap(int i, int period) => (i % period + period) % period;

        static float Hash(int x, int y, int z)
        {
            unchecked
            {
                uint h = (uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791);
                h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
                return (h & 0xffffff) / (float)0xffffff;
            }
        }
    }
}
