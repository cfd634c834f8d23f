/*
 * Derives frame-rate and vSync targets from window focus and playback state, and clamps a practice
 * span to a clip's duration.
 */
using UnityEngine;

namespace HopSlash
{
    /// <summary>Cheap CPU/GPU policy while the OS window is not the foreground application.</summary>
    public readonly struct FramePacingPolicy
    {
        public readonly int fps, vSyncCount;
        private FramePacingPolicy(int rate, int sync) { fps = rate; vSyncCount = sync; }
        public static FramePacingPolicy Evaluate(bool focused, bool playing, int requestedFps, bool vSync)
        {
            if (!focused) return new FramePacingPolicy(30, 0);
            // When not playing, the rate is capped at 60 and non-positive requests fall back to
            // 60, so 144 becomes 60.
            if (!playing) return new FramePacingPolicy(requestedFps > 0 ? Mathf.Min(requestedFps, 60) : 60, 0);
            return new FramePacingPolicy(requestedFps, vSync ? 1 : 0);
        }
    }

    public static class PracticeRange
    {
        public static void Clamp(float duration, ref float start, ref float end)
        {
            if (float.IsNaN(duration) || float.IsInfinity(duration) || duration < 0) duration = 0;
            if (float.IsNaN(start) || float.IsInfinity(start)) start = 0;
            if (float.IsNaN(end) || float.IsInfinity(end) || end <= 0) end = duration;
            float minimum = Mathf.Min(1, duration);
            start = Mathf.Clamp(start, 0, Mathf.Max(0, duration - minimum));
            // The span keeps at least one second, or the whole clip if shorter: duration 10, start
            // 9.5, end 0 gives start 9, end 10.
            end = Mathf.Clamp(end, start + minimum, duration);
        }
    }
}
