// Stand-in for Unity's audio (not the real engine): PCM clips, sources on a virtual DSP clock that advances with real time, and a small software mix for GetOutputData.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }


    /// <summary>The output device: a DSP clock that runs with real time from the first use, at 48 kHz.</summary>
    public static class AudioSettings
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        /// <summary>Seconds of audio the output has played so far.</summary>
        public static double dspTime => s_Clock.Elapsed.TotalSeconds;
        public static int outputSampleRate => 48000;
    }

    /// <summary>Audio data: interleaved float PCM held in memory, or read on demand from a decoder (streamed clips).</summary>
    public sealed class AudioClip : Object
    {
        int m_Samples, m_Channels, m_Frequency;
        float[] m_Data;             // interleaved, m_Samples * m_Channels, when held in memory
        internal ClipReader m_Reader; // streamed clips read through their decoder

        internal AudioClip(string name, int samples, int channels, int frequency, float[] data, ClipReader reader)
        {
            m_Name = name ?? "";
            m_Samples = samples; m_Channels = channels; m_Frequency = frequency;
            m_Data = data; m_Reader = reader;
            if (m_Data == null && m_Reader == null) m_Data = new float[(long)samples * channels];
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip(name, lengthSamples, channels, frequency, null, null);
        }

        public int samples => m_Samples;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        /// <summary>Writes interleaved samples starting at offsetSamples; data past the end wraps to the start.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Data == null) { Debug.LogError("Cannot set data on streamed samples for audio clip " + name); return false; }
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            long total = m_Data.LongLength, start = (long)offsetSamples * m_Channels;
            int count = (int)Math.Min(data.LongLength, total);
            for (int i = 0; i < count; i++) m_Data[(start + i) % total] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples starting at offsetSamples; reading past the end wraps to the start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            int frames = data.Length / m_Channels;
            if (m_Data != null)
            {
                long total = m_Data.LongLength, start = (long)offsetSamples * m_Channels;
                int count = (int)Math.Min(data.LongLength, total);
                for (int i = 0; i < count; i++) data[i] = m_Data[(start + i) % total];
                return true;
            }
            int done = 0;
            long frame = offsetSamples;
            while (done < frames)
            {
                int chunk = (int)Math.Min(frames - done, m_Samples - frame);
                int read = m_Reader.Read(frame, data, done * m_Channels, chunk);
                if (read < chunk) Array.Clear(data, (done + read) * m_Channels, (chunk - read) * m_Channels);
                done += chunk; frame = (frame + chunk) % m_Samples;
            }
            return true;
        }

        /// <summary>One channel's sample at a frame (0 outside the clip); the mixer reads through this.</summary>
        internal float Sample(long frame, int channel)
        {
            if (frame < 0 || frame >= m_Samples) return 0f;
            int c = Math.Min(channel, m_Channels - 1);
            if (m_Data != null) return m_Data[frame * m_Channels + c];
            return m_Reader.Sample(frame, c);
        }

        internal override void OnEngineDestroy()
        {
            m_Reader?.Dispose();
            m_Reader = null;
            m_Data = null; m_Samples = 0;
            base.OnEngineDestroy();
        }

        internal override Object CloneObject()
        {
            return new AudioClip(m_Name, m_Samples, m_Channels, m_Frequency, m_Data == null ? null : (float[])m_Data.Clone(), m_Reader?.Reopen());
        }
    }

    /// <summary>Marks the camera that hears the scene; the stand-in mixes each source on its own.</summary>
    public class AudioListener : Behaviour { }

    /// <summary>Plays a clip on the DSP clock. Its position is worked out from the dspTime at which it (re)started,
    /// so it advances with real time without an audio thread.</summary>
    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        float m_Volume = 1f, m_Pitch = 1f;
        bool m_Loop;

        // playback state
        bool m_Active;              // Play/PlayScheduled was called and neither Stop nor the end has come
        bool m_Paused;
        double m_StartDsp;          // dspTime at which m_StartFrame plays
        double m_StartFrame;        // clip frame at m_StartDsp
        double m_Position;          // clip frame while not running (paused, stopped, or set before Play)
        double m_EndDsp = double.PositiveInfinity;

        sealed class OneShot { public AudioClip clip; public float volume; public double start; }
        readonly List<OneShot> m_OneShots = new List<OneShot>();

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                Stop();
                m_Clip = value;
            }
        }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch
        {
            get => m_Pitch;
            set
            {
                if (m_Active && !m_Paused) Rebase(Now);
                m_Pitch = value;
            }
        }
        public bool loop
        {
            get => m_Loop;
            set { if (m_Active && !m_Paused) Rebase(Now); m_Loop = value; }
        }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }

        static double Now => AudioSettings.dspTime;

        /// <summary>True while the clip plays or waits for its scheduled start, or a one-shot still sounds.</summary>
        public bool isPlaying
        {
            get
            {
                double now = Now;
                Advance(now);
                return (m_Active && !m_Paused) || OneShotsActive(now);
            }
        }

        public float time
        {
            get { return m_Clip ? (float)(CurrentFrame(Now) / m_Clip.frequency) : 0f; }
            set { if (m_Clip) Seek(value * (double)m_Clip.frequency); }
        }

        public int timeSamples
        {
            get { return m_Clip ? (int)CurrentFrame(Now) : 0; }
            set { if (m_Clip) Seek(value); }
        }

        public void Play() => PlayScheduled(Now);

        /// <summary>Starts the clip when the DSP clock reaches <paramref name="time"/>. A running clip restarts from the start;
        /// a paused or stopped one plays on from its position.</summary>
        public void PlayScheduled(double time)
        {
            if (!m_Clip) return;
            double now = Now;
            Advance(now);
            double from = m_Active && !m_Paused ? 0 : m_Position;
            if (from >= m_Clip.samples) from = 0;
            m_Active = true; m_Paused = false;
            m_StartDsp = Math.Max(time, now); // a time in the past starts now
            m_StartFrame = from;
            m_EndDsp = double.PositiveInfinity;
        }

        public void SetScheduledEndTime(double time)
        {
            if (!m_Active) return;
            m_EndDsp = time;
        }

        public void Stop()
        {
            m_Active = false; m_Paused = false;
            m_Position = 0; m_EndDsp = double.PositiveInfinity;
            m_OneShots.Clear();
        }

        public void Pause()
        {
            double now = Now;
            Advance(now);
            if (!m_Active || m_Paused) return;
            m_Position = CurrentFrame(now);
            m_Paused = true;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip) return;
            double now = Now;
            OneShotsActive(now);
            m_OneShots.Add(new OneShot { clip = clip, volume = volumeScale, start = now });
        }

        /// <summary>The last samples.Length samples that this source sent to the output, ending now: the clip and its
        /// one-shots, resampled to the output rate and scaled by volume.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            double now = Now;
            Advance(now);
            OneShotsActive(now);
            double rate = AudioSettings.outputSampleRate;
            int n = samples.Length;
            float gain = mute ? 0f : m_Volume;
            for (int i = 0; i < n; i++)
            {
                double t = now - (n - i) / rate;
                float value = 0f;
                if (m_Clip && m_Active && !m_Paused && t >= m_StartDsp && t < m_EndDsp)
                {
                    double frame = m_StartFrame + (t - m_StartDsp) * m_Clip.frequency * m_Pitch;
                    if (m_Loop && m_Clip.samples > 0) frame %= m_Clip.samples;
                    value += m_Clip.Sample((long)frame, channel);
                }
                foreach (OneShot shot in m_OneShots)
                {
                    if (t < shot.start || !shot.clip) continue;
                    double frame = (t - shot.start) * shot.clip.frequency * m_Pitch;
                    value += shot.clip.Sample((long)frame, channel) * shot.volume;
                }
                samples[i] = value * gain;
            }
        }

        // ---- clock ----

        /// <summary>Clip frame at dsp time <paramref name="now"/>.</summary>
        double CurrentFrame(double now)
        {
            Advance(now);
            if (!m_Active || m_Paused || now < m_StartDsp) return m_Active && !m_Paused ? m_StartFrame : m_Position;
            double frame = m_StartFrame + (now - m_StartDsp) * m_Clip.frequency * m_Pitch;
            if (m_Loop && m_Clip.samples > 0) frame %= m_Clip.samples;
            return Math.Max(0, Math.Min(frame, m_Clip.samples - 1));
        }

        /// <summary>Stops the source once its clip has played out (without loop) or its scheduled end has passed.</summary>
        void Advance(double now)
        {
            if (!m_Active || m_Paused) return;
            if (!m_Clip) { m_Active = false; m_Position = 0; return; }
            if (now >= m_EndDsp) { m_Active = false; m_Position = 0; m_EndDsp = double.PositiveInfinity; return; }
            if (m_Loop || now < m_StartDsp) return;
            double frame = m_StartFrame + (now - m_StartDsp) * m_Clip.frequency * m_Pitch;
            if (frame >= m_Clip.samples || frame < 0) { m_Active = false; m_Position = 0; }
        }

        void Rebase(double now)
        {
            if (now < m_StartDsp) return;
            m_StartFrame = CurrentFrame(now);
            m_StartDsp = now;
        }

        void Seek(double frame)
        {
            if (frame < 0 || frame >= m_Clip.samples) { Debug.LogWarning("Seek position is outside the clip"); frame = Math.Max(0, Math.Min(frame, m_Clip.samples - 1)); }
            double now = Now;
            Advance(now);
            if (m_Active && !m_Paused)
            {
                m_StartFrame = frame;
                if (now > m_StartDsp) m_StartDsp = now;
            }
            else m_Position = frame;
        }

        bool OneShotsActive(double now)
        {
            m_OneShots.RemoveAll(s => !s.clip || now >= s.start + s.clip.length / Math.Max(0.0001, Math.Abs(m_Pitch)));
            return m_OneShots.Count > 0;
        }

        internal override void OnEngineDestroy()
        {
            Stop();
            base.OnEngineDestroy();
        }
    }
}
