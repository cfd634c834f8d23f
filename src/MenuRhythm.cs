/*
 * Turns playing menu music or a steady clock into a 0–1 pulse on each Tick and publishes it, with
 * a reduced-motion scale, as global shader floats. While music plays, the pulse comes from the
 * clip's energy and onset frames at the playback position. Otherwise it follows a synthetic beat
 * at FallbackBpm. Static fields keep the last source and pulse, so a change of clip, analysis or
 * playing state crossfades instead of jumping.
 */
using UnityEngine;

namespace HopSlash
{
    public static class MenuRhythm
    {
        public const double FallbackBpm = 130.0;
        const double SourceFadeSeconds = 0.14;
        static readonly int PulseId = Shader.PropertyToID("_HopSlashMenuPulse");
        static readonly int MotionId = Shader.PropertyToID("_HopSlashMenuMotion");
        static bool initialized;
        static AudioClip sourceClip;
        static SongAnalysis sourceAnalysis;
        static double sourceChangedAt;
        static float transitionFrom;

        public static float Pulse { get; private set; }
        public static double Bpm { get; private set; } = FallbackBpm;
        public static double Phase { get; private set; }
        public static double SourceTime { get; private set; }
        public static bool UsesMusic { get; private set; }
        public static bool AudioSignalAvailable { get; private set; }
        public static bool Transitioning { get; private set; }
        public static float MotionScale { get; private set; } = 1f;

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        static double Fraction(double value) { return value - System.Math.Floor(value); }
        static double Smooth(double value) { value = System.Math.Clamp(value, 0, 1); return value * value * (3 - 2 * value); }
        /// <summary>
        /// Gives 1 on each beat and decays over the first 92% of the beat, then eases back up over
        /// the last 8%. At 130 BPM a beat lasts about 0.46 s, so the rise starts about 37 ms early.
        /// Non-finite input or a bpm of zero or less yields 0.
        /// </summary>
        public static float EvaluatePulse(double time, double bpm, double offset)
        {
            if (!Finite(time) || !Finite(bpm) || bpm <= 0 || !Finite(offset)) return 0;
            double beats = (time - offset) * bpm / 60.0;
            if (!Finite(beats)) return 0;
            double phase = Fraction(beats);
            if (phase >= 1 - 0.08) return (float)Smooth((phase - (1 - 0.08)) / 0.08);
            double t = phase / (1 - 0.08);
            // The second factor stays at 1 until t = 0.70 and smooths to 0 at t = 1, so the decay
            // ends exactly where the pre-beat ramp starts.
            return (float)(System.Math.Exp(-t * 5.0) * (1 - Smooth((t - 0.70) / (1 - 0.70))));
        }

        /// <summary>
        /// A missing array, an index out of range or a non-finite value counts as 0.
        /// </summary>
        static float Signal(float[] values, int index)
        {
            if (values == null || index < 0 || index >= values.Length) return 0;
            float value = values[index];
            return Finite(value) ? Mathf.Clamp01(value) : 0;
        }

        public static bool HasAudioSignal(SongAnalysis analysis)
        {
            return analysis != null && Finite(analysis.frameStep) && analysis.frameStep >= 0.002f && analysis.frameStep <= 1f
                && Finite(analysis.windowOffset) && analysis.windowOffset >= 0f
                && analysis.energy?.Length > 1 && analysis.onset?.Length > 1;
        }

