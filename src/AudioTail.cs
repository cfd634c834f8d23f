/*
 * Returns, in seconds, where sound ends in interleaved PCM: it scans windows backward from the
 * last frame and returns the end of the first loud one, or 0 when all are quiet. The array
 * overload feeds the callback overload.
 */
using System;

namespace HopSlash
{
    public static class AudioTail
    {
        public static float FindAudibleEnd(float[] pcm, int channels, int sampleRate)
        {
            if (pcm == null || channels < 1 || sampleRate < 1)
                return 0f;
            return FindAudibleEnd(pcm.Length / channels, channels, sampleRate, (frame, buffer) =>
            {
                // Clearing first leaves zeros where a window runs past the array's end.
                Array.Clear(buffer, 0, buffer.Length);
                Array.Copy(pcm, frame * channels, buffer, 0, Math.Min(buffer.Length, pcm.Length - frame * channels));
            });
        }

        public static float FindAudibleEnd(int frames, int channels, int sampleRate, Action<int, float[]> read)
        {
            const float amplitudeThreshold = 0.0005f;
            const double rmsThreshold = 0.00000001;
            // Each window is a fiftieth of a second, e.g. 960 frames at 48000 Hz.
            int window = Math.Max(1, sampleRate / 50);
            var buffer = new float[window * channels];
            for (int end = frames; end > 0; end -= window)
            {
                // The earliest window can be short: 1000 frames in 960-frame windows scan 40–1000,
                // then 0–40.
                int start = Math.Max(0, end - window);
                double sumSquares = 0;
                float peak = 0;
                read(start, buffer);
                for (int i = 0; i < (end - start) * channels; i++)
                {
                    float amplitude = Math.Abs(buffer[i]);
                    peak = Math.Max(peak, amplitude);
                    sumSquares += amplitude * amplitude;
                }
                if (peak >= amplitudeThreshold || sumSquares / ((end - start) * channels) >= rmsThreshold)
                    return (float)end / sampleRate;
            }
            return 0f;
        }
    }
}
