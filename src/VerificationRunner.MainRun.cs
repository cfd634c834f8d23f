/*
 * Drives an end-to-end verification pass of the running game as a coroutine. It waits for the app
 * to boot with an analysed song, snapshots settings, the song list, the library manifest, folder
 * preferences, collections and play history, and then runs one of several check suites chosen by
 * command-line flags. Each check records a PASS or FAIL line; mouse clicks, captures and the
 * autoplay flag drive the live UI and gameplay in between. The full pass restores the snapshot
 * before the final summary checks, then saves the results and, in a player build, can quit with an
 * exit code of 1 when anything failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

namespace HopSlash
{
public partial class VerificationRunner : MonoBehaviour
{
  /// <summary>
  /// Must run as a coroutine because it yields across frames for boot, clicks, loading and
  /// playback, so each step sees the UI state the previous step produced.
  /// </summary>
  IEnumerator Run()
  {
    float deadline = Time.realtimeSinceStartup + 75;
    // Both assigns and tests the app each frame; the loop ends only once an instance exists, it is
    // not busy, and the selected song has an analysis, which the tempo and chart checks below
    // depend on.
    while (!(app = HopSlashApp.Instance) || app.Busy || app.Selected?.analysis == null)
    {
      if (Time.realtimeSinceStartup > deadline)
      {
        // A boot timeout records one failure and saves the results rather than hanging forever.
        Check(false, "Boot within 75 seconds"); Save(); Active=false;
        var bootArgs=Environment.GetCommandLineArgs();
        // Exits with code 1 only in a player build started with one of the verification flags, so
        // an ordinary launch that times out keeps running.
        if(!Application.isEditor && bootArgs.Any(a=>a=="--verify-exit"||a=="--verify-youtube-only"||a=="--verify-v16"||a=="--verify-v12"||a=="--verify-visuals")) Application.Quit(1);
        Destroy(this); yield break;
      }
      yield return null;
    }
    // Settings are kept as JSON text so they can be rebuilt as a fresh object at the end,
    // untouched by the edits made during the checks.
    string originalSettings = JsonUtility.ToJson(app.Settings);
    var originalSongs = new List<SongEntry>(app.Songs);
    string manifest = Path.Combine(GameStorage.Root, "library.json");
    string priorManifest = File.Exists(manifest) ? File.ReadAllText(manifest) : null;
    string previousFolder = GamePrefs.GetString("HopSlash.LastAudioFolder", "");
    savedImageFolder = GamePrefs.GetString("HopSlash.LastImageFolder", "");
    // The collections, history and history backup files are read as raw text, with null meaning
    // the file did not exist.
    savedCollections = File.Exists(MapCollections.FilePath) ? File.ReadAllText(MapCollections.FilePath) : null;
    capturedCollections = true;
    savedHistory = File.Exists(PlayHistory.FilePath) ? File.ReadAllText(PlayHistory.FilePath) : null;
    savedHistoryBackup = File.Exists(PlayHistory.FilePath + ".bak") ? File.ReadAllText(PlayHistory.FilePath + ".bak") : null;
    // Copies the snapshot into class fields so it outlives this method's locals.
    savedSettings = originalSettings;
    savedManifest = priorManifest;
    savedFolder = previousFolder;
    savedSongs = originalSongs;
    File.WriteAllText(Path.Combine(output, "pre-verification-settings.json"), originalSettings);
    var song = app.Selected;
    Check(app.ScreenState == GameScreen.Home, "Boot opens home");
    Check(Mathf.Abs(song.analysis.bpm - 105) < 0.1f, "Solo tempo is 105 BPM (independent PCM audit)");
    // Replaces all settings with defaults in windowed mode, giving every later check the same
    // starting point.
    app.Settings = new GameSettings { fullscreen = false }; app.ApplySettings(false);
    // Each mode branch runs only its own suite and then ends the same way: record the error check,
    // then a summary check that needs every earlier entry to start with PASS, save, and quit with
    // 1 if any entry failed.
    if (Environment.GetCommandLineArgs().Contains("--verify-youtube-only"))
    {
      yield return PortableYouTubeChecks();
      Check(errors.Count==0,"No portable-import runtime errors");
      Check(checks.All(c=>c.StartsWith("PASS")),"PORTABLE CHECKS PASSED");
      Save(); Active=false; if(!Application.isEditor) Application.Quit(checks.Any(c=>c.StartsWith("FAIL"))?1:0); Destroy(this); yield break;
    }
    if (Environment.GetCommandLineArgs().Contains("--verify-v16"))
    {
      yield return RevisionV16Checks(); Check(errors.Count==0,"No runtime errors or exceptions"); Check(checks.All(c=>c.StartsWith("PASS")),"V16 CHECKS PASSED"); Save(); Active=false; if(!Application.isEditor) Application.Quit(checks.Any(c=>c.StartsWith("FAIL"))?1:0); Destroy(this); yield break;
    }
    if (Environment.GetCommandLineArgs().Contains("--verify-v12"))
    {
      // Runs the V12 through V16 suites in sequence before summarising.
      yield return RevisionV12Checks(); yield return RevisionV13Checks(); yield return RevisionV14Checks(); yield return RevisionV15Checks(); yield return RevisionV16Checks(); Check(errors.Count==0,"No runtime errors or exceptions"); Check(checks.All(c=>c.StartsWith("PASS")),"V12 CHECKS PASSED"); Save(); Active=false; if(!Application.isEditor) Application.Quit(checks.Any(c=>c.StartsWith("FAIL"))?1:0); Destroy(this); yield break;
    }
    if (Environment.GetCommandLineArgs().Contains("--verify-visuals"))
    {
      yield return VisualChecks(); Check(errors.Count==0,"No visual-mode runtime errors"); Check(checks.All(c=>c.StartsWith("PASS")),"VISUAL CHECKS PASSED"); Save(); Active=false; if(!Application.isEditor) Application.Quit(checks.Any(c=>c.StartsWith("FAIL"))?1:0); Destroy(this); yield break;
    }
    // The checks up to the first capture are synchronous and need no frames, only the analysed
    // song.
    Check(ReadabilityAtExtremes(song),"Notes remain inside the view at all size / distance / FOV endpoints");
    Check(SliceFollowsPlane(),"Mesh halves and cut caps follow the actual stroke plane");
    Check(WholeBladeHits(),"Base, middle and tip of the glowing blade all collide");
    Check(HorizontalSaber(),"Saber remains level in side view and fully visible at screen edges");
    Check(PlanarSaber(),"Sword is left/right symmetric and horizontal planar strokes collide at eye height");
    // Builds each resource name from the cut sound name with its first letter upper-cased and the
    // rest lower-cased, and requires a clip with more than 100 samples.
    Check(GameSettings.CutSoundNames.All(n => Resources.Load<AudioClip>("Audio/Cut"+char.ToUpper(n[0])+n.Substring(1).ToLowerInvariant())?.samples>100),"All four selectable cut sounds are present");
    ExpandedChecks();
    Check(StrictDirections(),"Arrow directions reject reversed and perpendicular swings; dots accept all directions");
    Check(song.analysis.events!=null && song.analysis.events.Length>100,"Audio analysis extracts musical transients");
    // Notes with pattern 2 are skipped; every other note must fall within 1 ms of a detected event
    // time.
    var normal = ChartGenerator.Generate(song.analysis,3,0f,true); Check(normal.Where(n=>n.pattern!=2).All(n=>song.analysis.events.Any(e=>Mathf.Abs(e.time-n.time)<0.001f)),"Every single generated note is anchored to an actual detected sound; accent pairs use a short stagger");
    // Groups notes into 8-second windows, so a note at 17.3 s counts in window 2; with a quietest
    // window of 10 notes, the busiest must hold more than 15.
    var counts=normal.GroupBy(n=>Mathf.FloorToInt(n.time/8f)).Select(g=>g.Count()).ToArray(); Check(counts.Max()>counts.Min()*1.5f,"Chart density follows sections rather than a constant metronome");
    var grid=ChartGenerator.Generate(song.analysis,4,0f,true);
    // Maps x to a column with x/1.15+1.5 and y to a row with (y-0.9)/1.15; both must be whole
    // numbers, so x=1.725 gives column 3 and y=2.05 gives row 1. Exactly four columns and three
    // rows must appear.
    Check(grid.All(n=>Mathf.Abs((n.x/1.15f + 1.5f)-Mathf.Round(n.x/1.15f + 1.5f))<.001f && Mathf.Abs(((n.y-.9f)/1.15f)-Mathf.Round((n.y-.9f)/1.15f))<.001f) && grid.Select(n=>Mathf.RoundToInt(n.x/1.15f + 1.5f)).Distinct().Count()==4 && grid.Select(n=>Mathf.RoundToInt((n.y-.9f)/1.15f)).Distinct().Count()==3,"Generated charts use a four-column, three-row grid");
    // Starts at zero so that difficulty 0 must produce at least one note.
    int lastCount=0;
    for(int d=0;d<7;d++)
    {
      var chart=ChartGenerator.Generate(song.analysis,d,0f,true); Check(chart.Count>lastCount,"Difficulty "+ChartGenerator.Names[d]+ " has increasing density: "+chart.Count);
      Check(CenterRecovery(chart),"Solo "+d+": middle-row central pair is completely empty");
      // Gaps between neighbouring notes must be at least about 110 ms below difficulty 5, 94 ms at
      // 5 and 78 ms at 6; a gap under 0.1 ms is allowed as a simultaneous pair.
      Check(chart.Zip(chart.Skip(1),(a,b)=>b.time-a.time).All(delta=>delta>=(d<5?.1099f:d==5?.0939f:.0779f)||Mathf.Abs(delta)<.0001f),"Difficulty "+d+" respects single-saber spacing");
      lastCount=chart.Count;
    }
    yield return Capture("01-home.png");
    yield return Click("Button PLAY");
    Check(app.ScreenState==GameScreen.Library,"Mouse click opens song selection");
    yield return RevisionChecks(); yield return LibraryV8Checks(); yield return LibraryV9Checks(); yield return RevisionV10Checks(); yield return RevisionV11Checks(); yield return RevisionV12Checks(); yield return RevisionV13Checks(); yield return RevisionV14Checks(); yield return RevisionV15Checks(); yield return RevisionV16Checks();
    yield return Capture("02-song-select.png");
    yield return Click("Button OPTION");
    Check(app.SettingsOpen,"Settings opens by mouse");
    yield return Capture("03-settings.png");
    // Accumulated with AND across every section and slider, so a single escaping corner fails the
    // one check below.
    bool contained=true;
    foreach(string section in new[]{"APPEARANCE","INPUT","AUDIO","STAGE","DISPLAY"})
    {
      yield return Click("Button "+section);
      foreach(var slider in FindObjectsByType<Slider>())
      {
        float original=slider.value;
        foreach(float endpoint in new[]{slider.minValue,slider.maxValue})
        {
          // Sets each endpoint without notifying listeners, so the settings are not changed, and
          // forces a canvas update so the handle and fill rectangles reflect the new value.
          slider.SetValueWithoutNotify(endpoint); Canvas.ForceUpdateCanvases();
          var corners=new Vector3[4]; slider.handleRect.GetWorldCorners(corners);
          var rect=slider.GetComponent<RectTransform>();
          // Handle corners are converted into the slider's local space and tested against its own
          // rectangle.
          foreach(var c in corners) contained&=rect.rect.Contains(rect.InverseTransformPoint(c));
          slider.fillRect.GetWorldCorners(corners);
          foreach(var c in corners) contained&=rect.rect.Contains(rect.InverseTransformPoint(c));
        }
        // Puts the original value back, again without firing change events.
        slider.SetValueWithoutNotify(original);
      }
    }
    Check(contained,"Every slider handle and fill stays in its bounds at both endpoints");
    yield return Click("Button AUDIO");
    float menuBefore=app.Music.volume; app.Settings.menuVolume=0; app.ApplySettings(false);
    // With menu volume at zero, the menu source must be silent while the game music volume stays
    // within 0.001 of its earlier value.
    Check(app.MenuMusic.volume==0 && Mathf.Abs(app.Music.volume-menuBefore)<.001f,"Menu volume is independent of game volume");
    app.Settings.menuVolume=.25f; app.ApplySettings(false);
    var globalSlider=FindObjectsByType<Slider>().FirstOrDefault(s=>s.name.Contains("ゲーム全体"));
    // Clicks a point 0.55 of the slider's width from its pivot and 10 units down, using a null
    // camera for the screen conversion; if no slider matches the name, no click happens and the
    // next check fails.
    if(globalSlider){ var rect=globalSlider.GetComponent<RectTransform>().rect; var p=globalSlider.transform.TransformPoint(new Vector3(rect.width*.55f,-10,0)); yield return ClickPoint(RectTransformUtility.WorldToScreenPoint(null,p)); }
    Check(Mathf.Abs(app.Settings.master-.55f)<.08f,"Mouse slider changes master volume");
    // Reloading settings from storage must give back the master value the click produced.
    Check(Mathf.Abs(GameSettings.Load().master-app.Settings.master)<.001f,"Settings persist and reload");
    yield return Click("Button ‹  CLOSE");
    Check(!app.SettingsOpen,"Settings closes by mouse");
    app.Settings.master=.45f;
    app.Settings.noFail=true; app.Settings.showGuide=true; app.ApplySettings(false);
    yield return Click("Button PLAY");
    Check(app.Running,"Mouse click starts playable track");
    // Practice mode and the autoplay flag are set after the track starts, and autoplay then steers
    // the sword for the next 11 seconds.
    app.IsPractice=true;
    autoplay=true;
    yield return new WaitForSecondsRealtime(11);
    yield return Capture("04-gameplay.png");
    // Waits up to 2 seconds for the hit count to change, so the capture that follows lands right
    // after a cut.
    int flashHit=app.Hits; float flashDeadline=Time.realtimeSinceStartup+2;
    while(app.Hits==flashHit && Time.realtimeSinceStartup<flashDeadline) yield return null;
    yield return Capture("12-cut-light-flash.png");
    Check(app.UI.GetComponentsInChildren<RingGraphic>().Any(),"Gameplay progress is a ring");
    Check(app.Hits>=8 && app.Score>0 && app.Combo>=4,"Mouse sweeps cut notes and build score/combo: hits="+app.Hits+", combo="+app.Combo);
    // The largest audio drift recorded during play must be under 80 ms.
    Check(maxAudioDrift<.08f,"DSP/audio playback alignment stays below 80 ms");
    autoplay=false;
    yield return Click("Button Ⅱ"); Check(app.ScreenState==GameScreen.Paused,"The HUD pause button pauses playback");
    // Samples the song time, waits 0.45 s, and requires it to have moved less than 1 ms.
    float frozen=app.SongTime; yield return new WaitForSecondsRealtime(.45f);
    Check(Mathf.Abs(app.SongTime-frozen)<.001f && !app.Music.isPlaying && !app.MenuMusic.isPlaying,"Pause freezes chart and silences BOTH audio sources");
    yield return Capture("05-paused.png");
    yield return Click("Button RESUME");
    // Right after resume the countdown must still be above 0.5 s, showing it restarted.
    Check(app.Running && app.Countdown>.5f,"Resume uses a new countdown");
    autoplay=true;
    yield return new WaitForSecondsRealtime(4); Check(app.Music.isPlaying,"Audio restarts after resume");
    autoplay=false;
    int oldMisses=app.Misses;
    // Queues a single button-0 event at a fixed point and then leaves the sword still for 2
    // seconds so notes pass unhit.
    Queue(new Vector2(15,15),0); yield return new WaitForSecondsRealtime(2);
    Check(app.Misses>oldMisses && app.Combo==0,"Stationary sword misses and resets combo");
    app.Settings.bloom=1;app.Settings.environment=1;app.Settings.particles=1;app.Settings.backgroundDim=.2f;
    app.ApplySettings(false);
    yield return Capture("07-maximum-light.png");
    app.Settings.bloom=0;app.Settings.environment=0;app.Settings.backgroundDim=.8f;
    app.ApplySettings(false);
    yield return Capture("08-minimum-light.png");
    // Mid-range light values are restored after the two extreme captures.
    app.Settings.bloom=.65f;app.Settings.environment=.7f;app.Settings.backgroundDim=.45f;app.ApplySettings(false);
    for(int stageIndex=0;stageIndex<3;stageIndex++)
    {
      // Cycles the three stage indices, waiting 0.4 s for each to render before capturing.
      app.Settings.stage=stageIndex; app.ApplySettings(false);
      yield return new WaitForSecondsRealtime(.4f);
      yield return Capture("stage-"+stageIndex+".png");
    }
    yield return Click("Button Ⅱ");
    yield return Click("Button BACK TO MENU");
    Check(app.ScreenState==GameScreen.Library,"Pause returns to song selection");
    // Writes the pulse fixture into the output folder and points the remembered audio folder at
    // it, so the file can be picked from the browser.
    WriteFixture(Path.Combine(output,"Verification pulse.wav"));
    GamePrefs.SetString("HopSlash.LastAudioFolder",output);
    app.GoCreate(null);yield return Click("Button SELECT AUDIO");
    Check(app.UI.transform.Find("Audio browser")!=null,"SELECT AUDIO opens a working file browser");
    yield return Capture("14-audio-browser.png");
    yield return Click("Audio file Verification pulse.wav");
    yield return Click("Button この曲を読み込む");
    // Audio decoding and analysis may take a while; the wait is capped at 60 seconds.
    deadline=Time.realtimeSinceStartup+60; while(app.Busy && Time.realtimeSinceStartup<deadline) yield return null;
    // The song count must be unchanged here because the import is still only a draft.
    Check(app.ScreenState==GameScreen.Create && app.Selected!=song && app.Selected?.analysis!=null && app.Songs.Count==originalSongs.Count,"CREATE decodes and analyses audio into a draft");
    var imported=app.Selected;
    yield return ArtworkChecks();
    if(imported!=song && imported?.analysis!=null){
      var inputs=app.UI.GetComponentsInChildren<InputField>(); inputs.First(f=>f.name=="Input 曲名").text="Verification Map"; inputs.First(f=>f.name=="Input Artist名").text="HopSlash QA"; yield return Capture("09-create.png");
      // Pressing ADD TO PLAY before any difficulty is generated must leave the screen on CREATE.
      yield return Click("Button ADD TO PLAY"); Check(app.ScreenState==GameScreen.Create,"CREATE requires at least one difficulty");
      // Picks difficulties 2, 5 and 6, which gives a mask of 4+32+64 = 100 checked below.
      yield return Click("Generate difficulty 2"); yield return Click("Generate difficulty 5"); yield return Click("Generate difficulty 6");
      yield return Click("Button ADD TO PLAY");
      Check(app.ScreenState==GameScreen.Library&&app.Songs.Contains(imported)&&imported.title=="Verification Map"&&imported.artist=="HopSlash QA","CREATE saves editable metadata and adds the map to PLAY");
      var map=FindObjectsByType<Button>().First(b=>b.name=="Map "+imported.id); yield return new WaitForSecondsRealtime(.3f);
      var mapRect=map.GetComponent<RectTransform>();
      Vector2 mapPoint=RectTransformUtility.WorldToScreenPoint(null,mapRect.TransformPoint(mapRect.rect.center));
      // Logs the top three raycast hits at the card's centre to help diagnose the right-click
      // steps.
      var mapHit=new PointerEventData(EventSystem.current){position=mapPoint}; var mapHits=new List<RaycastResult>(); EventSystem.current.RaycastAll(mapHit,mapHits); Debug.Log("QA context "+mapPoint+" -> "+string.Join(" / ",mapHits.Take(3).Select(h=>h.gameObject.name)));
      Check(imported.difficultyMask==4+32+64 && app.UI.GetComponentsInChildren<Button>().Count(b=>b.name.StartsWith("Difficulty "))==3,"Saved map exposes only its three selected difficulties");
      Check(imported.HasDifficulty(app.Difficulty),"Newly saved subset selects a difficulty that actually exists");
      Check(!string.IsNullOrEmpty(imported.imagePath)&&File.Exists(imported.imagePath)&&map.GetComponentInChildren<CoverImage>(),"Map artwork persists and fills the library card");
      // Sends a left click, a right click on the card, then another left click, with frames
      // between so each event is handled separately.
      yield return Capture("15-map-context-before.png"); Queue(mapPoint,0); yield return null; Queue(mapPoint,2); yield return null; yield return null;
      Queue(mapPoint,0); yield return null; yield return null; yield return Capture("16-map-context-after.png");
      yield return Click("Button EDIT MAP"); Check(app.ScreenState==GameScreen.Create&&app.PendingMap==imported,"Right-click map opens metadata editor");
      app.UI.GetComponentsInChildren<InputField>().First(f=>f.name=="Input 曲名").text="Verification Map Edited"; yield return Click("Button SAVE CHANGES");
      // The manifest on disk must contain the edited title, not just the in-memory entry.
      Check(imported.title=="Verification Map Edited"&&File.ReadAllText(manifest).Contains("Verification Map Edited"),"Right-click edit persists changed metadata");
      // Resolution changes run only in a player build; each change is followed by a short wait so
      // the layout settles before checking or capturing.
      if(!Application.isEditor)
      {
        Screen.SetResolution(960,720,false); yield return new WaitForSecondsRealtime(.9f); yield return Capture("10-aspect-4x3.png");
        // Width over height must be within 0.01 of 4/3.
        Check(Mathf.Abs(Screen.width/(float)Screen.height-4/3f)<.01f,"4:3 verification actually uses a 4:3 framebuffer");
        var play=FindObjectsByType<Button>().First(b=>b.name.StartsWith("Button PLAY"));
        var corners=new Vector3[4]; play.GetComponent<RectTransform>().GetWorldCorners(corners);
        // All four corners of the PLAY button must lie inside the screen at 4:3.
        Check(corners.All(c=>c.x>=0&&c.x<=Screen.width&&c.y>=0&&c.y<=Screen.height),"Play control repositions within 4:3 screen");
        Screen.SetResolution(1920,810,false); yield return new WaitForSecondsRealtime(.7f); yield return Capture("11-aspect-wide.png");
        Screen.SetResolution(1600,900,false); yield return new WaitForSecondsRealtime(.7f);
      }
      Check(Mathf.Abs(imported.analysis.bpm-120)<1f,"Generated pulse fixture detects 120 BPM");
      // Sets difficulty 2, normal speed, start from zero and strict directions before rebuilding
      // the library screen, so the run below is a full directional play.
      app.Difficulty=2; app.PlaybackSpeed=1; app.PracticeStart=0;app.Settings.freeDirection=false; app.UI.Library();
      yield return Click("Button PLAY"); autoplay=true;aimed=null; yield return new WaitForSecondsRealtime(9);
      yield return Capture("13-directional-notes.png");
      // Waits up to 27 seconds for the track to finish on its own.
      deadline=Time.realtimeSinceStartup+27; while(app.Running && Time.realtimeSinceStartup<deadline) yield return null;
      autoplay=false;
      Check(app.ScreenState==GameScreen.Results,"Track reaches results naturally at audio end");
      // The run must finish between 18.98 and 19.12 seconds while the clip is longer than 21.9
      // seconds.
      Check(app.FinishTime>=18.98f&&app.FinishTime<19.12f&&imported.clip.length>21.9f,"Stage ends one second into the four-second trailing silence");
      Check(app.Hits>10 &&app.BadDirections==0,"Directional mouse cuts work: hits="+app.Hits+", wrong="+app.BadDirections);
      Check(app.ReadRecord()!=null,"Completed run persists a local score");
      Check(app.UI.GetComponentInChildren<ResultPrecisionGraphic>()!=null&&app.UI.GetComponentInChildren<ResultCrest>()!=null,"Newly imported maps use the new results screen and cut position graph");
      yield return new WaitForSecondsRealtime(1.4f); yield return Capture("06-results.png");
      // At 4:3 the results graph corners must stay on screen and more than 75 pixels above the
      // bottom edge.
      if(!Application.isEditor){Screen.SetResolution(960,720,false);yield return new WaitForSecondsRealtime(.9f);yield return Capture("v8-results-4x3.png");var rg=app.UI.GetComponentInChildren<ResultPrecisionGraphic>();var c4=new Vector3[4];rg.rectTransform.GetWorldCorners(c4);Check(c4.All(p=>p.x>=0&&p.x<=Screen.width&&p.y>75&&p.y<Screen.height),"Results position graph stays above the footer at 4:3");Screen.SetResolution(1600,900,false);yield return new WaitForSecondsRealtime(.8f);}
      yield return Click("Button RETRY");
      // A retry must reset score and combo and start a new countdown.
      Check(app.Running && app.Score==0&&app.Combo==0&&app.Countdown>0,"Retry clears score and starts countdown");
      app.GoLibrary();
    }
    // Direction 0 accepts a rightward swipe and rejects a leftward one.
    Check(!HitMath.DirectionMatches(Vector2.left,0)&&HitMath.DirectionMatches(Vector2.right,0),"Opposite-direction cut is rejected");
    // The segment from (-10,0) to (10,0) passes through the origin, so its distance to a note
    // there must be near zero.
    float fraction; Check(HitMath.SegmentDistance(Vector2.zero,new Vector2(-10,0),new Vector2(10,0),out fraction)<.001f,"Fast swept segment catches a crossed note");
    app.GoLibrary();yield return Click("Map edamame");
    while(app.Busy) yield return null;
    Check(app.Selected.id=="edamame" && app.Selected.clip && app.Selected.analysis!=null,"Second supplied MP3 edamame decodes and produces charts");
    Check(Enumerable.Range(0,7).All(d=>ChartGenerator.Generate(app.Selected.analysis,d,0f,true).Count>10),"edamame supports seven playable charts");
    // The seven edamame charts are each checked for an empty central pair in the middle row.
    Check(Enumerable.Range(0,7).All(d=>CenterRecovery(ChartGenerator.Generate(app.Selected.analysis,d,0f,true))),"edamame: all seven charts exclude the middle-row central pair");
    yield return Click("Button PLAY");
    yield return new WaitForSecondsRealtime(3.3f);
    Check(app.Running&&app.Music.isPlaying,"edamame starts playback from the map list");
    app.IsPractice=true;
    app.GoLibrary();
    // Restores the settings snapshot and applies it, passing true this time.
    app.Settings=JsonUtility.FromJson<GameSettings>(originalSettings); app.ApplySettings(true);
    app.Songs=originalSongs;
    // Writes back the earlier manifest; if none existed but one was created, it is reset to an
    // empty song list.
    if(priorManifest!=null)File.WriteAllText(manifest,priorManifest); else if(File.Exists(manifest))File.WriteAllText(manifest,"{\"songs\":[]}");
    GamePrefs.SetString("HopSlash.LastAudioFolder",previousFolder);
    app.PlaybackSpeed=1;app.PracticeStart=0;
    app.Difficulty=2;
    // Re-selects the song chosen at boot and waits until loading completes.
    app.ChooseSong(song); while(app.Busy) yield return null;
    app.GoHome();
    // These summary checks come after the restore, so errors raised while restoring also count.
    Check(errors.Count==0,"No runtime errors or exceptions");
    Check(checks.All(c=>c.StartsWith("PASS")),"ALL CHECKS PASSED");
    Save();
    // The full pass quits only when started with --verify-exit in a player build; otherwise the
    // game stays open on the home screen.
    Active=false; if(!Application.isEditor && Environment.GetCommandLineArgs().Contains("--verify-exit")) Application.Quit(checks.Any(c=>c.StartsWith("FAIL"))?1:0);
    Destroy(this);
  }
}
}
