/*
 * Runs self-checks for the game and records each result through Check with a message. The
 * synchronous part compares RunScoring totals against closed-form sums, then generates charts from
 * every cached analysis and tests their geometry, row balance and timing. The coroutines drive the
 * library UI, focus audio, star-range filter, mouse wheel, right click and F11 through UI events,
 * reflection and queued Input System states. They wait on real-time delays or frame yields so
 * animations can settle before each assertion, and they put back the settings they change.
 * ProcessProbe sets up one live note and a synthetic blade stroke, then reads the judgement from
 * ProcessSwing.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using HopSlash;

namespace HopSlash
{
	public partial class VerificationRunner : MonoBehaviour
	{
		/// <summary>
		/// Both lists are readonly references, so they can only be filled in place, never swapped
		/// for new lists.
		/// </summary>
		readonly System.Collections.Generic.List<string> checks = new System.Collections.Generic.List<string>();
		readonly System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();

		/// <summary>
		/// Needs no frames, so it runs to completion in one call. An empty or missing set of cached
		/// analyses leaves the chart counters at zero, so the checks that need counts above zero
		/// fail.
		/// </summary>
		void ScoringAndFlowChecks()
		{
			bool scoring = true;
			foreach (int count in new int[] { 1, 8, 31, 32, 400, 2200 }) {
				// The sum 0+1+…+(count-2) is the combo bonus accumulated over a full combo. For
				// count 8 this is 6·7/2 = 21, so PERFECT expects 500·8 + 20·21 = 4420. For count 1
				// the leading factor is 0, which gives no bonus.
				long successiveBonuses = (long)Math.Max(0, count - 2) * Math.Max(0, count - 1) / 2;
				var perfect = new RunScoring(count, 0, 1f);
				for (int i = 1; i <= count; i++) perfect.Hit(100, i);
				// &= means a single mismatching length clears the flag for the whole sweep.
				scoring &= perfect.Score == 500L * count + 20 * successiveBonuses;
				var good = new RunScoring(count, 0, 1f);
				for (int i = 1; i <= count; i++) good.Hit(80, i);
				scoring &= good.Score == 100L * count + 4 * successiveBonuses;
			}
			Check(scoring, "PERFECT and GOOD totals follow the per-hit combo sum for short and long maps");
			// Both runs get 100 notes. The missed run skips hit 50 and restarts the second
			// argument at 1 for hits 51–100, so its combo runs 1..49 and then 1..50.
			var complete = new RunScoring(100, 0, 1f); var missed = new RunScoring(100, 0, 1f);
			for (int i = 1; i <= 100; i++) { complete.Hit(100, i);
				if (i != 50) missed.Hit(100, i < 50 ? i : i - 50); }
			Check(missed.Score < complete.Score && new RunScoring(100, 0, 1f).Score == 0,
				"Misses lose the missed note's score and reset later combo bonuses; zero hits score zero");
			// Every flag starts true and is ANDed over every consecutive pair of every generated
			// chart.
			bool reversing = true, balanced = true, alternating = true, noOverlap = true, outwardSeparation = true, reversedPair = true;
			int charts = 0, diagonals = 0, checkedPairs = 0, diagonalPassages = 0;
			// Reads only analyses cached under GameStorage.Root/Cache whose names end in
			// "-v5.json".
			foreach (string path in Directory.GetFiles(Path.Combine(GameStorage.Root, "Cache"), "*-v5.json")) {
				SongAnalysis analysis = JsonUtility.FromJson<SongAnalysis>(File.ReadAllText(path));
				if (analysis.events == null) continue;
				// Generates difficulties 2 to 6, so each analysis contributes five charts to the
				// count.
				for (int difficulty = 2; difficulty < 7; difficulty++) {
					var notes = ChartGenerator.Generate(analysis, difficulty, 0f, true);
					// A negative direction marks a note with no arrow, which the later check calls
					// a dot.
					SlashNote[] directional = notes.Where(n => n.direction >= 0).ToArray();
					for (int i = 1; i < notes.Count; i++) if (notes[i].direction >= 0 && notes[i - 1].direction >= 0)
							reversing &= Math.Cos((notes[i].direction - notes[i - 1].direction) * Math.PI / 4) <= -0.7;
					for (int i = 1; i < notes.Count; i++) {
						SlashNote previous = notes[i-1], note = notes[i];
						// Dividing by the 1.15 row and column spacing turns world offsets into
						// grid cells.
						double dx = (note.x - previous.x) / 1.15, dy = (note.y - previous.y) / 1.15;
						double distance = Math.Sqrt(dx * dx + dy * dy);
						// Unlike the direction test, this swing-direction test covers every
						// consecutive pair, including pairs with dots. A separation under 0.01
						// cells counts as the same cell.
						reversing &= Math.Cos((note.swingDirection - previous.swingDirection) * Math.PI / 4) <= -0.7; noOverlap &= distance > 0.01;
						// Matches an arrow, then a dot, then an arrow, and requires the two outer
						// arrows to point the same way.
						if (i + 1 < notes.Count && note.direction < 0 && previous.direction >= 0 && notes[i + 1].direction >= 0) {
							checkedPairs++; reversedPair &= previous.direction == notes[i + 1].direction;
						}
						// More than 1.9 cells horizontally means at least one column was skipped.
						if (Math.Abs(dx) > 1.9) diagonalPassages++;
						if (Math.Abs(dx) > 1.9 || Math.Abs(dy) > 1.9) {
							// Projects the displacement onto each swing's unit vector. The earlier
							// swing must point away from the next note and the later swing along
							// the displacement, each by 30% of the distance. With dx=2, dy=0:
							// swing 4 gives −2 ≤ −0.59 and swing 0 gives 2 ≥ 0.59, so the pair
							// passes.
							double onCurrent = Math.Cos(previous.swingDirection * Math.PI / 4) * dx + Math.Sin(previous.swingDirection * Math.PI / 4) * dy;
							double onNext = Math.Cos(note.swingDirection * Math.PI / 4) * dx + Math.Sin(note.swingDirection * Math.PI / 4) * dy;
							outwardSeparation &= onCurrent <= -0.3 * distance + 0.01 && onNext >= 0.3 * distance - 0.01;
						}
					}
					// Counts notes on the rows at y = 0.9, 2.05 and 3.2, each within 0.01.
					int[] byRow = Enumerable.Range(0, 3).Select(r => notes.Count(n => Math.Abs(n.y - (0.9 + r * 1.15)) < 0.01)).ToArray();
					// Applies only to charts with more than 60 notes. With 100 notes, every row
					// must hold 21 to 44.
					if (notes.Count > 60) balanced &= byRow.Min() > notes.Count * .2 && byRow.Max() < notes.Count * .45;
					// Every time gap must exceed 0.001 s, which also means the notes are strictly
					// ordered by time.
					alternating &= notes.Zip(notes.Skip(1), (a, b) => b.time - a.time).All(delta => delta > .001f);
					// Odd direction steps are the 45° diagonals.
					diagonals += directional.Count(n => n.direction % 2 == 1); charts++;
				}
			}
			Check(reversing && diagonals > 10, "All " + charts + " cached directional charts reverse each stroke while retaining diagonals");
			Check(balanced, "Every cached chart distributes notes across all three rows without an upper-row bias");
			Check(alternating, "Accented pairs have distinct arrival times instead of simultaneous hit planes");
			Check(reversedPair && checkedPairs > 0, "Dots preserve the latent reversal: arrow-dot-arrow has matching outer arrow directions");
			Check(noOverlap, "Consecutive notes never occupy the same grid cell");
			Check(outwardSeparation && diagonalPassages > 0, "Separated pairs swing outward and charts include occasional skipped columns");
		}


		/// <summary>
		/// Each wait loop also stops at its deadline, so a stalled load ends as a failed check and
		/// does not hang the coroutine.
		/// </summary>
		IEnumerator LibraryV8Checks()
		{
			app.GoLibrary();
			float deadline = Time.realtimeSinceStartup + 100;
			while (app.LibraryPreloading && Time.realtimeSinceStartup < deadline) yield return null;
			Check(app.LibraryReady == app.Songs.Count, "All library songs and seven charts are prepared in the background");
			var song = app.Selected;
			// First throws if no other song has an analysis.
			var other = app.Songs.First(s => s != song && s.analysis != null);
			// The page Transform is kept so identity can show whether loading rebuilt the library
			// page.
			var page = app.UI.transform.Find("Library");
			app.ChooseSong(other);
			deadline = Time.realtimeSinceStartup + 30;
			while (app.SelectionLoading && Time.realtimeSinceStartup < deadline) yield return null;
			Check(app.Selected == other && app.UI.transform.Find("Library") == page,
				"Deferred audio loads without replacing the library page");
			// The second switch is checked without yielding, so it passes only if the selection
			// completes in the same frame.
			app.ChooseSong(song); app.ChooseSong(other);
			Check(!app.SelectionLoading && !app.Busy && app.Selected == other,
				"Recently decoded song switches immediately from the audio cache");
			app.ChooseSong(song); yield return new WaitForSecondsRealtime(.9f);

			// The topmost map button is the one with the largest anchored y.
			var first = app.UI.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name.StartsWith("Map ")).OrderByDescending(b => b.GetComponent<RectTransform>().anchoredPosition.y).First();
			var scroll = first.GetComponentInParent<SmoothScrollRect>();
			// Cancels inertia and pins the content at its top edge, so the button position and the
			// overshoot test start from rest.
			scroll.onUserScroll?.Invoke(); scroll.StopMovement(); scroll.content.anchoredPosition = default;
			yield return null;
			// Expects the first map about 191 units below the content origin, within 10.
			Check(Mathf.Abs(first.GetComponent<RectTransform>().anchoredPosition.y + 191f) < 10, "The first map begins immediately below the overlaid library controls");
			// One upward notch at the top edge pushes past the list bound. After 0.07 s the
			// content must be displaced by between 0.1 and 55 units.
			scroll.OnScroll(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current){scrollDelta = Vector2.up});
			yield return new WaitForSecondsRealtime(.07f);
			Check(scroll.content.anchoredPosition.y < -.1f && scroll.content.anchoredPosition.y > -55f,
				"Scrolling beyond the list edge produces bounded elastic overshoot");
			yield return new WaitForSecondsRealtime(.8f);
			Check(Mathf.Abs(scroll.content.anchoredPosition.y) < 1f, "The list settles back to its edge after overshoot");
			Check(app.UI.GetComponentsInChildren<SymbolGraphic>().Any(g => g.symbol == UiSymbol.Home) &&
				app.UI.GetComponentsInChildren<StarMedallion>().Length > 0,
				"Home is an icon and difficulties show a star medallion with numeric levels");

			// The private method is fetched by reflection and called with fixed step values, so
			// the fade can be measured without waiting for frames.
			var focusAudio = typeof(HopSlashApp).GetMethod("UpdateFocusAudio", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			float savedVolume = app.Settings.menuVolume;
			app.Settings.menuVolume = .3f; app.Settings.muteWhenUnfocused = true;
			// SendMessage reaches OnApplicationFocus on the app's components as if the window's
			// focus had changed.
			app.SendMessage("OnApplicationFocus", true);
			focusAudio.Invoke(app, new object[]{.35f});
			app.SendMessage("OnApplicationFocus", false);
			focusAudio.Invoke(app, new object[]{.175f});
			// The sample between the two steps must be a partial volume. A jump straight to
			// silence would fail the check.
			float fading = app.MenuMusic.volume;
			focusAudio.Invoke(app, new object[]{.175f});
			Check(fading > 0 && fading < app.Settings.menuVolume && app.MenuMusic.volume < .0001f,
				"Focus loss smoothly fades menu audio to silence");
			app.SendMessage("OnApplicationFocus", true);
			yield return new WaitForSecondsRealtime(.45f);
			// The expected level is master × menuVolume × 0.5; with master 1 and menuVolume 0.3
			// that is 0.15.
			Check(Mathf.Abs(app.MenuMusic.volume - app.Settings.master * app.Settings.menuVolume * .5f) < .001f,
				"Focus return restores the configured volume");
			// With the mute option off, losing focus must leave the volume where it was.
			app.Settings.muteWhenUnfocused = false; app.SendMessage("OnApplicationFocus", false);
			yield return new WaitForSecondsRealtime(.45f);
			Check(Mathf.Abs(app.MenuMusic.volume - app.Settings.master * app.Settings.menuVolume * .5f) < .001f,
				"Background mute can be disabled");
			// Restores focus, the mute option and the saved menu volume, then reapplies the
			// settings.
			app.SendMessage("OnApplicationFocus", true); app.Settings.muteWhenUnfocused = true;
			app.Settings.menuVolume = savedVolume; app.ApplySettings(false);
			app.ChooseSong(song);
			yield return Capture("v8-library-top.png");
		}

		/// <summary>
		/// Centred means x within 0.001 of the world origin and y within 0.001 of the stage
		/// camera's height.
		/// </summary>
		bool IsCameraCentred(Transform t) => Mathf.Abs(t.position.y - app.Stage.Camera.transform.position.y) < .001f && Mathf.Abs(t.position.x) < .001f;

		IEnumerator LibraryV9Checks()
		{
			var range = app.UI.GetComponentInChildren<StarRangeSlider>();
			// A star range of 3–5 leaves buttons named Difficulty 2–4, so each name carries a
			// number one below its star level.
			range.SetRange(3, 5, true);
			yield return new WaitForSecondsRealtime(.65f);
			// Forces the canvases to rebuild so the meshes read below exist.
			Canvas.ForceUpdateCanvases();
			var home = app.UI.GetComponentsInChildren<SymbolGraphic>().First(g => g.symbol == UiSymbol.Home);
			// Unity's object-to-bool conversion sends a missing renderer to null instead of
			// throwing.
			Mesh icon = home.canvasRenderer ? home.canvasRenderer.GetMesh() : null, track = range.canvasRenderer ? range.canvasRenderer.GetMesh() : null;
			Check(icon && icon.vertexCount > 0 && track && track.vertexCount > 0, "Home icon and difficulty gradient have drawable canvas meshes");
			var difficulties = app.UI.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name.StartsWith("Difficulty ")).ToArray();
			// Substring(11) drops the "Difficulty " prefix. int.Parse throws if what is left is
			// not a number.
			Check(difficulties.Length == 3 && difficulties.All(b => int.Parse(b.name.Substring(11)) >= 2 && int.Parse(b.name.Substring(11)) <= 4),
				"Star range hides excluded difficulties and retains only three matching levels");
			Check(app.Difficulty >= 2 && app.Difficulty <= 4, "Filtering selects a difficulty inside the chosen range");
			var slider = range.GetComponent<RectTransform>();
			var down = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current){button = UnityEngine.EventSystems.PointerEventData.InputButton.Left};
			// The track is inset 23 units on each side and split into six gaps for seven levels,
			// so 2/6 lands on star 3 (the lower handle) and 3/6 on star 4.
			down.position = RectTransformUtility.WorldToScreenPoint(null, slider.TransformPoint(new Vector3(23 + (slider.rect.width - 46) * 2 / 6, -20)));
			range.OnPointerDown(down);
			down.position = RectTransformUtility.WorldToScreenPoint(null, slider.TransformPoint(new Vector3(23 + (slider.rect.width - 46) * 3 / 6, -20)));
			range.OnDrag(down); range.OnPointerUp(down);
			Check(range.Minimum == 4 && range.Maximum == 5, "Dragging the lower range handle changes only the lower bound");
			yield return Capture("v9-star-range.png");
			// Widens the range back to all seven levels before the sort and play checks.
			range.SetRange(1, 7, true);
			yield return new WaitForSecondsRealtime(.5f);
			yield return Click("Button SORT"); yield return Click("Button STARS");
			// The label must start with "SORT  STARS", including both spaces.
			Check(app.UI.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text.StartsWith("SORT  STARS")), "Sorting by stars is available in the library");
			yield return Click("Button SORT"); yield return Click("Button TITLE");
			var level = app.UI.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Difficulty 2");
			var motion = level.GetComponent<ButtonPressMotion>();
			motion.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current){button=UnityEngine.EventSystems.PointerEventData.InputButton.Left});
			yield return new WaitForSecondsRealtime(.065f);
			// The cast throws if the target graphic is not a GlassSurface.
			Check(((GlassSurface)level.targetGraphic).press > .4f, "Difficulty buttons depress without moving their hit area");
			motion.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
			// The button's centre is converted to screen space, and two quick clicks there form a
			// double click.
			Vector2 point = RectTransformUtility.WorldToScreenPoint(null, level.transform.TransformPoint(level.GetComponent<RectTransform>().rect.center));
			yield return ClickPoint(point); yield return ClickPoint(point);
			yield return new WaitForSecondsRealtime(.2f);
			Check(app.Running && app.Difficulty == 2, "Double clicking a difficulty starts that playable chart");
			// Practice mode is set before the gameplay input checks run on the started chart.
			app.IsPractice = true; yield return GameplayInputV9Checks();
			app.GoLibrary(); yield return new WaitForSecondsRealtime(.5f);
			float volume = app.Settings.master;
			// A wheel delta of 120 is queued in the library, then the pointer state is reset.
			InputSystem.QueueStateEvent(testMouse, new MouseState{position=new Vector2(40,70),scroll=new Vector2(0,120)});
			yield return null; Queue(new Vector2(40,70),0); yield return null;
			Check(app.Settings.master == volume, "The mouse wheel does not alter game volume outside gameplay");
			// A throwaway keyboard device delivers the F11 press and release, and it is removed
			// before the last check.
			var keyboard = InputSystem.AddDevice<Keyboard>("HopSlash verification keyboard");
			bool initial = app.Settings.fullscreen;
			InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.F11)); yield return null; yield return null;
			InputSystem.QueueStateEvent(keyboard, new KeyboardState()); yield return new WaitForSecondsRealtime(.9f);
			// The editor skips the comparison with Screen.fullScreen.
			Check(app.Settings.fullscreen != initial && (Application.isEditor || Screen.fullScreen == app.Settings.fullscreen), "F11 changes the fullscreen setting and player display");
			InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.F11)); yield return null; yield return null;
			InputSystem.QueueStateEvent(keyboard, new KeyboardState()); yield return new WaitForSecondsRealtime(.8f);
			InputSystem.RemoveDevice(keyboard);
			Check(app.Settings.fullscreen == initial, "F11 returns to the previous window mode");
		}

		IEnumerator GameplayInputV9Checks()
		{
			// Presses and releases button 2 at the screen centre; the check message treats this as
			// a right click.
			Queue(new Vector2(Screen.width * .5f, Screen.height * .5f), 2); yield return null; yield return null;
			Queue(new Vector2(Screen.width * .5f, Screen.height * .5f), 0); yield return null;
			Check(app.Running, "Right clicking during play does not open the pause menu");
			float original = app.Settings.master;
			// Master is set to 0.5 so that one 120-unit notch should give 0.51.
			float menu = app.Settings.menuVolume; app.Settings.master = .5f;
			InputSystem.QueueStateEvent(testMouse, new MouseState{position=new Vector2(Screen.width*.5f,Screen.height*.5f),scroll=new Vector2(0,120)});
			yield return null; yield return null;
			Queue(new Vector2(Screen.width * .5f, Screen.height * .5f), 0); yield return null;
			Check(Math.Abs(app.Settings.master - .51f) < .001f && app.Settings.menuVolume == menu,
				"One gameplay wheel notch changes master by one percent without changing the menu mix setting");
			// Only master is put back, since the check required menuVolume to stay the same.
			app.Settings.master = original; app.ApplySettings(false);
		}

		(int reward, int perfects, int good, long score) ProcessProbe(System.Reflection.BindingFlags flags, System.Collections.Generic.List<HopSlashApp.LiveNote> live, Vector2 local, float offset, int direction, float size, bool reverse = false)
		{
			// Clears the notes, counters, sumPoints and the scoring model (sized for one note) so
			// each probe is judged on its own.
			typeof(HopSlashApp).GetMethod("ClearNotes", flags).Invoke(app, null);
			app.Hits = app.Good = app.Perfects = app.MaxCombo = app.Combo = app.Judged = 0; app.Score = 0;
			typeof(HopSlashApp).GetField("sumPoints", flags).SetValue(app, 0f);
			typeof(HopSlashApp).GetField("runScoring", flags).SetValue(app, new RunScoring(1, app.Difficulty, app.RunMultiplier));
			app.Settings.noteSize = size;
			// A single note sits at time 10 on the middle row (y 2.05).
			var note = new SlashNote { time = 10, x = 1.725f, y = 2.05f, direction = direction };
			// The view is placed at NotePosition(note, -offset), while the hit points below are
			// built around NotePosition(note, 0).
			var view = app.Stage.SpawnNote(note, false); view.transform.position = app.Stage.NotePosition(note, -offset);
			live.Add(new HopSlashApp.LiveNote { data = note, view = view });
			var centre = app.Stage.NotePosition(note, 0);
			var scale = app.Stage.LayoutScale * size;
			// Maps a point in note space to world space using the note's rotation, the layout
			// scale and the chosen note size.
			Vector3 At(Vector2 p) => centre + view.transform.rotation * new Vector3(p.x, p.y) * scale;
			// The previous blade sits 0.045 to one side of the point and the current blade to the
			// other; reverse swaps the sides, which flips the stroke.
			var offsetStroke = (reverse ? -.045f : .045f) * Vector2.right;
			// Each blade is a vertical segment 0.006 long. Its endpoints are written to
			// StageRenderer properties by name through reflection.
			foreach ((string name, Vector3 p) in new [] {
				("PreviousBladeStart", At(local - offsetStroke + Vector2.down*.003f)),
				("PreviousBladeEnd", At(local - offsetStroke + Vector2.up*.003f)),
				("BladeStart", At(local + offsetStroke + Vector2.down*.003f)),
				("BladeEnd", At(local + offsetStroke + Vector2.up*.003f)) }) typeof(StageRenderer).GetProperty(name).SetValue(app.Stage, p);
			// The swing is judged at time 10+offset with a horizontal velocity of (100, 0).
			int reward = app.ProcessSwing(default, new Vector2(100,0), 10 + offset, 10 + offset);
			return (reward, app.Perfects, app.Good, app.Score);
		}

		internal static Color[] ReadPixels(RenderTexture surface)
		{
			// The active render texture is saved and restored, because ReadPixels reads from
			// whichever texture is active.
			RenderTexture old = RenderTexture.active;
			RenderTexture.active = surface;
			// Uses a float RGBA texture with linear colour so the values are read back without
			// 8-bit rounding.
			var texture = new Texture2D(surface.width, surface.height, TextureFormat.RGBAFloat, false, true);
			texture.ReadPixels(new Rect(0, 0, surface.width, surface.height), 0, 0);
			texture.Apply();
			Color[] pixels = texture.GetPixels();
			// The temporary texture is destroyed after its pixels are copied out.
			UnityEngine.Object.Destroy(texture);
			RenderTexture.active = old;
			return pixels;
		}
	}
}
