/*
 * Runs the game's automated verification pass. LateUpdate doubles as an autoplay bot that steers a
 * synthetic mouse across each upcoming note, while also tracking how far the song clock drifts
 * from audio playback. The bool methods are one-shot geometry checks of saber placement, direction
 * matching, mesh slicing and blade collision. VisualChecks drives the settings UI through Click,
 * ClickPoint and Queue, captures screenshots and feeds results to Check. OnDestroy puts back
 * whatever settings, files, preferences and input devices were saved before the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        void LateUpdate()
        {
            if (!app || !app.Running) return;
            // maxAudioDrift keeps the largest gap between SongTime and the AudioSource time,
            // sampled only while music plays and the song clock is past zero, so the lead-in is
            // excluded.
            if (app.Music.isPlaying && app.SongTime > 0f) maxAudioDrift = Mathf.Max(maxAudioDrift, Mathf.Abs(app.SongTime - app.Music.time));
            // Drift is tracked even without autoplay; the bot itself waits for the countdown to
            // end.
            if (!autoplay || app.Countdown > 0f) return;
            var note = app.NextVisibleNote(); if (note == null) return;
            // A new target clears swung, so each note gets one wind-up and one swipe.
            if (note != aimed) { aimed = note; swung = false; }
            // remaining is the time until the note is due, with offsetMs shifting the clock
            // (offsetMs 50 subtracts 0.05 s from SongTime).
            float remaining = note.time - (app.SongTime - app.Settings.offsetMs / 1000f), plane = app.Stage.HitPlane;
            Vector2 noteScreen = app.Stage.Camera.WorldToScreenPoint(app.Stage.NotePosition(note));
            // direction counts eighths of a circle: 0 points right, 2 points up, 4 points left; a
            // negative direction falls back to rightward.
            float angle = note.direction < 0 ? 0f : note.direction * Mathf.PI / 4f;
            Vector2 outward = note.direction < 0 ? Vector2.right : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // Focal length in pixels (half screen height over tan of half the FOV) divided by
            // camera-to-plane depth gives pixels per world unit, then halved; 1080 px at 60° and
            // depth 5 gives 540/0.577/5*0.5 ≈ 93.5.
            float screenMeters = Screen.height * 0.5f / Mathf.Tan(app.Stage.Camera.fieldOfView * Mathf.Deg2Rad * 0.5f) / (plane - app.Stage.Camera.transform.position.z) * 0.5f;
            // The wind-up point sits 2.8 such units behind the note, against its slash direction.
            Vector2 start = noteScreen - outward * screenMeters * 2.8f;
            // Within 12 ms of the hit the pointer jumps to the mirrored point ahead, so one
            // frame's mouse delta crosses the note in its direction; afterwards the pointer is
            // never pulled back for the same note.
            if (remaining < 0.012f) { swung = true; start = noteScreen + outward * screenMeters * 2.8f; }
            else if (swung) return;
            Queue(start);
        }
        /// <summary>
        /// Puts the saber at a 3x3 grid of screen points. At each point the blade must be level,
        /// and its start, its end and a point 0.56 layout units behind the start must all sit
        /// inside the viewport with a 1% margin and in front of the camera.
        /// </summary>
        bool HorizontalSaber()
        {
            var s = app.Stage; bool ok = true;
            foreach (float u in new[] { 0f, .5f, 1f }) foreach (float v in new[] { 0f, .5f, 1f })
                {
                    s.Saber(new Vector2(Screen.width * u, Screen.height * v), true);
                    ok &= Mathf.Abs(s.BladeStart.y - s.BladeEnd.y) < .00001f;
                    var direction = (s.BladeEnd - s.BladeStart).normalized;
                    var points = new[] { s.BladeStart - direction * .56f * s.LayoutScale, s.BladeStart, s.BladeEnd };
                    foreach (var p in points) { Vector3 vp = s.Camera.WorldToViewportPoint(p); ok &= vp.x >= .01f && vp.x <= .99f && vp.y >= .01f && vp.y <= .99f && vp.z > .1f; }
                }
            s.Saber(new Vector2(Screen.width * .5f, Screen.height * .5f), false); return ok;
        }
        /// <summary>
        /// For each of the eight indices, the unit vector at i*45° must match, its reverse and its
        /// 90° counter-clockwise turn must not, and index -1 must accept the reverse.
        /// </summary>
        bool StrictDirections()
        {
            bool ok = true;
            for (int i = 0; i < 8; i++)
            {
                Vector2 outward = new Vector2(Mathf.Cos(i * Mathf.Deg2Rad * 45f), Mathf.Sin(i * Mathf.Deg2Rad * 45f));
                ok &= HitMath.DirectionMatches(outward, i) && !HitMath.DirectionMatches(-outward, i) &&
                    !HitMath.DirectionMatches(new Vector2(-outward.y, outward.x), i) && HitMath.DirectionMatches(-outward, -1);
            }
            return ok;
        }
        IEnumerator VisualChecks()
        {
            // Waits up to 3 s of unscaled time, so a missing SceneFrost gives a failed check
            // instead of a hang.
            float readyDeadline = Time.realtimeSinceStartup + 3f;
            while ((!SceneFrost.Instance || !SceneFrost.Instance.Ready) && Time.realtimeSinceStartup < readyDeadline) yield return null;
            Check(SceneFrost.Instance && SceneFrost.Instance.Ready, "Frost is a valid persistent render texture");
            app.UI.OpenSettings(); yield return null;
            // First throws if no field has exactly this name, which ends the coroutine.
            var search = app.UI.GetComponentsInChildren<InputField>().First(f => f.name == "Input 設定を検索"); search.text = "RGB"; yield return null;
            // Each slider is found by a name containing the channel word; the values are compared
            // within .001 below, and GameSettings.Load() confirms the custom-color flag reached
            // storage.
            foreach (var pair in new[] { ("RED", .16f), ("GREEN", .8f), ("BLUE", .6f) }) FindObjectsByType<Slider>().First(s => s.name.Contains("ソード " + pair.Item1)).value = pair.Item2;
            Color rgb = app.Settings.SaberColor;
            Check(Mathf.Abs(rgb.r - .16f) < .001f && Mathf.Abs(rgb.g - .8f) < .001f && Mathf.Abs(rgb.b - .6f) < .001f && GameSettings.Load().customSaberColor, "RGB sliders update and persist independent channels");
            yield return Capture("visual-rgb-settings.png");
            search.text = "ノーツの切断音"; yield return null;
            // Each cut sound's button is clicked in turn, and both the live and the reloaded
            // settings must hold that sound's index.
            for (int sound=0; sound<GameSettings.CutSoundNames.Length; sound++) { yield return Click("Button " + GameSettings.CutSoundNames[sound]); Check(app.Settings.hitSound == sound && GameSettings.Load().hitSound == sound, "Select and preview cut sound " + GameSettings.CutSoundNames[sound]); }
            yield return Capture("visual-sound-settings.png");
            // autoplay hands control to LateUpdate; after 9 s of real time more than three hits
            // are required.
            app.UI.CloseSettings(); app.Difficulty = 2; app.StartRun(); app.IsPractice = true; autoplay = true;
            yield return new WaitForSecondsRealtime(9f);
            yield return Capture("visual-rgb-gameplay.png");
            Check(app.Hits > 3, "RGB saber retains playable collision");
            // Captures both stages at high quality with the custom color off, giving the effects
            // 0.7 s to settle.
            for (int stage=0; stage<2; stage++)
            {
                app.Settings.stage = stage;
                app.Settings.customSaberColor = false;
                app.Settings.quality = 2; app.Settings.bloom = 1f; app.Settings.environment = 1f; app.ApplySettings(false);
                yield return new WaitForSecondsRealtime(.7f);
                yield return Capture("visual-blue-stage-" + stage + ".png");
            }
            yield return new OceanSpectrumCheck(0) { runner = this };
            // Lowest values for distance, FOV, approach and quality and the largest note size; the
            // saber check below runs at this setting.
            app.Settings.bloom = 0f; app.Settings.environment = 0f; app.Settings.approach = 1f; app.Settings.hitDistance = 2.8f; app.Settings.fov = 60f; app.Settings.noteSize = 1.15f; app.Settings.quality = 0; app.ApplySettings(false);
            yield return new WaitForSecondsRealtime(1.2f); yield return Capture("visual-minimum.png");
            Check(HorizontalSaber(), "Close saber remains visible at minimum distance and FOV");
            // The upper extremes come next, then autoplay is turned off and the app returns home.
            app.Settings.bloom = 1f; app.Settings.environment = 3f; app.Settings.approach = 5f; app.Settings.hitDistance = 5f; app.Settings.fov = 90f; app.Settings.quality = 2; app.ApplySettings(false);
            yield return new WaitForSecondsRealtime(2f);
            yield return Capture("visual-maximum.png"); autoplay = false; app.GoHome();
        }
        /// <summary>
        /// Pointer positions mirrored at 25% and 75% width must yield blade x values that negate
        /// each other at equal y, and a centered blade must be vertical. A direction-0 note at the
        /// origin must be hit by a blade moving from x -2..-1 to 1..2 along y=0 and missed at y=2.
        /// </summary>
        bool PlanarSaber()
        {
            var s = app.Stage; bool ok = true;
            foreach (float y in new[] { .1f, .5f, .9f })
            {
                s.Saber(new Vector2(Screen.width * .25f, Screen.height * y), true);
                Vector3 ls = s.BladeStart, le = s.BladeEnd;
                s.Saber(new Vector2(Screen.width * .75f, Screen.height * y), true);
                Vector3 rs = s.BladeStart, re = s.BladeEnd;
                ok &= Mathf.Abs(ls.x + rs.x) < .0001f && Mathf.Abs(le.x + re.x) < .0001f && Mathf.Abs(ls.y - rs.y) < .0001f;
            }
            s.Saber(new Vector2(Screen.width * .5f, Screen.height * .5f), true);
            ok &= Mathf.Abs(s.BladeStart.x - s.BladeEnd.x) < .00001f;
            var note = s.SpawnNote(new SlashNote{direction=0}, false);
            note.transform.position = Vector3.zero; note.transform.rotation = Quaternion.identity;
            ok &= BladeCollision.SweepPlanar(note.transform, new Vector3(-2, 0, 0), new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0), out _, out _);
            ok &= !BladeCollision.SweepPlanar(note.transform, new Vector3(-2, 2, 0), new Vector3(-1, 2, 0), new Vector3(1, 2, 0), new Vector3(2, 2, 0), out _, out _);
            s.Despawn(note); s.Saber(Vector2.zero, false);
            return ok;
        }
        /// <summary>
        /// True when no note sits near center (|x| ≤ .7 with y within .01 of 2.05); an empty chart
        /// passes.
        /// </summary>
        static bool CenterRecovery(List<SlashNote> chart) => chart.All(note => Mathf.Abs(note.x) > .7f || Mathf.Abs(note.y - 2.05f) > .01f);
        bool ReadabilityAtExtremes(SongEntry song)
        {
            // Settings are saved as JSON so the 4×2×2×2 = 32 combinations can be undone
            // afterwards.
            string saved = JsonUtility.ToJson(app.Settings); bool ok = true;
            foreach (float aspect in new[] { 3f/4, 1024f/768, 16f/9, 2560f/1080 })
                foreach (float fov in new[] { 60f, 90f })
                    foreach (float hit in new[] { 2.8f, 5f })
                        foreach (float size in new[] { .85f, 1.15f })
                        {
                            app.Settings.fov = fov; app.Settings.hitDistance = hit; app.Settings.noteSize = size; app.ApplySettings(false);
                            // The aspect is forced directly; ResetAspect at the end makes the
                            // camera follow the screen again.
                            app.Stage.Camera.aspect = aspect;
                            var chart = ChartGenerator.Generate(song.analysis, 4);
                            foreach (var note in chart)
                            {
                                Vector3 p = app.Stage.NotePosition(note);
                                foreach (float dx in new[] { -1f, 1f })
                                {
                                    // Two diagonal corners at ±0.66×size×LayoutScale must stay
                                    // inside a 1.5% viewport margin.
                                    Vector3 vp = app.Stage.Camera.WorldToViewportPoint(p + new Vector3(dx * .66f * size, dx * .66f * size, 0) * app.Stage.LayoutScale);
                                    ok &= vp.x > .015f && vp.x < .985f && vp.y > .015f && vp.y < .985f;
                                }
                            }
                        }
            app.Stage.Camera.ResetAspect(); app.Settings = JsonUtility.FromJson<GameSettings>(saved); app.ApplySettings(false);
            return ok;
        }
        /// <summary>
        /// Slices the Crystal mesh with a tilted plane. Each half needs vertices and at least three
        /// triangles in submesh 1, all its vertices on its own side (part 0 positive, part 1
        /// negative) within .0001, and submesh 1 lying on the plane. The halves are destroyed here.
        /// </summary>
        bool SliceFollowsPlane()
        {
            var note = app.Stage.SpawnNote(new SlashNote { direction = 0 }, false);
            var mesh = note.transform.Find("Crystal").GetComponent<MeshFilter>().sharedMesh;
            var plane = new Plane(new Vector3(.7f, .3f, 0).normalized, new Vector3(.08f, .04f, 0));
            var parts = MeshSlicer.Slice(mesh, plane); bool ok = true;
            for (int i = 0; i < 2; i++)
            {
                float sign = i == 0 ? 1 : -1;
                ok &= parts[i].vertexCount > 0 && parts[i].GetTriangles(1).Length >= 9;
                ok &= parts[i].vertices.All(v => plane.GetDistanceToPoint(v) * sign >= -.0001f);
                ok &= parts[i].GetTriangles(1).All(v => Mathf.Abs(plane.GetDistanceToPoint(parts[i].vertices[v])) < .0001f);
                Object.Destroy(parts[i]);
            }
            app.Stage.Despawn(note); return ok;
        }
        bool WholeBladeHits()
        {
            var note = app.Stage.SpawnNote(new SlashNote { direction = 1 }, false);
            note.transform.position = Vector3.zero;
            // A direction-1 note must spawn turned 45° about z, with an unrotated Direction child
            // and no LineRenderers.
            bool ok = Mathf.Abs(Mathf.DeltaAngle(note.transform.eulerAngles.z, 45f)) < .01f && note.transform.Find("Direction").localRotation == Quaternion.identity
                && note.GetComponentsInChildren<LineRenderer>().Length == 0;
            note.transform.rotation = Quaternion.identity;
            // A slanted 1.5-unit blade swept 2 units right at three heights must hit each time.
            foreach (float y in new[] { -.55f, 0f, .55f })
            {
                Vector3 start = new Vector3(-1f, y - .75f, -.3f), end = new Vector3(-1f, y + .75f, .3f);
                Vector3 nextStart = start + Vector3.right * 2f, nextEnd = end + Vector3.right * 2f;
                ok &= BladeCollision.Sweep(note.transform, start, end, nextStart, nextEnd, 0, out _, out _, out _);
            }
            app.Stage.Despawn(note); return ok;
        }
        IEnumerator Click(string namePrefix)
        {
            // Waits 0.26 s of unscaled time before searching.
            yield return new WaitForSecondsRealtime(.26f);
            var matches = FindObjectsByType<Button>().Where(b => b.gameObject.activeInHierarchy).ToArray();
            // An exact name match wins over a prefix match, using ordinal comparison.
            var button = matches.FirstOrDefault(b => b.name == namePrefix) ?? matches.FirstOrDefault(b => b.name.StartsWith(namePrefix, StringComparison.Ordinal));
            if (!button) { Check(false, "Button exists: " + namePrefix); yield break; }
            var rt = button.GetComponent<RectTransform>();
            var scroller = button.GetComponentInParent<ScrollRect>();
            if (scroller)
            {
                var localCenter = scroller.viewport.InverseTransformPoint(rt.TransformPoint(rt.rect.center));
                if (!scroller.viewport.rect.Contains(localCenter))
                {
                    // Moves the content by the vertical gap to the viewport center: a button 300
                    // below center gives correction 300, shifting the content up.
                    float correction = scroller.viewport.rect.center.y - localCenter.y;
                    scroller.content.anchoredPosition += Vector2.up * correction;
                    scroller.StopMovement(); Canvas.ForceUpdateCanvases(); yield return null;
                }
            }
            // A null camera treats world space as screen space, which holds for overlay canvases.
            var center = RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
            yield return ClickPoint(center);
        }
        IEnumerator ClickPoint(Vector2 point)
        {
            // The pointer is moved with no button held and given two frames to hover before
            // pressing.
            Queue(point); yield return null; yield return null;
            var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = point }; var hits = new List<UnityEngine.EventSystems.RaycastResult>();
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(data, hits);
            // Logs the top two raycast hits for diagnosing clicks that land on the wrong object.
            Debug.Log("QA click " + point + " -> " + string.Join(" / ", hits.Take(2).Select(t => t.gameObject.name)));
            // Press for two frames, release, then wait three frames for click handlers.
            Queue(point, 1); yield return null; yield return null;
            Queue(point, 0);
            yield return null; yield return null; yield return null;
        }
        /// <summary>
        /// Does nothing without testMouse. MakeCurrent makes the test device the current mouse.
        /// </summary>
        void Queue(Vector2 point, ushort buttons = 0)
        {
            if (testMouse != null)
            {
                testMouse.MakeCurrent();
                // While running, delta is the gap to PointerPosition divided by sensitivity (100
                // px at sensitivity 2 gives 50); otherwise it is zero.
                InputSystem.QueueStateEvent(testMouse, new MouseState { position = point, delta = app && app.Running ? (point - app.PointerPosition) / app.Settings.sensitivity : Vector2.zero, buttons = buttons });
            }
        }
        IEnumerator Capture(string name)
        {
            // Two frames plus end of frame let settings changes render before the shot.
            yield return null; yield return null; yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, name));
            yield return null;
        }
        /// <summary>
        /// Writes a mono 16-bit PCM WAV at 22050 Hz: RIFF size is 36 plus the data bytes, fmt chunk
        /// 16, format 1, byte rate rate*2, block align 2.
        /// </summary>
        static void WriteFixture(string path)
        {
            int rate = 22050, count = 485100; // 22 s
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + count * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(count * 2);
            for (int i = 0; i < count; i++)
            {
                // Every half second a chirp starts whose frequency falls from 180 Hz toward 100 Hz
                // under an exp(-35t) envelope, giving 120 onsets a minute; peak 0.7.
                double t = (double)i / rate; double phase = t % .5; double env = Math.Exp(-phase * 35); double v = Math.Sin(2 * Math.PI * (100 * phase + 80 * (1 - Math.Exp(-phase * 35)) / 35)) * env * 0.7;
                // A faint 220 Hz tone lifts the peak to 0.745, under full scale; samples after 18
                // s are silent, leaving 4 s of silence.
                v += .045 * Math.Sin(t * 2 * Math.PI * 220); w.Write((short)(t < 18 ? v * 32767 : 0));
            }
        }
        void OnDestroy()
        {
            // Runs only if settings were saved; a missing manifest is replaced by an empty song
            // list.
            if (savedSettings != null)
            {
                var restored = JsonUtility.FromJson<GameSettings>(savedSettings); restored.Save();
                if (app) { app.Settings = restored; app.Songs = savedSongs; }
                var manifest = Path.Combine(GameStorage.Root, "library.json");
                File.WriteAllText(manifest, savedManifest ?? "{\"songs\":[]}");
                GamePrefs.SetString("HopSlash.LastAudioFolder", savedFolder);
                GamePrefs.SetString("HopSlash.LastImageFolder", savedImageFolder ?? "");
                GamePrefs.Save();
            }
            if (capturedCollections)
            {
                // Each file is rewritten from saved text, or deleted if nothing was saved, then
                // reloaded into app.
                if (savedHistory != null) File.WriteAllText(PlayHistory.FilePath, savedHistory); else if (File.Exists(PlayHistory.FilePath)) File.Delete(PlayHistory.FilePath);
                if (savedHistoryBackup != null) File.WriteAllText(PlayHistory.FilePath + ".bak", savedHistoryBackup); else if (File.Exists(PlayHistory.FilePath + ".bak")) File.Delete(PlayHistory.FilePath + ".bak");
                if (app) app.History = PlayHistory.Load();
                if (savedCollections != null) File.WriteAllText(MapCollections.FilePath, savedCollections); else if (File.Exists(MapCollections.FilePath)) File.Delete(MapCollections.FilePath);
                if (app) app.Collections = MapCollections.Load();
            }
            Application.logMessageReceived -= Log; Active = false;
            // The test mouse is removed and the previous mouse re-enabled and made current.
            if (testMouse != null && testMouse.added) InputSystem.RemoveDevice(testMouse);
            if (previousMouse != null && previousMouse.added) { InputSystem.EnableDevice(previousMouse); previousMouse.MakeCurrent(); }
            if (originalInputSettings)
            {
                // The original input settings are put back before the generated object is
                // destroyed.
                var generated = InputSystem.settings;
                InputSystem.settings = originalInputSettings;
                Destroy(generated);
            }
        }
    }
}