        public static float EvaluateAudioPulse(SongAnalysis analysis, double time)
        {
            if (!HasAudioSignal(analysis) || !Finite(time) || time < 0) return 0;
            // Maps playback time to a fractional frame index, shifted back by twice the window
            // offset. Times before that shift, or past the shorter array, give 0.
            double center = (time - analysis.windowOffset * 2f) / analysis.frameStep;
            int count = Mathf.Min(analysis.energy.Length, analysis.onset.Length);
            if (!Finite(center) || center < 0 || center >= count) return 0;
            int frame = (int)center;
            float presence = Signal(analysis.energy, frame);
            float kick = 0;
            // Looks back at most 0.22 s, capped at 128 frames; a 10 ms frame step gives 22 frames.
            int radius = Mathf.Min(128, (int)System.Math.Ceiling(0.22 / analysis.frameStep));
            for (int offset = 0; offset <= radius && frame - offset >= 0; offset++)
            {
                // Energy from 0.004 to 0.05 maps to 0–1, so onsets in quiet frames add little, and
                // taking the square root lifts weak onsets.
                float level = Mathf.Clamp01((Signal(analysis.energy, frame - offset) - 0.004f) / 0.046f);
                float impact = Mathf.Sqrt(Signal(analysis.onset, frame - offset)) * level;
                double age = (center - (frame - offset)) * analysis.frameStep;
                // Keeps the strongest hit after exp(-18·age) decay; a hit 0.22 s old keeps about
                // 2%.
                if (age <= 0.22) kick = Mathf.Max(kick, impact * (float)System.Math.Exp(-age * 18));
            }
            // Presence supplies onset pre-attack / aftermath; decayed sqrt-flux owns the actual hit.
            return Mathf.Clamp01(presence * 0.12f + kick * 0.96f);
        }


        /// <summary>
        /// Runs at the start of each play session so static state does not carry over between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            initialized = false; sourceClip = null; sourceAnalysis = null; sourceChangedAt = 0; transitionFrom = 0;
            Pulse = 0; MotionScale = 1; Bpm = FallbackBpm; SourceTime = 0; Phase = 0;
            UsesMusic = false; AudioSignalAvailable = false; Transitioning = false;
            Shader.SetGlobalFloat(PulseId, Pulse); Shader.SetGlobalFloat(MotionId, MotionScale);
        }

        public static void Tick(HopSlashApp app)
        {
            double now = Time.unscaledTimeAsDouble;
            var source = app ? app.MenuMusic : null;
            var song = app ? app.Selected : null;
            bool playing = source && source.isPlaying && source.clip && source.clip.frequency > 0;
            // Uses the selected song's analysis if its clip is playing. If the selection moved but
            // the same clip still plays, the previous tick's analysis is kept. Otherwise there is
            // none, and the pulse is 0.
            var analysis = playing && source.clip == song?.clip ? song.analysis : playing && source.clip == sourceClip ? sourceAnalysis : null;
            double time = playing ? source.timeSamples / (double)source.clip.frequency : now;
            float target = playing ? EvaluateAudioPulse(analysis, time) : EvaluatePulse(time, FallbackBpm, 0);
            var nextClip = playing ? source.clip : null;
            bool switched = initialized && (playing != UsesMusic || nextClip != sourceClip || analysis != sourceAnalysis);
            if (switched) { sourceChangedAt = now; transitionFrom = Pulse; }
            Transitioning = initialized && (switched || now - sourceChangedAt < SourceFadeSeconds);
            // Blends from the pulse at the moment of the switch; 70 ms into the 0.14 s fade the
            // weight is Smooth(0.5) = 0.5.
            Pulse = Transitioning
                ? Mathf.Lerp(transitionFrom, target, (float)Smooth((now - sourceChangedAt) / SourceFadeSeconds))
                : target;
            // Backdates the first tick's change time so no fade happens at startup.
            if (!initialized) sourceChangedAt = now - SourceFadeSeconds;
            initialized = true; sourceClip = nextClip; sourceAnalysis = analysis;
            UsesMusic = playing;
            AudioSignalAvailable = playing && HasAudioSignal(analysis);
            // BPM and phase describe only the synthetic beat, so both read 0 while music drives
            // the pulse.
            Bpm = playing ? 0 : FallbackBpm;
            SourceTime = time;
            Phase = playing ? 0 : Fraction(time * FallbackBpm / 60.0);
            MotionScale = app && app.Settings != null && app.Settings.reducedMotion ? 0.25f : 1f;
            Shader.SetGlobalFloat(PulseId, Pulse);
            Shader.SetGlobalFloat(MotionId, MotionScale);
        }
    }
}
