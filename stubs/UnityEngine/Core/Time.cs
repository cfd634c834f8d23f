// Stand-in for Unity's Time (not the real engine): real-time clock advanced once per frame by PlayerLoop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_FrameStart, s_UnscaledDelta, s_Time, s_LevelLoadTime;
        static int s_FrameCount;
        /// <summary>
        /// A fixed cap here, whereas Unity's Time.maximumDeltaTime has the same default but can be
        /// changed.
        /// </summary>
        const double MaximumDeltaTime = 1.0 / 3.0;

        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static float unscaledTime => (float)s_FrameStart;
        public static double unscaledTimeAsDouble => s_FrameStart;
        public static float unscaledDeltaTime => (float)s_UnscaledDelta;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static int frameCount => s_FrameCount;

        internal static void BeginFrame()
        {
            double now = s_Clock.Elapsed.TotalSeconds;
            s_UnscaledDelta = s_FrameCount == 0 ? 0.02 : now - s_FrameStart; // Unity's first frame also reports 0.02 s
            s_FrameStart = now;
            s_Time += System.Math.Min(s_UnscaledDelta, MaximumDeltaTime);
            s_FrameCount++;
        }
    }
}
