// Stand-in for Unity's SystemInfo, QualitySettings and Hash128 (not the real engine): a headless device.
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        /// <summary>
        /// Fixed at Linear in this stub, where Unity reports the color space chosen in the project
        /// settings, Gamma or Linear.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " CPU";
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int supportedRenderTargetCount => 8;
        public static bool supportsComputeShaders => false;
        /// <summary>
        /// Ignores both arguments and answers true for every format, where Unity asks the graphics
        /// device whether it supports the format for that usage.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        readonly ulong m_U64_0, m_U64_1;
        Hash128(ulong u0, ulong u1) { m_U64_0 = u0; m_U64_1 = u1; }

        /// <summary>A 128-bit hash of the string's UTF-16 code units.</summary>
        public static Hash128 Compute(string data)
        {
            byte[] digest = MD5.HashData(Encoding.Unicode.GetBytes(data ?? ""));
            return new Hash128(BitConverter.ToUInt64(digest, 0), BitConverter.ToUInt64(digest, 8));
        }

        public bool Equals(Hash128 other) => m_U64_0 == other.m_U64_0 && m_U64_1 == other.m_U64_1;
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => m_U64_0.GetHashCode() ^ m_U64_1.GetHashCode();
        public override string ToString() => m_U64_0.ToString("x16") + m_U64_1.ToString("x16");
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The game names these only in alias lines; the stand-in has no scenes.</summary>
    public struct Scene { }
    public static class SceneManager { }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render = 0 }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    /// <summary>No profiler counters exist in the stand-in: a recorder is never valid.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => default;
        public bool Valid => false;
        public bool IsRunning => false;
        public int Count => 0;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
