/*
 * Draws the result screen's precision ribbon and crest, runs an audio sync calibration guide, and
 * holds a release manifest. The ribbon graphic rebuilds its mesh from a sample array and a
 * duration that callers set. The crest shares one lazily created material among all instances. The
 * sync guide must get Initialize before SetPreview or Update do anything; it schedules clicks on
 * the audio DSP clock, flashes graphics against that same clock shifted by the player's offset,
 * and restores the menu music and toolbar when disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    // Draws the play as one thin precision ribbon: time left to right,
    // radius upward and red marks for misses.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ResultPrecisionGraphic : MaskableGraphic
    {
        [System.NonSerialized] public CutSample[] samples;
        public float duration;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // The baseline sits at 1/1.42 of the height; the same divisor scales radius below, so
            // a radius of 1 lands just under it (height 100: baseline 70.4, dot at about 68.3).
            float baseline = r.yMin + r.height / 1.42f;
            // Appends two triangles sharing vertices 0 and 2 of the four corners, so quads from
            // repeated calls never share vertices.
            void Quad(float x, float y, float w, float h, Color c)
            {
                int i = vh.currentVertCount;
                vh.AddVert(new Vector2(x, y), c, Vector2.zero);
                vh.AddVert(new Vector2(x + w, y), c, Vector2.zero);
                vh.AddVert(new Vector2(x + w, y + h), c, Vector2.zero);
                vh.AddVert(new Vector2(x, y + h), c, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            }

            Quad(r.xMin, r.yMin, r.width, baseline - r.yMin, new Color(.24f, .68f, .84f, .075f));
            Quad(r.xMin, baseline, r.width, 1f, new Color(.58f, .8f, .84f, .27f));
            // The background band and baseline are drawn even with no samples.
            if (samples == null) return;
            foreach (var s in samples)
            {
                float x = PracticeTimeAxis.Position(r, s.time, duration);
                // Radius is clamped to 0..1.42 of the usable height, leaving 3 units so the
                // 2.5-unit dot stays inside the rect.
                float h = r.yMin + Mathf.Clamp01(s.radius / 1.42f) * (r.height - 3f);
                // A miss is a full-height bar; a hit is a small dot at its radius height.
                if (s.miss)
                    Quad(x, r.yMin, 2f, r.height, new Color(1f, .33f, .43f, .55f));
                else
                    Quad(x, h, 2.5f, 2.5f, s.radius <= 1f ?
                        Color.HSVToRGB(Mathf.Repeat(s.time / Mathf.Max(1f, duration) * .8f, 1f), .52f, 1f) :
                        GameUI.GoodColor);
            }
        }
    }

    public sealed class ResultCrest : GlassSurface
    {
        /// <summary>
        /// Shared by every crest; created once and hidden from the scene and from saving.
        /// </summary>
        static Material crest;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!crest)
                crest = new Material(Resources.Load<Shader>("ResultCrest")) { hideFlags = HideFlags.HideAndDontSave };
            material = crest;
            raycastTarget = false;
        }
    }

    // A manual calibration aid: plays a scheduled click so a player can make a
    // tiny adjustment to the visual offset.
    public sealed class AudioSyncGuide : MonoBehaviour
    {
        float offsetMs;
        public float OffsetMs
        {
            get => offsetMs;
            // NaN or infinite input becomes 0; otherwise the value is rounded to whole
            // milliseconds and clamped, so 300.4 becomes 250.
            set => offsetMs = float.IsNaN(value) || float.IsInfinity(value) ? 0 : Mathf.Clamp(Mathf.Round(value), -250, 250);
        }
        public bool PreviewPlaying { get; private set; }
        public double BeatOrigin { get; private set; }
        HopSlashApp app;
        AudioClip click;
        AudioSource[] voices;
        CircleGraphic flash, moving;
        RingGraphic ring;
        double nextBeat;
        int voice;
        bool initialized, menuWasPlaying;
        CanvasGroup toolbarGroup;
        bool previousInteractable, previousRaycast;

        /// <summary>
        /// Shifts the audio beat by the offset converted from milliseconds to seconds.
        /// </summary>
        public static double VisualBeatTime(double audioBeat, float offset) =>
            audioBeat + Mathf.Clamp(offset, -250, 250) / 1000.0;
        public static float FlashAt(double now, double origin, float offset)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(origin) ||
                double.IsInfinity(origin) || float.IsNaN(offset) || float.IsInfinity(offset))
                return 0;
            // Beats fall on whole seconds from the origin, so the distance to the nearest one
            // decides the flash: exactly on a beat gives 1, 0.04 s away gives about 0.53, and
            // 0.085 s or more gives 0.
            double distance = now - VisualBeatTime(origin, offset);
            return (float)System.Math.Max(0, 1 - Abs(distance - System.Math.Round(distance)) / .085);
            static double Abs(double value) => System.Math.Abs(value);
        }
        public double LastScheduledBeat { get; private set; }

        public void Initialize(
            HopSlashApp owner, float offset, CircleGraphic light, CircleGraphic marker, RingGraphic target)
        {
            app = owner; OffsetMs = offset; flash = light; moving = marker; ring = target;
            // The music state is saved here so OnDisable can resume it only if it was playing.
            menuWasPlaying = app.MenuMusic.isPlaying;
            app.MenuMusic.Pause();
            app.AudioSyncGuideOpen = true;
            var toolbar = app.UI.transform.Find("Menu transport");
            if (toolbar)
            {
                toolbarGroup = toolbar.GetComponent<CanvasGroup>();
                if (!toolbarGroup) toolbarGroup = toolbar.gameObject.AddComponent<CanvasGroup>();
                previousInteractable = toolbarGroup.interactable;
                previousRaycast = toolbarGroup.blocksRaycasts;
                toolbarGroup.interactable = false;
                toolbarGroup.blocksRaycasts = false;
            }

            // A 35 ms, 880 Hz tone with a 1.5 ms fade-in and exponential decay; at 48000 Hz it
            // holds 1680 samples.
            int rate = Mathf.Max(8000, AudioSettings.outputSampleRate);
            var samples = new float[Mathf.RoundToInt(rate * .035f)];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate;
                samples[i] = Mathf.Sin(t * 880 * Mathf.PI * 2) * Mathf.Min(1, t / .0015f) *
                    Mathf.Exp(-t * 150) * .65f;
            }
            click = AudioClip.Create("Sync guide click", samples.Length, 1, rate, false);
            click.SetData(samples, 0);
            // Two sources alternate, so consecutive beats are scheduled on different sources.
            voices = new AudioSource[2];
            for (int i = 0; i < voices.Length; i++)
            {
                voices[i] = gameObject.AddComponent<AudioSource>();
                voices[i].playOnAwake = false; voices[i].spatialBlend = 0; voices[i].clip = click;
            }
            initialized = true;
        }

        public void SetPreview(bool play)
        {
            if (!initialized) return;
            PreviewPlaying = play;
            foreach (var source in voices) source.Stop();
            // The first beat is 0.65 s ahead so it can be scheduled before it is due.
            if (play) { BeatOrigin = AudioSettings.dspTime + .65; nextBeat = BeatOrigin; voice = 0; }
        }

        void Update()
        {
            if (!initialized) return;
            double now = AudioSettings.dspTime;
            float mix = app.Settings.master * app.Settings.effects;
            // The verification runner keeps sound on even when the window loses focus.
            if (app.Settings.muteWhenUnfocused && !Application.isFocused && !VerificationRunner.Active) mix = 0;
            foreach (var source in voices) source.volume = mix;
            if (PreviewPlaying)
                while (nextBeat < now + .05) nextBeat++;
            // At most one click is scheduled per frame, and only once it is within 0.4 s.
            if (PreviewPlaying && nextBeat <= now + .4)
            {
                voices[voice++ % voices.Length].PlayScheduled(nextBeat);
                LastScheduledBeat = nextBeat; nextBeat++;
            }

            // The flash stays dark until half a second before the first visual beat, so the
            // wrapped distance cannot light it early.
            float strength = PreviewPlaying && now >= VisualBeatTime(BeatOrigin, OffsetMs) - .5 ?
                FlashAt(now, BeatOrigin, OffsetMs) : 0;
            flash.color = Color.Lerp(new Color(.13f, .25f, .32f), GameUI.White, strength);
            ring.color = Color.Lerp(new Color(.2f, .4f, .5f), GameUI.Mint, strength);

            double distance = now - VisualBeatTime(BeatOrigin, OffsetMs);
            // Wraps the distance into -0.5..0.5 s, so the marker sweeps about 32 to 612 and
            // crosses 322 on each visual beat.
            distance -= System.Math.Floor(distance + .5);
            moving.enabled = PreviewPlaying;
            moving.rectTransform.anchoredPosition =
                new Vector2(322 + (float)distance * 580, -63);
        }

        void OnDisable()
        {
            if (!initialized) return;
            initialized = false; PreviewPlaying = false;
            // Sources are null-checked because they may already be destroyed during teardown.
            foreach (var source in voices) if (source) source.Stop();
            if (click) Destroy(click);
            if (toolbarGroup)
            {
                toolbarGroup.interactable = previousInteractable;
                toolbarGroup.blocksRaycasts = previousRaycast;
            }
            if (app)
            {
                app.AudioSyncGuideOpen = false;
                if (menuWasPlaying) app.Preview();
            }
        }
    }

    // The game publication manifest.
    [System.Serializable]
    public sealed class GameRelease
    {
        public string version;
        public string date;
        public string size;
        public string sha256;
        public string download;
        public long   bytes;

        public string Version => version; public string Date => date; public string Size => size;
        public string Sha256 => sha256; public string Download => download; public long Bytes => bytes;
    }
}
