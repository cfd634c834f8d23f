using System;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// The player's options, saved as JSON in GamePrefs. JsonUtility only sees public fields, so a
    /// field missing from an older save keeps the default written here.
    /// </summary>
    [Serializable]
    public sealed class GameSettings
    {
        const string Key = "HopSlash.Settings.v2";
        /// <summary>
        /// Saves below this revision are brought forward by Migrate. Revision 8 still used the
        /// six-sound cut list and revision 9 predates HIDDEN and the note outline.
        /// </summary>
        const int Revision = 10;

        public static readonly string[] CutSoundNames = { "SLASH", "CRYSTAL", "GLASS", "DROP" };
        public static readonly string[] NoteColorNames = { "BLUE", "CYAN", "RED", "PINK", "VIOLET", "MINT", "GOLD", "ORANGE" };
        public static readonly Color[] NoteColors =
        {
            new Color(.12f, .45f, 1f), new Color(0f, .86f, 1f), new Color(1f, .16f, .2f), new Color(1f, .36f, .76f),
            new Color(.62f, .3f, 1f), new Color(.2f, 1f, .6f), new Color(1f, .78f, .16f), new Color(1f, .5f, .1f)
        };
        /// <summary>Saber presets AMBER, GLACIER and ROSE, the swatches of the settings choice.</summary>
        static readonly Color[] SaberPresets = { new Color(1f, .79f, .42f), new Color(.45f, .82f, 1f), new Color(1f, .5f, .68f) };
        /// <summary>FPS choices of the DISPLAY tab; -1 is UNLIMITED.</summary>
        static readonly int[] FrameRates = { 60, 90, 120, 144, 165, 240, 360, -1 };
        /// <summary>
        /// Revision 8 listed six cut sounds with DIGITAL first and DROP sixth. DIGITAL became
        /// SLASH; the two sounds that were removed fall back to SLASH.
        /// </summary>
        static readonly int[] LegacyCutSounds = { 0, 1, 2, 0, 0, 3 };

        public int revision = Revision;

        // APPEARANCE
        public int palette, noteColor;
        public bool customSaberColor;
        public float saberR = 1f, saberG = .79f, saberB = .42f;
        public bool noteOutline, noteOutlineRainbow;
        // INPUT
        public float sensitivity = 1f, trail = .1f, approach = 2.4f;
        // AUDIO
        public float master = .5f, music = .25f, effects = .45f, menuVolume = .15f, offsetMs;
        public int hitSound;
        public bool muteWhenUnfocused = true;
        // STAGE
        public float bloom = .65f, environment = .7f, backgroundDim = .45f, particles = 1f;
        public int stage;
        public bool reducedMotion;
        // DISPLAY
        public float hud = 1f, fov = 75f;
        public bool fullscreen = true, vSync;
        public int fps = -1, quality = 2;
        // Reach geometry: fixed since its INPUT controls were removed.
        public float noteSize = 1f, hitDistance = 3.45f, cutDepth = .8f;
        // MODS, which no category reset touches. NO FAIL starts on.
        public bool noFail = true, freeDirection, nightcore, halfTime, hardcore, mirror, autoPlay, hidden;
        public bool menuPlayback = true, showGuide;

        public Color SaberColor => customSaberColor ? new Color(saberR, saberG, saberB) : SaberPresets[palette];

        public static GameSettings Load()
        {
            GameSettings settings = null;
            string json = GamePrefs.GetString(Key, "");
            // A damaged save falls back to the defaults instead of stopping the game.
            try { if (json.Length > 0) settings = JsonUtility.FromJson<GameSettings>(json); }
            catch (Exception exception) { Debug.LogWarning("Settings could not be read: " + exception.Message); }
            settings ??= new GameSettings();
            settings.Migrate();
            settings.Clamp();
            return settings;
        }

        public void Save()
        {
            GamePrefs.SetString(Key, JsonUtility.ToJson(this));
            GamePrefs.Save();
        }

        /// <summary>
        /// Runs before Clamp: old values are first remapped to the current meaning, then range
        /// limits apply to the result.
        /// </summary>
        public void Migrate()
        {
            if (revision >= Revision) return;
            if (revision <= 8) hitSound = hitSound >= 0 && hitSound < LegacyCutSounds.Length ? LegacyCutSounds[hitSound] : 0;
            // Older builds let the player change the reach geometry; saved values return to the
            // fixed ones.
            noteSize = 1f; hitDistance = 3.45f; cutDepth = .8f;
            revision = Revision;
        }

        public void Clamp()
        {
            palette = Mathf.Clamp(palette, 0, SaberPresets.Length - 1);
            noteColor = Mathf.Clamp(noteColor, 0, NoteColors.Length - 1);
            saberR = Mathf.Clamp01(saberR); saberG = Mathf.Clamp01(saberG); saberB = Mathf.Clamp01(saberB);
            sensitivity = Mathf.Clamp(sensitivity, .1f, 10f);
            trail = Mathf.Clamp(trail, .04f, .18f);
            approach = Mathf.Clamp(approach, 1f, 5f);
            master = Mathf.Clamp01(master); music = Mathf.Clamp01(music);
            effects = Mathf.Clamp01(effects); menuVolume = Mathf.Clamp01(menuVolume);
            offsetMs = Mathf.Clamp(offsetMs, -250f, 250f);
            hitSound = Mathf.Clamp(hitSound, 0, CutSoundNames.Length - 1);
            bloom = Mathf.Clamp01(bloom);
            environment = Mathf.Clamp(environment, 0f, 3f);
            backgroundDim = Mathf.Clamp(backgroundDim, .2f, .8f);
            particles = Mathf.Clamp01(particles);
            stage = Mathf.Clamp(stage, 0, 2);
            hud = Mathf.Clamp(hud, .65f, 1f);
            fov = Mathf.Clamp(fov, 60f, 90f);
            if (!FrameRates.Contains(fps)) fps = -1;
            quality = Mathf.Clamp(quality, 0, 2);
            noteSize = Mathf.Clamp(noteSize, .85f, 1.15f);
            hitDistance = Mathf.Clamp(hitDistance, 2.8f, 5f);
            cutDepth = Mathf.Clamp(cutDepth, .5f, 1.05f);
            // The same pairs ModRules.Toggle keeps apart: NIGHTCORE beats HALF TIME and NO FAIL
            // beats HARDCORE.
            if (nightcore) halfTime = false;
            if (noFail) hardcore = false;
        }

        /// <summary>
        /// Restores one settings tab (0 APPEARANCE, 1 INPUT, 2 AUDIO, 3 STAGE, 4 DISPLAY) to its
        /// defaults; the other tabs and the MODS stay as they are.
        /// </summary>
        public void ResetCategory(int category)
        {
            var d = new GameSettings();
            switch (category)
            {
                case 0:
                    palette = d.palette; noteColor = d.noteColor; customSaberColor = d.customSaberColor;
                    saberR = d.saberR; saberG = d.saberG; saberB = d.saberB;
                    noteOutline = d.noteOutline; noteOutlineRainbow = d.noteOutlineRainbow;
                    break;
                case 1:
                    sensitivity = d.sensitivity; trail = d.trail; approach = d.approach;
                    break;
                case 2:
                    master = d.master; music = d.music; effects = d.effects; menuVolume = d.menuVolume;
                    muteWhenUnfocused = d.muteWhenUnfocused; hitSound = d.hitSound; offsetMs = d.offsetMs;
                    break;
                case 3:
                    bloom = d.bloom; environment = d.environment; backgroundDim = d.backgroundDim;
                    stage = d.stage; particles = d.particles; reducedMotion = d.reducedMotion;
                    break;
                case 4:
                    hud = d.hud; fov = d.fov; fullscreen = d.fullscreen; vSync = d.vSync; fps = d.fps; quality = d.quality;
                    break;
            }
        }
    }
}
