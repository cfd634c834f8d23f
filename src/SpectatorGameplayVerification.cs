/*
 * Drives the running game through a scripted, isolated check of multiplayer spectating, failure
 * handoff and AUTO play, and writes the outcome to disk. `Begin` creates the component only when
 * storage is isolated and the command-line flag is present. `Start` then runs as one long
 * coroutine: it waits for the app and its bundled song, prepares charts, and runs scenarios in a
 * fixed order. Each multiplayer scenario installs a fresh in-memory `FixtureService`, enters the
 * lobby, starts or joins a round, asserts on public and private app state, then returns and leaves
 * so the next scenario begins from a closed room. Every assertion goes through `Check`, which
 * rewrites the report file. `Finish` restores input settings and quits with exit code 1 if
 * anything failed.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// A self-contained `MonoBehaviour` whose `Start` coroutine does all the work. The helpers
    /// below share the `app` reference, the report path and the `failed` latch, so `Start` must set
    /// `app` before any helper that reads app state runs.
    /// </summary>
    public sealed class SpectatorGameplayVerification : MonoBehaviour
    {
        /// <summary>
        /// Fixed member ids used throughout the fixtures. `Self` is also what
        /// `FixtureService.LocalUserId` reports, so any lobby row or score row with this id is
        /// treated by the app as its own. `Player` and `Other` are the two candidate competitors,
        /// and `Watcher` is always an extra spectating member.
        /// </summary>
        private const string Self = "11111111111111111111111111111111";
        private const string Player = "22222222222222222222222222222222";
        private const string Other = "33333333333333333333333333333333";
        private const string Watcher = "44444444444444444444444444444444";
        /// <summary>
        /// Binding flags for the reflection helpers, which reach private instance fields and
        /// methods of `HopSlashApp` and the `FixtureService` setter. A member renamed in the app
        /// makes `GetField`/`GetMethod` return null and the following call throw.
        /// </summary>
        private static readonly BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        private HopSlashApp app;
        /// <summary>
        /// Both are assigned at the top of `Start`. `report` must be set before the first `Check`,
        /// because every `Check` writes to it.
        /// </summary>
        private string directory, report;
        /// <summary>
        /// Every PASS/FAIL/SCOPE line in order. `Check` rewrites the whole list to `report` each
        /// time, so the file on disk stays current even if the process ends mid-run.
        /// </summary>
        private readonly System.Collections.Generic.List<string> checks = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Latches to true on the first failed check and is never cleared. `Finish` turns it into
        /// the final summary line and the process exit code.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Holds the project's own input settings while a cloned copy is installed.
        /// `RestoreInputSettings` puts it back, destroys the clone and nulls this field so a second
        /// restore does nothing.
        /// </summary>
        private UnityEngine.InputSystem.InputSettings originalInputSettings;
        /// <summary>
        /// Runs automatically after the first scene loads. It does nothing unless
        /// `GameStorage.Isolated` is set and the exact argument `--verify-spectator-gameplay` is on
        /// the command line. It sets `VerificationRunner.Active` before creating the host
        /// `GameObject`, so that flag is already true when the component's `Start` coroutine begins
        /// on a later frame.
        /// </summary>
        [RuntimeInitializeOnLoadMethod] private static void Begin() { if (!GameStorage.Isolated || !System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--verify-spectator-gameplay")) return; VerificationRunner.Active = true; new GameObject("Isolated live spectator verification").AddComponent<SpectatorGameplayVerification>(); }
        /// <summary>
        /// Records one result. `failed` only ever moves to true, and the full report is rewritten
        /// on every call, so a long run performs many small whole-file writes.
        /// </summary>
        private void Check(bool ok, string text) { failed |= !ok; checks.Add((ok ? "PASS ":"FAIL ")+text); System.IO.File.WriteAllLines(report,checks); }
        /// <summary>
        /// Subscribed to `Application.logMessageReceived` from `Start` until `Finish` or
        /// `OnDestroy`. Any error or exception logged anywhere in the game during the run becomes a
        /// FAIL line, while warnings and ordinary logs are ignored.
        /// </summary>
        private void Log(string text,string stack,LogType type){ if(type==LogType.Error||type==LogType.Exception) Check(false,"runtime: "+text); }
        /// <summary>
        /// Used only inside `Case` lambdas. The first false condition throws, which ends that case
        /// early with this message as its failure text.
        /// </summary>
        private static void Require(bool ok,string text){ if(!ok) throw new System.InvalidOperationException(text); }
        /// <summary>
        /// Runs a synchronous block as one named check: it passes when nothing throws.
        /// `GetBaseException` unwraps nested exceptions such as the `TargetInvocationException`
        /// produced by reflection calls, so the report shows the innermost message.
        /// </summary>
        private void Case(string text, System.Action action) { try { action(); Check(true, text); } catch (System.Exception e) { Check(false, text+" / "+e.GetBaseException().Message); } }
        /// <summary>
        /// Reads a private `HopSlashApp` instance field by exact name. The caller casts the boxed
        /// result, for example `(double)Read("dspAnchor")`, so the field's declared type must match
        /// that cast.
        /// </summary>
        private object Read(string name) => typeof(HopSlashApp).GetField(name,Hidden).GetValue(app);
        /// <summary>
        /// Writes a private app field directly, bypassing whatever the app would normally do around
        /// that assignment. Used to move timing anchors such as `anchorTime` and `dspAnchor`.
        /// </summary>
        private void Set(string name,object value) => typeof(HopSlashApp).GetField(name,Hidden).SetValue(app,value);
        /// <summary>
        /// Invokes a parameterless private app method. Exceptions thrown inside it arrive wrapped
        /// in `TargetInvocationException`.
        /// </summary>
        private void Invoke(string name) => typeof(HopSlashApp).GetMethod(name,Hidden).Invoke(app,null);
        /// <summary>
        /// Returns the app's own private `active` list rather than a snapshot. Adding a `LiveNote`
        /// here therefore puts that note into the app's live gameplay, and counts read here reflect
        /// frame-by-frame removals.
        /// </summary>
        private System.Collections.Generic.List<HopSlashApp.LiveNote> Active => (System.Collections.Generic.List<HopSlashApp.LiveNote>)Read("active");
        /// <summary>
        /// True only when the stage's `Single mouse saber` child and all of its parents are active.
        /// If that child does not exist, `Find` returns null and this property throws.
        /// </summary>
        private bool SaberVisible => app.Stage.transform.Find("Single mouse saber").gameObject.activeInHierarchy;
        /// <summary>
        /// Returns the first active UI transform with exactly this name, or null when none is
        /// visible. Because of the null result, callers use `?.` and compare to null to assert
        /// absence.
        /// </summary>
        private Transform Visible(string name) => System.Linq.Enumerable.FirstOrDefault(app.UI.GetComponentsInChildren<Transform>(), t => t.gameObject.activeInHierarchy && t.name == name);
        /// <summary>
        /// Polls once per frame for up to 90 real seconds, unaffected by `timeScale`. It never
        /// throws. A timed-out, faulted or cancelled task is recorded as a failure, and the
        /// coroutine that called it carries on, so callers that need a result check the task
        /// themselves.
        /// </summary>
        private System.Collections.IEnumerator Wait(System.Threading.Tasks.Task task, string text) { float until=Time.realtimeSinceStartup+90; while(!task.IsCompleted&&Time.realtimeSinceStartup<until) yield return null; Check(task.IsCompleted&&!task.IsFaulted&&!task.IsCanceled,text+(task.IsFaulted?" / "+task.Exception.GetBaseException().Message:"")); }
        /// <summary>
        /// Waits up to 90 real seconds for `app.Running`. The check passes only if
        /// `MultiplayerRunStarted` is also true at that moment, and it then yields one more frame
        /// before returning to the scenario.
        /// </summary>
        private System.Collections.IEnumerator Ready(string text) { float until=Time.realtimeSinceStartup+90; while(!app.Running&&Time.realtimeSinceStartup<until) yield return null; Check(app.Running&&app.MultiplayerRunStarted,text); yield return null; }
        /// <summary>
        /// Waits for end of frame so the capture contains the finished render, then saves it as
        /// `name.png`. If the mouse icon is visible, it counts near-white pixels (all channels
        /// above 0.85) inside the icon's corner rectangle, clamped to the image, and needs more
        /// than 30 of them. A second check samples every 977th pixel and passes if any channel
        /// exceeds 35, which rejects an all-black capture. The texture is destroyed afterwards.
        /// </summary>
        private System.Collections.IEnumerator Capture(string name) { yield return new WaitForEndOfFrame(); Texture2D image=ScreenCapture.CaptureScreenshotAsTexture(); System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory,name+".png"),image.EncodeToPNG()); var rect=Visible("Spectator left right mouse icon") as RectTransform; if(rect!=null) { var corners=new Vector3[4]; rect.GetWorldCorners(corners); int white=0; for(int y=Mathf.Max(0,Mathf.CeilToInt(corners[0].y));y<Mathf.Min(image.height,Mathf.FloorToInt(corners[2].y));y++) for(int x=Mathf.Max(0,Mathf.CeilToInt(corners[0].x));x<Mathf.Min(image.width,Mathf.FloorToInt(corners[2].x));x++) { var pixel=image.GetPixel(x,y); bool isWhite=pixel.r>0.85f&&pixel.g>0.85f&&pixel.b>0.85f; if(isWhite) white++; } Check(white>30,name+" renders the supplied mouse silhouette in white on actual native pixels"); } Check(System.Linq.Enumerable.Any(System.Linq.Enumerable.Where(image.GetPixels32(),(pixel,index)=>index%977==0),pixel=>pixel.r>35||pixel.g>35||pixel.b>35),name+" contains native rendered pixels"); Object.Destroy(image); }
        /// <summary>
        /// Feeds scroll input through a temporary Input System mouse while the app is in spectator
        /// mode. It checks that the shared master volume rises by 0.01 and that the volume overlay
        /// appears, then fades to zero alpha within 3 s. The `finally` block restores devices and
        /// the saved volume whichever way the checks end.
        /// </summary>
        private System.Collections.IEnumerator VerifySpectatorWheel(string description)
        {
            // `mouse` is whatever device was current before the synthetic one is added. It may be
            // null on a machine without a mouse, and the restore logic below allows for that.
            var mouse=UnityEngine.InputSystem.Mouse.current; var temporary=UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>("Isolated spectator volume pointer");
            // `observe` runs after every input update and records only the last noticeable scroll
            // value and how many updates carried one. Both values appear only in the diagnostic
            // text of the volume check.
            float original=app.Settings.master; bool wasEnabled=mouse!=null&&mouse.enabled; float observedWheel=0f; int wheelUpdates=0; System.Action observe=()=>{if(!temporary.added)return;float y=temporary.scroll.ReadValue().y;if(Mathf.Abs(y)>.01f){observedWheel=y;wheelUpdates++;}};
            // Subscribed before any event is queued so that the first processed scroll is counted.
            // The `finally` block removes it again.
            UnityEngine.InputSystem.InputSystem.onAfterUpdate+=observe;
            try
            {
                // Disables the real mouse so its state cannot compete with the queued synthetic
                // events. `wasEnabled` remembers whether it must be re-enabled later.
                if(wasEnabled) UnityEngine.InputSystem.InputSystem.DisableDevice(mouse,false);
                // Makes `Mouse.current` return the synthetic device for code that reads the
                // current mouse.
                temporary.MakeCurrent();
                // Queues a state event with a fixed position and a vertical scroll of 120, then
                // yields a frame so the Input System processes it.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(temporary,new UnityEngine.InputSystem.LowLevel.MouseState{position=new Vector2(20,20),scroll=new Vector2(0,120)},-1);yield return null;
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(temporary,new UnityEngine.InputSystem.LowLevel.MouseState{position=new Vector2(20,20),scroll=new Vector2(0,120)},-1);yield return null;
                // Expects the total change after both queued frames to be exactly one 0.01 step.
                // For example, a volume of 0.500 must read 0.510 within 0.0001. The slider must
                // also be visible and the app still running in spectator mode.
                Check(app.Running&&app.MultiplayerSpectating&&Mathf.Abs(app.Settings.master-(original+.01f))<.0001f&&Visible("Gameplay volume slider")!=null,description+" wheel input updates the shared gameplay volume before the observer render pass returns / volume before="+original.ToString("F3")+", expected="+(original+.01f).ToString("F3")+", actual="+app.Settings.master.ToString("F3")+", running="+app.Running+", spectating="+app.MultiplayerSpectating+", focus="+Application.isFocused+", enabled="+temporary.enabled+", current="+(UnityEngine.InputSystem.Mouse.current==temporary)+", input updates="+wheelUpdates+", scroll="+observedWheel.ToString("F1"));
                // A state with zero scroll ends the wheel gesture, so the overlay's fade can
                // begin.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(temporary,new UnityEngine.InputSystem.LowLevel.MouseState{position=new Vector2(20,20)},-1);yield return null;
                // Takes the `CanvasGroup` above the slider. The fade is judged by its alpha and
                // raycast blocking, not by whether the slider object is still active.
                var overlay=Visible("Gameplay volume slider")?.GetComponentInParent<CanvasGroup>();
                // Allows up to 3 real seconds for the fade before judging it.
                float until=Time.realtimeSinceStartup+3f;
                while(overlay!=null&&overlay.alpha>.001f&&Time.realtimeSinceStartup<until) yield return null;
                Check(overlay!=null&&overlay.alpha<=.001f&&!overlay.blocksRaycasts,description+" temporary volume overlay fades automatically before the persistent observation controls are captured / exists="+(overlay!=null)+", alpha="+(overlay==null?"none":overlay.alpha.ToString("F3"))+", pointer="+app.PointerPosition);
            }
            finally { UnityEngine.InputSystem.InputSystem.onAfterUpdate-=observe; if(temporary.added) UnityEngine.InputSystem.InputSystem.RemoveDevice(temporary); if(mouse!=null&&mouse.added){ if(wasEnabled) UnityEngine.InputSystem.InputSystem.EnableDevice(mouse); mouse.MakeCurrent(); } app.Settings.master=original; app.ApplySettings(false); app.Settings.Save(); }
        }
        /// <summary>
        /// Builds a lobby fixture. The owner is `Player` only when `watching` is true and `solo` is
        /// false, otherwise `Self` hosts. The queue holds a JSON round-trip copy of `map`, so
        /// scenarios that edit `queue[0].mods` leave the prepared map untouched. With `solo`, the
        /// only member is a spectating `Self`. Otherwise exactly two members compete: with
        /// `watching` false they are `Self` and `Player`, and with `watching` true they are
        /// `Player` and `Other`. `Watcher` always spectates.
        /// </summary>
        private static LobbySnapshot Model(RoomMap map, bool watching = false, bool solo = false) {
            return new LobbySnapshot { roomId = new string('a', 64), ownerId = watching && !solo ? Player : Self, name = "Native spectator fixture", startMode = RoomStartMode.HostOnly,
                queue = new System.Collections.Generic.List<RoomMap>{ JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(map)) },
                members = solo ? new System.Collections.Generic.List<LobbyMember>{
                    new LobbyMember{id=Self,name="Local observer",spectating=true,ready=true}
                } : new System.Collections.Generic.List<LobbyMember>{
                    new LobbyMember{id=Self,name="Local observer",spectating=watching,ready=true},
                    new LobbyMember{id=Player,name="実際のプレイヤー A",ready=true},
                    new LobbyMember{id=Other,name="実際のプレイヤー B",spectating=!watching,ready=true},
                    new LobbyMember{id=Watcher,name="Other observer",spectating=true,ready=true}
                } };
        }
        /// <summary>
        /// Simulates the local user joining a room whose round is already running. The user must
        /// first be shown a surviving player's live view without becoming a spectator or
        /// competitor. It then must return to the lobby with its choices off, ready up, and join
        /// the next round as an ordinary player.
        /// </summary>
        private System.Collections.IEnumerator VerifyLateJoin(RoomMap map)
        {
            // Removes `Self` from the roster so that the round is started without the local user.
            LobbySnapshot model=Model(map,true,false); model.members.RemoveAll(member=>member.id==Self);
            // Adds a second queued map with a fresh id so that, after the host's return consumes
            // the first map, the lobby can be checked for keeping exactly this one.
            RoomMap nextLobbyMap=JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(model.queue[0]));nextLobbyMap.id=System.Guid.NewGuid().ToString("N");model.queue.Add(nextLobbyMap);
            // Backdates the round start by 2000 ms so that it is already in progress when the
            // local user is admitted.
            MatchSnapshot original=MatchRules.BeginRound(model);original.startUtcMs=System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-2000;
            // Creates the roster row through the production roster helper, then appends it and
            // reconciles players. The check below confirms that `original.players` still excludes
            // `Self`.
            var late=EosRoomService.MemberForRoster(model,Self);late.name="Late arrival";model.members.Add(late);MatchRules.ReconcilePlayers(model);
            Check(!late.spectating&&!late.ready&&late.activityToken?.Length==32&&System.Linq.Enumerable.All(original.players,row=>row.memberId!=Self),"a native roster admission after round start keeps manual spectator and ready choices off without adding a competitor to the running round");
            // The fixture streams frames (`feed`), and the app learns of the running match only
            // through the `Notify` lobby-change event, not through any direct start call.
            var service=new FixtureService(model){feed=true};app.Multi.UseVerificationService(service);app.Multi.Page=MultiPage.Lobby;app.GoMulti();service.Notify();yield return Ready("mid-round arrival loads the actual chart through the production lobby notification");
            // Waits up to 5 s for the view to settle on `Player`. A score of 12345 is what
            // `FixtureService.RemoteFrame` reports for `Player`, so it shows the HUD is drawing
            // remote frames.
            float firstRemote=Time.realtimeSinceStartup+5;while(app.Running&&(app.Multi.SpectatorTargetId!=Player||app.Score!=12345||!SaberVisible||Active.Count==0)&&Time.realtimeSinceStartup<firstRemote)yield return null;
            Check(app.Running&&app.MultiplayerSpectating&&app.SpectatorRemoteView&&!ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&!app.Multi.Spectating&&!late.spectating&&!late.ready&&app.Multi.SpectatorTargetId==Player&&service.watched==Player&&service.rejectedWatches==0&&app.Score==12345&&SaberVisible&&Active.Count>0&&Visible("Spectator target name")?.GetComponent<UnityEngine.UI.Text>().text=="実際のプレイヤー A"&&service.scorePublishes==0,"late admission temporarily watches a surviving player's native notes, blade and HUD without checking the persistent spectator option or publishing a competitor score");
            // Finishes each original competitor with an accepted score update. Each update uses
            // the row's sequence plus one, so it is newer than the stored row.
            foreach(var row in original.players.ToArray()) Check(MatchRules.TryApplyScore(model,row.memberId,original.roundId,new MatchPlayerScore{memberId=row.memberId,score=12345,combo=37,maxCombo=41,accuracy=95.125f,sequence=row.sequence+1,finished=true}),"original competitor completes before the late arrival returns: "+row.memberId);
            // Stops the frame feed, then applies the host's `return` action as `Player`, the owner
            // here, for the current map, and notifies the app.
            service.feed=false;LobbyRules.Apply(model,Player,new LobbyAction{kind="return",mapId=original.mapId});service.Notify();yield return null;
            var spectate=Visible("Lobby SPECTATE")?.GetComponent<UnityEngine.UI.Button>();
            // Expects the match to be cleared and the first queued map consumed, leaving only
            // `nextLobbyMap`. The SPECTATE button must also be interactable, unselected and
            // showing its plain label, and the user must not be ready.
            Check(!app.IsMultiplayerRun&&!app.MultiplayerSpectating&&app.ScreenState==GameScreen.Multiplayer&&app.Multi.Page==MultiPage.Lobby&&model.match==null&&model.queue.Count==1&&model.queue[0].id==nextLobbyMap.id&&!late.spectating&&!app.Multi.Spectating&&!app.Multi.LocalReady&&spectate!=null&&spectate.interactable&&!spectate.GetComponent<ButtonPressMotion>().selected&&spectate.GetComponentInChildren<UnityEngine.UI.Text>().text=="観戦","host completion returns a late arrival to the actual lobby with the spectator checkbox still off and the next map retained");
            // The check text describes this call as readying the late arrival for the next song.
            yield return Wait(app.Multi.SetLobbyStatus(true,false),"late arrival can explicitly ready for the next song without toggling spectator off first");
            // `BeginRound` sets the start 700 ms in the future. `Ready` then waits for the app to
            // start running it.
            service.BeginRound();yield return Ready("the next host round starts for the newly readied participant");yield return null;
            Check(app.Running&&app.IsMultiplayerRun&&!app.MultiplayerSpectating&&!app.SpectatorRemoteView&&!late.spectating&&late.ready&&System.Linq.Enumerable.Any(model.match.players,row=>row.memberId==Self)&&service.watched==null&&Visible("Spectator target name")==null&&service.scorePublishes>0,"the next round admits the late arrival as an ordinary competitor and publishes their own score");
            // Leaves through the fixture, which closes the lobby and clears its match, so the next
            // scenario starts without a room.
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"late-admission spectator regression cleanup");
        }
        /// <summary>
        /// The whole sequence runs in one coroutine. Any early `yield break` passes through
        /// `Finish`, so input settings are always restored and the exit code is set. Later
        /// scenarios depend on earlier ones having left their rooms and restored settings.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // The report and screenshots go under the isolated storage root. `Log` is hooked
            // before any scenario so that errors during startup are also reported.
            directory=GameStorage.Root; System.IO.Directory.CreateDirectory(directory); report=System.IO.Path.Combine(directory,"spectator-gameplay-checks.txt"); Application.logMessageReceived+=Log;
            // Installs a clone of the input settings with `BackgroundBehavior.IgnoreFocus`, so
            // queued synthetic input is processed even when the window lacks focus. The project's
            // settings asset itself is left unmodified.
            originalInputSettings=UnityEngine.InputSystem.InputSystem.settings; UnityEngine.InputSystem.InputSystem.settings=Object.Instantiate(originalInputSettings); UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior=UnityEngine.InputSystem.InputSettings.BackgroundBehavior.IgnoreFocus;
            // Allows up to 180 real seconds for the app instance to exist, finish loading, and
            // have a selected song with an audio clip, an analysis and current charts.
            float ready=Time.realtimeSinceStartup+180;
            while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||HopSlashApp.Instance.SelectionLoading||HopSlashApp.Instance.LibraryPreloading||(!HopSlashApp.Instance.Selected?.clip||HopSlashApp.Instance.Selected.analysis==null||!HopSlashApp.Instance.Selected.HasCurrentCharts))&&Time.realtimeSinceStartup<ready)yield return null;app=HopSlashApp.Instance;
            // If startup never completed, the run records a single failure and ends.
            if(!app||!app.UI||app.Busy||(!app.Selected?.clip||app.Selected.analysis==null)){Check(false,"isolated demo startup");Finish();yield break;}
            // Every chart used below comes from the bundled song with id `first-light`, and it
            // must have both audio and analysis loaded.
            var song=System.Linq.Enumerable.FirstOrDefault(app.Songs,source=>source.id=="first-light"&&source.clip&&source.analysis!=null);
            if(song==null){Check(false,"bundled First Light supplies redistributable audio");Finish();yield break;}
            // Pins the settings that affect the checks: master volume 0, a 60 fps limit, windowed
            // 1920x1080 so captures have a fixed size, no AUTO, NoFail, free direction, and audio
            // that keeps playing when unfocused. The 0.4 s real-time wait lets the resolution
            // change take effect.
            app.Settings.master=0;app.Settings.stage=0;app.Settings.fps=60;app.Settings.fullscreen=false;app.Settings.autoPlay=false;app.Settings.noFail=true;app.Settings.freeDirection=true;app.Settings.muteWhenUnfocused=false;app.ApplySettings(false);Screen.SetResolution(1920,1080,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(.4f);
            // Tests `SpectatorTimeline` alone. Frames at 10, 10.03, 10.11 and 10.2 have blade x
            // equal to 4 times their time. Sampling 10.1 falls between 10.03 and 10.11, so alpha
            // is 0.07/0.08 = 0.875 and x is 40.12 + 0.875×0.32 = 40.4. Sampling 10.3 must hold the
            // 10.2 frame rather than extrapolate. After 200 more frames the history stays at 32,
            // and clearing it leaves no sample.
            Case("spectator poses interpolate source song timestamps across jitter and hold lost packets with a bounded history",()=>{var timeline=new SpectatorTimeline();foreach(float time in new[]{10,10.03f,10.11f,10.2f})timeline.Add(new SpectatorFrame{songTime=time,bladeStart=new Vector3(time*4,1,0),bladeEnd=new Vector3(time*4,2,0)});Require(timeline.Sample(10.1f,out var one,out var two,out float alpha)&&Mathf.Abs(Vector3.Lerp(one.bladeStart,two.bladeStart,alpha).x-40.4f)<.0001f,"arrival jitter moved the blade ahead of the visible note time");timeline.Sample(10.3f,out one,out two,out alpha);Require(one==two&&Mathf.Abs(one.songTime-10.2f)<.0001f,"packet loss extrapolated a future swing");for(int i=0;i<200;i++)timeline.Add(new SpectatorFrame{songTime=11+i*.033f});Require(timeline.Count==32,"spectator frame history grows with song length");timeline.Clear();Require(timeline.Count==0&&!timeline.Sample(0,out var _,out var __,out var ___),"a target change retained the previous player's poses");});

            // Prepares lobby maps from the song with the mods NoFail and FreeCut. If preparation
            // does not succeed, the run ends, because every later scenario reuses
            // `prepare.Result`.
            var prepare=LobbyMapTransfer.Prepare(song,2,PlayMods.NoFail|PlayMods.FreeCut);yield return Wait(prepare,"actual First Light charts prepare for native spectator verification");if(!prepare.IsCompletedSuccessfully){Finish();yield break;}
            // First scenario: the local user hosts and competes in the default model. The loop
            // waits out the countdown so the following cases run during live play.
            var playing=new FixtureService(Model(prepare.Result));app.Multi.UseVerificationService(playing);app.Multi.Page=MultiPage.Lobby;app.GoMulti();yield return Wait(app.Multi.StartLobby(),"real competing player's native round starts");yield return Ready("competing player loads actual chart without AUTO");if(!app.Running){Finish();yield break;}while(app.Countdown>0)yield return null;
            // Sets the private `virtualMouse` to 29% and 71% of the screen and checks that the
            // captured frame reports that position normalized. At 1920x1080 the point (556.8,
            // 766.8) must become exactly (0.29, 0.71). The blade endpoints and score must be the
            // stage's and app's own values.
            Case("real player's normalized pointer, blade endpoints and HUD are captured without AUTO",()=>{Set("virtualMouse",new Vector2(Screen.width*.29f,Screen.height*.71f));app.Stage.Saber(new Vector2(Screen.width*.29f,Screen.height*.71f),true);var frame=app.CaptureSpectatorFrame();Require(!ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&frame.pointer==new Vector2(.29f,.71f)&&frame.bladeStart==app.Stage.BladeStart&&frame.bladeEnd==app.Stage.BladeEnd&&frame.score==app.Score,"capture substituted a simulated blade or score");Require(SaberVisible,"manual play's saber was hidden");});
            // Clears live notes, spawns the first note more than 0.5 s ahead at its hit position
            // and registers it as live. Through reflection on the stage's property setters, it
            // then places the previous blade segment 0.045 note units left of the note and the
            // current one 0.045 to the right. The units are scaled by layout scale times note
            // size, so the blade sweeps across the note.
            Case("actual ProcessSwing collision publishes the selected chart note's cut and physical movement",()=>{Invoke("ClearNotes");var note=System.Linq.Enumerable.First(app.Chart,candidate=>candidate.time>app.SongTime+.5f);int index=app.Chart.IndexOf(note);var view=app.Stage.SpawnNote(note,true);view.transform.position=app.Stage.NotePosition(note,0);Active.Add(new HopSlashApp.LiveNote{data=note,view=view});var position=view.transform.position;float unit=app.Stage.LayoutScale*app.Settings.noteSize;foreach(var point in new[]{("PreviousBladeStart",new Vector2(-.045f,-.003f)),("PreviousBladeEnd",new Vector2(-.045f,.003f)),("BladeStart",new Vector2(.045f,-.003f)),("BladeEnd",new Vector2(.045f,.003f))})typeof(StageRenderer).GetProperty(point.Item1).SetValue(app.Stage,position+(Vector3)point.Item2*unit);
                // A `ProcessSwing` result of 1 is taken as a cut. The most recent published
                // judgement must name this note's chart index, have the Cut kind, and carry a
                // nonzero movement.
                int outcome=app.ProcessSwing(Vector2.zero,new Vector2(100,0),note.time,note.time);var item=System.Linq.Enumerable.LastOrDefault(playing.capturedJudgements);Require(outcome==1&&item!=null&&item.noteIndex==index&&item.kind==SpectatorJudgementKind.Cut&&item.movement.sqrMagnitude>0,"real collision did not publish the chart identity and physical cut");});
            // Shifts the private `anchorTime` by 8 seconds and waits half a second. The next check
            // expects the app to have recorded misses and published both frames and Miss
            // judgements in that time.
            Set("anchorTime",(float)Read("anchorTime")+8);yield return new WaitForSecondsRealtime(.5f);
            Check(playing.captured.Count>0&&System.Linq.Enumerable.Any(playing.capturedJudgements,item=>item.kind==SpectatorJudgementKind.Miss)&&app.Misses>0,"actual player missed notes and periodic live view frames are published through the service");
            // In multiplayer, the pause menu must show exactly two active buttons under the
            // `Pause` parent, RESUME and BACK TO MENU, with no RETRY object at all.
            app.Pause();yield return null;Check(Visible("Pause")!=null&&Visible("Button RESUME")!=null&&Visible("Button BACK TO MENU")!=null&&Visible("Button RETRY")==null&&System.Linq.Enumerable.Count(app.UI.GetComponentsInChildren<UnityEngine.UI.Button>(),button=>button.gameObject.activeInHierarchy&&button.transform.parent.name=="Pause")==2,"multiplayer pause exposes only RESUME and BACK TO MENU, with no disabled retry control or empty retry slot");app.Resume();yield return null;
            // Ends the run, returns and leaves, so the late-join scenario can open its own room.
            app.Finish(false);app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"competing-player fixture leaves cleanly");
            yield return VerifyLateJoin(prepare.Result);
            // Observer scenario: `Player` hosts and `Self` spectates. The local user is not the
            // host, so the fixture begins the round itself. The 0.2 s wait lets the first fed
            // frames arrive.
            var observing=new FixtureService(Model(prepare.Result,true)){feed=true};app.Multi.UseVerificationService(observing);app.Multi.Page=MultiPage.Lobby;app.GoMulti();observing.BeginRound();yield return Ready("actual observer loads the competing player's chart");yield return new WaitForSecondsRealtime(.2f);if(!app.Running){Finish();yield break;}
            // Being an observer must not turn on AUTO or publish scores. The cursor must stay
            // unlocked for ordinary clicks.
            Case("observer chooses a real player and keeps ordinary cursor input without local AUTO or score submission",()=>{Require(app.MultiplayerSpectating&&app.SpectatorRemoteView&&!ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&app.Multi.SpectatorTargetId==Player&&observing.watched==Player&&observing.scorePublishes==0&&Cursor.lockState==CursorLockMode.None,"observer became a local competing or automatic player");});
            // The name label must be anchored at the top centre in near-white. The control help
            // text must contain both click labels, and its icon's parent must be anchored at the
            // bottom right.
            Case("target name is white at the top and mouse controls remain visible at bottom right",()=>{var name=Visible("Spectator target name")?.GetComponent<UnityEngine.UI.Text>();var help=Visible("Spectator mouse control explanation")?.GetComponent<UnityEngine.UI.Text>();var icon=Visible("Spectator left right mouse icon");Require(name!=null&&name.text=="実際のプレイヤー A"&&name.color.r>.98f&&name.color.g>.98f&&name.color.b>.98f&&name.GetComponent<RectTransform>().anchorMin==new Vector2(.5f,1),"white player name missing at top");Require(help!=null&&help.text.Contains("左クリック")&&help.text.Contains("右クリック")&&icon!=null&&icon.parent.GetComponent<RectTransform>().anchorMin==new Vector2(1,0),"bottom-right control icon or instructions missing");});
            // The subtitle must have a smaller font and lower alpha than the name and sit fully
            // below it. The icon must be white, use the named 512-wide texture and alpha-mask
            // shader, and keep the given aspect ratio within 0.001. Its right edge must sit 4 to
            // 10 units left of the help text.
            Case("provided mouse silhouette is white, keeps its aspect and sits immediately left of the explanation; viewing subtitle is subdued below the name",()=>{var name=Visible("Spectator target name").GetComponent<UnityEngine.UI.Text>(); var status=Visible("Spectator viewing status")?.GetComponent<UnityEngine.UI.Text>(); var help=Visible("Spectator mouse control explanation").GetComponent<UnityEngine.UI.Text>(); var mouse=Visible("Spectator left right mouse icon").GetComponent<SpectatorMouseGraphic>(); Require(status!=null&&status.text=="観戦中"&&status.fontSize<name.fontSize&&status.color.a<name.color.a&&status.GetComponent<RectTransform>().anchoredPosition.y+status.GetComponent<RectTransform>().rect.height<=name.GetComponent<RectTransform>().anchoredPosition.y,"subtitle is missing, too strong or overlaps the name"); Require(mouse!=null&&mouse.color==Color.white&&mouse.mainTexture.name=="SpectatorMouse"&&mouse.mainTexture.width==512&&mouse.material.shader.name=="HopSlash/UIAlphaMask"&&Mathf.Abs(mouse.rectTransform.rect.width/mouse.rectTransform.rect.height-.6532258f)<.001f,"supplied white mouse artwork or aspect is wrong"); float gap=help.rectTransform.anchoredPosition.x-mouse.rectTransform.anchoredPosition.x-mouse.rectTransform.rect.width; Require(gap>=4&&gap<=10&&help.alignment==TextAnchor.MiddleLeft,"mouse is not immediately left of the instructions");});
            // Forces the veil to full level, pulse and failed state, then sends damage and
            // recovery callbacks. In spectator mode those callbacks must leave all three cleared.
            Case("observing low health or miss callbacks cannot show a damage veil",()=>{var veil=app.UI.GetComponentInChildren<DamageVeil>();Require(veil!=null,"HUD damage component missing");veil.level=veil.pulse=1;veil.failed=true;app.UI.TakeDamage(0);app.UI.RecoverDamage(.1f);Require(veil.level==0&&veil.pulse==0&&!veil.failed,"observer damage callbacks left red sides visible");});
            // The camera must take its field of view, aspect and hit distance from the remote
            // frame: fov 75, aspect 1.3333 and a plane 3.8 in front of the camera. HUD values must
            // equal the fixture's numbers for `Player`: 12345, combo 37, 3 misses and health 0.72.
            Case("view uses the observed player's FOV, geometry, actual blade and score without changing local settings",()=>{var frame=observing.RemoteFrame();Require(Mathf.Abs(app.Stage.Camera.fieldOfView-frame.fov)<.001f&&Mathf.Abs(app.Stage.Camera.aspect-frame.aspect)<.001f&&Mathf.Abs(app.Stage.HitPlane-app.Stage.Camera.transform.position.z-frame.hitDistance)<.001f,"remote camera geometry was replaced by observer settings");Require((app.Stage.BladeStart-frame.bladeStart).sqrMagnitude<.0001f&&(app.Stage.BladeEnd-frame.bladeEnd).sqrMagnitude<.0001f&&app.Score==12345&&app.Combo==37&&app.Misses==3&&Mathf.Abs(app.Health-.72f)<.001f,"observed blade or HUD does not match real target state");});
            // With the feed stopped and the view reset, it emits four frames at the newest source
            // time minus 0.18, 0.13, 0.05 and 0 s. Each frame's blade x is set to its offset times
            // 5, so the rendered x reveals which song time was sampled. For example, a visible
            // time 0.1 s behind the newest frame must draw x = -0.5 and the blade end at -0.7.
            Case("native observed blade samples the same delayed music timeline as notes instead of the newest packet's pose",()=>{observing.feed=false;app.ResetSpectatorView();float eye=observing.RemoteFrame().songTime;foreach(float offset in new[]{-.18f,-.13f,-.05f,0f}){var frame=observing.RemoteFrame();frame.songTime=frame.judgedTime=eye+offset;frame.bladeStart=new Vector3(offset*5,1.9f,-3.4f);frame.bladeEnd=frame.bladeStart+new Vector3(-.2f,.4f,1.6f);observing.Emit(frame);}
                // Setting `spectatorReceivedAt` to now makes all four frames look freshly received
                // before one view update. `far < -0.4` requires the visible time to trail the
                // newest frame by more than 0.08 s, and the audio clock must be within 0.04 s of
                // it.
                Set("spectatorReceivedAt",Time.realtimeSinceStartupAsDouble);app.TickSpectatorView();float far=(app.SpectatorVisibleTime-eye)*5;Require(Mathf.Abs(app.Stage.BladeStart.x-far)<.001f&&Mathf.Abs(app.Stage.BladeEnd.x-(far-.2f))<.001f&&SaberVisible,"rendered blade used an arrival interval or newest pose rather than the note song-time");Require(far<-.4f&&Mathf.Abs(app.SongTime-app.SpectatorVisibleTime)<.04f,"native audio did not initialize on the displayed delayed timeline");observing.feed=true;});
            // Sends one frame 0.1 s ahead of the current clock and updates the view, which sets
            // the baseline for the jitter check.
            yield return new WaitForSecondsRealtime(.2f);observing.feed=false;var previous=observing.RemoteFrame();previous.songTime=previous.judgedTime=app.SongTime+.1f;observing.Emit(previous);app.TickSpectatorView();
            // Remembers the clock, the visible time and the private DSP anchor, so the next checks
            // can show that the clock advanced without rewinding or rescheduling.
            float clockBeforeJitter=app.SongTime,visibleBeforeJitter=app.SpectatorVisibleTime;double dspBeforeJitter=(double)Read("dspAnchor");
            // Waits 120 ms of real time but advances the source by only 33 ms, as a packet that
            // arrived late would.
            yield return new WaitForSecondsRealtime(.12f);var arrivalJitter=observing.RemoteFrame();arrivalJitter.songTime=arrivalJitter.judgedTime=previous.songTime+.033f;observing.Emit(arrivalJitter);app.TickSpectatorView();
            // The visible time must keep advancing (by more than 0.08 s after 0.12 s) and stay
            // within 0.02 s of the audio clock, with `dspAnchor` unchanged.
            Check(app.SpectatorVisibleTime>visibleBeforeJitter+.08f&&Mathf.Abs(app.SpectatorVisibleTime-app.SongTime)<.02f&&(double)Read("dspAnchor")==dspBeforeJitter,"a new source frame arriving 120 ms late cannot rewind rendered notes or reschedule their continuously playing DSP audio");
            // A 0.7 s pause with no frames at all.
            float visibleBeforeGap=app.SpectatorVisibleTime;yield return new WaitForSecondsRealtime(.7f);app.TickSpectatorView();
            // After roughly 0.82 s of real time since the jitter baseline, the clock must have
            // advanced more than 0.75 s and the visible time more than 0.6 s. The music must still
            // be playing within 0.1 s of the song clock, and the DSP anchor must still be
            // unchanged.
            Check(app.SpectatorVisibleTime>visibleBeforeGap+.6f&&app.SongTime>clockBeforeJitter+.75f&&Mathf.Abs(app.SpectatorVisibleTime-app.SongTime)<.02f&&(double)Read("dspAnchor")==dspBeforeJitter&&app.Music.isPlaying&&Mathf.Abs(app.Music.time-Mathf.Max(0,app.SongTime))<.1f,"a packet gap longer than 500 ms keeps native notes and blade timing on the advancing audio clock instead of freezing the visual timeline");
            observing.feed=true;yield return new WaitForSecondsRealtime(.15f);
            // A frame 1.6 s ahead of the clock must move the DSP anchor and place the clock about
            // 0.1 s behind that frame. The clock must also stay before playback end.
            Case("only a genuine large forward source discontinuity reanchors native observation within the current song",()=>{observing.feed=false;var jump=observing.RemoteFrame();jump.songTime=jump.judgedTime=app.SongTime+1.6f;double before=(double)Read("dspAnchor");observing.Emit(jump);app.TickSpectatorView();
                Require((double)Read("dspAnchor")!=before&&Mathf.Abs(app.SongTime-(jump.songTime-.1f))<.04f&&Mathf.Abs(app.SpectatorVisibleTime-app.SongTime)<.02f&&app.SongTime<app.PlaybackEnd,"genuine forward recovery failed or moved notes away from their new DSP audio anchor");
                // A frame 0.4 s older than the jump, arriving afterwards, must leave the anchor
                // alone and must not pull the visible time back.
                var delayed=observing.RemoteFrame();delayed.songTime=delayed.judgedTime=jump.songTime-.4f;before=(double)Read("dspAnchor");float held=app.SpectatorVisibleTime;observing.Emit(delayed);app.TickSpectatorView();
                Require((double)Read("dspAnchor")==before&&app.SpectatorVisibleTime>=held,"delayed source state rewound the repaired audio clock");
                // Turns the feed back on for the captures and checks that follow.
                observing.feed=true;});
            yield return Capture("spectator-target-A-1920x1080");
            // Sends a frame with `bladeVisible` false. The endpoints must still be applied, but
            // nothing of the saber may render.
            observing.feed=false;var hiddenBlade=observing.RemoteFrame();hiddenBlade.bladeVisible=false;observing.Emit(hiddenBlade);yield return new WaitForSecondsRealtime(.1f);
            Check(!SaberVisible&&(app.Stage.BladeStart-hiddenBlade.bladeStart).sqrMagnitude<.0001f&&(app.Stage.BladeEnd-hiddenBlade.bladeEnd).sqrMagnitude<.0001f,"a real target's hidden AUTO blade frame preserves received endpoints while hiding all observer saber rendering");observing.feed=true;
            // Picks the first note at least 1 s ahead of the clock and remembers its chart index
            // for the private `spectatorResolved` array.
            var testData=System.Linq.Enumerable.First(app.Chart,candidate=>candidate.time>app.SongTime+1);int testIndex=app.Chart.IndexOf(testData);
            // Setting `fixedTime` moves the app's clock through the fixture's setter. The note is
            // brought 0.4 s away, then 0.1 s past its time, with no judgement sent.
            observing.fixedTime=testData.time-.4f;yield return new WaitForSecondsRealtime(.12f);observing.fixedTime=testData.time+.1f;observing.Emit(observing.RemoteFrame());app.TickSpectatorView();
            // Without a remote judgement, a note past its time must stay live and unmissed. Its
            // resolved flag must stay false, so no local hit or miss was decided.
            Check(System.Linq.Enumerable.Any(Active,note=>note.data==testData&&!note.missed)&&!((bool[])Read("spectatorResolved"))[testIndex],"an uncut observed note passes its timing plane intact without a local automatic hit or miss");
            // Remembers the note's depth, or NaN if it is no longer live, so the check below can
            // compare it with the camera.
            float beforeMiss=System.Linq.Enumerable.FirstOrDefault(Active,note=>note.data==testData)?.view.transform.position.z??float.NaN;
            // Sends a Miss for that note in the next frame. `cameraExit` is 0.1 beyond the
            // camera's z position, the limit the missed note must not have passed yet.
            observing.RemoteJudgement(testIndex,true,testData.time+.1f);observing.Emit(observing.RemoteFrame());app.TickSpectatorView();var afterMiss=System.Linq.Enumerable.FirstOrDefault(Active,note=>note.data==testData);float cameraExit=app.Stage.Camera.transform.position.z+.1f;
            // Saves the numbers behind the miss check as JSON next to the report, including NaN
            // depths when the note was not found.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory,"spectator-miss-boundary.json"),JsonUtility.ToJson(new MissBoundaryEvidence{songTime=app.SongTime,noteTime=testData.time,beforeZ=beforeMiss,afterZ=afterMiss!=null?afterMiss.view.transform.position.z:float.NaN,cameraExitZ=cameraExit,resolved=((bool[])Read("spectatorResolved"))[testIndex],intactMiss=afterMiss!=null&&afterMiss.missed},true));
            // The missed note must still be live, marked missed and in front of the camera exit,
            // with its resolved flag set. The target's score and miss count must still come only
            // from its frames.
            Check(beforeMiss>=cameraExit&&afterMiss!=null&&afterMiss.missed&&afterMiss.view.transform.position.z>=cameraExit&&((bool[])Read("spectatorResolved"))[testIndex]&&app.Score==12345&&app.Misses==3,"actual remote MISS leaves the note intact and retains the target's cumulative score");
            // Half a second past the note's time, the missed note must be gone from the live list.
            observing.fixedTime=testData.time+.5f;yield return new WaitForSecondsRealtime(.1f);Check(!System.Linq.Enumerable.Any(Active,note=>note.data==testData),"missed observed note disappears only after passing the camera");
            // Cycling forward selects `Other`. `watches` keeps every earlier request, so it must
            // still contain `Player`. 23456 is the fixture score for any target other than
            // `Player`.
            app.Multi.CycleSpectator(1);yield return new WaitForSecondsRealtime(.15f);Check(app.Multi.SpectatorTargetId==Other&&observing.watched==Other&&observing.watches.Contains(Player)&&app.Score==23456&&Visible("Spectator target name").GetComponent<UnityEngine.UI.Text>().text=="実際のプレイヤー B","right/next operation unsubscribes the previous target and switches real player state");
            // A frame stamped with the previous target's id and a score of 99999 must be ignored.
            long bScore=app.Score;var stale=observing.RemoteFrame();stale.memberId=Player;stale.score=99999;observing.Emit(stale);Check(app.Score==bScore,"late frame from the previous selected player cannot overwrite the new target");
            app.Multi.CycleSpectator(-1);yield return new WaitForSecondsRealtime(.1f);Check(app.Multi.SpectatorTargetId==Player&&app.Score==12345,"left/previous operation returns to the prior actual player");
            // Picks a note more than 0.8 s after the missed one for the remote Cut case.
            var cut=System.Linq.Enumerable.First(app.Chart,candidate=>candidate.time>testData.time+.8f);int cutIndex=app.Chart.IndexOf(cut);
            // The Cut must mark the note resolved and remove it without changing the target's
            // reported score. Clearing `fixedTime` returns the fixture to the app's live clock.
            observing.fixedTime=cut.time-.4f;yield return new WaitForSecondsRealtime(.1f);observing.fixedTime=cut.time;observing.RemoteJudgement(cutIndex,false,cut.time);yield return new WaitForSecondsRealtime(.1f);Check(((bool[])Read("spectatorResolved"))[cutIndex]&&!System.Linq.Enumerable.Any(Active,note=>note.data==cut)&&app.Score==12345,"actual remote CUT removes its chart note without local scoring or AUTO simulation");observing.fixedTime=null;
            yield return Capture("spectator-real-judgements-1920x1080");
            // Runs the scroll-volume check while observing a live target.
            yield return VerifySpectatorWheel("initial spectator");
            // Sends a finished frame at playback end, then pushes `anchorTime` 2 s past the end
            // with a fresh DSP anchor, so the app reaches its song-end handling.
            int history=app.History.records.Count;observing.feed=false;var final=observing.RemoteFrame();final.finished=true;final.songTime=app.PlaybackEnd;final.judgedTime=final.songTime;observing.Emit(final);Set("anchorTime",app.PlaybackEnd+2);Set("dspAnchor",AudioSettings.dspTime);yield return new WaitForSecondsRealtime(.15f);
            // The observer must reach Results without adding a history record, and without
            // spectator HUD, live notes or score publications.
            Check(app.ScreenState==GameScreen.Results&&app.History.records.Count==history&&Visible("Spectator target name")==null&&Visible("Spectator mouse controls")==null&&Active.Count==0&&observing.scorePublishes==0,"observed song end cleans HUD/notes without saving someone else's score or publishing an observer score");
            // Returning to the lobby must restore the full-screen camera rect and the local field
            // of view, and unsubscribe from the target.
            app.Multi.ReturnToLobby();yield return null;Check(!app.IsMultiplayerRun&&!app.MultiplayerSpectating&&app.Stage.Camera.rect==new Rect(0,0,1,1)&&Mathf.Abs(app.Stage.Camera.fieldOfView-app.Settings.fov)<.001f&&observing.watched==null,"return restores local camera and removes the live subscription");yield return Wait(app.Multi.Leave(),"observer fixture lobby cleanup");
            // Starts an observer round with the feed off, so no frames arrive while the waiting
            // state is checked.
            var waiting=new FixtureService(Model(prepare.Result,true)){feed=false};app.Multi.UseVerificationService(waiting);app.Multi.Page=MultiPage.Lobby;app.GoMulti();waiting.BeginRound();yield return Ready("waiting-target observer starts actual chart");
            // Removes both competitors and reconciles, leaving `Self` and `Watcher` as spectators
            // with no one playing.
            waiting.Lobby.members.RemoveAll(member=>member.id==Player||member.id==Other);MatchRules.ReconcilePlayers(waiting.Lobby);waiting.Notify();yield return new WaitForSecondsRealtime(.15f);
            // With another spectator still in the room, the app must show the waiting label with
            // no target, no AUTO fallback and no notes.
            Check(!app.Multi.SpectatorSoloFallback&&app.Multi.SpectatorTargetId==null&&!ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&Visible("Spectator target name").GetComponent<UnityEngine.UI.Text>().text=="観戦対象を待っています"&&Active.Count==0,"with another observer present zero playing targets waits instead of showing AUTO");
            yield return Wait(app.Multi.Leave(),"waiting target disconnect cleans live observer");Check(!app.IsMultiplayerRun&&Visible("Spectator target name")==null&&app.Stage.Camera.rect==new Rect(0,0,1,1),"leaving the room releases observer view and subscription");
            // The solo model leaves the local user as the only member, so the explicit solo
            // preview is started with the first queued map.
            var solo=new FixtureService(Model(prepare.Result,true,true));app.Multi.UseVerificationService(solo);app.Multi.Page=MultiPage.Lobby;app.GoMulti();var soloCompletedMap=solo.Lobby.queue[0];app.BeginSoloSpectatorPreview(soloCompletedMap);yield return Ready("sole local observer starts the explicit AUTO fallback");
            // The preview runs AUTO locally with no shared match, labels the target as AUTO PLAY,
            // and publishes no scores.
            Check(app.SoloSpectatorPreview&&app.MultiplayerSpectating&&!app.SpectatorRemoteView&&ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&app.Multi.Match==null&&Visible("Spectator target name").GetComponent<UnityEngine.UI.Text>().text=="AUTO PLAY"&&solo.scorePublishes==0,"AUTO fallback is confined to a lobby containing only the local observer");
            app.Stage.Saber(new Vector2(Screen.width*.5f,Screen.height*.5f),true);Check(!SaberVisible,"sole spectator AUTO fallback renders no saber, hilt, trail or local light");
            // Leaving the preview before the song ends must not send a completion or remove the
            // queued map.
            app.Multi.ReturnToLobby();yield return null;Check(solo.Lobby.queue.Count==1&&solo.previewCompletions==0,"cancelling sole AUTO preview before song completion retains its queued map");
            yield return Wait(app.Multi.Leave(),"solo fallback leaves cleanly");
            // The original map id is kept so the check can later show that this exact map was
            // consumed. A copy with a new id is made as the next song.
            var previewModel=Model(prepare.Result,true,true);string previewMap=previewModel.queue[0].id;RoomMap nextPreviewMap=JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(previewModel.queue[0]));nextPreviewMap.id=System.Guid.NewGuid().ToString("N");
            var previewService=new FixtureService(previewModel);app.Multi.UseVerificationService(previewService);app.Multi.Page=MultiPage.Lobby;app.GoMulti();app.BeginSoloSpectatorPreview(previewModel.queue[0]);yield return Ready("sole AUTO completion regression loads the captured map");while(app.Countdown>0)yield return null;
            // During the preview, the next map is inserted at the front of the queue and a new
            // member joins, so the captured map is no longer first.
            previewModel.queue.Insert(0,nextPreviewMap);previewModel.members.Add(new LobbyMember{id=Watcher,name="Joined during preview",spectating=true,ready=true});previewService.Notify();
            // Baseline values for proving that the preview kept judging notes: hits, the private
            // `nextNote` index, the clock, and the time of the next note.
            int previewHits=app.Hits;int previewNotes=(int)Read("nextNote");float previewTime=app.SongTime;float nextPreviewHit=System.Linq.Enumerable.First(app.Chart,note=>note.time>previewTime+.1f).time;
            // Waits 3 real seconds, then up to 10 more until a hit lands or the clock is 2 s past
            // the next note.
            yield return new WaitForSecondsRealtime(3);float previewGrace=Time.realtimeSinceStartup+10;while(app.Hits==previewHits&&app.SongTime<nextPreviewHit+2&&Time.realtimeSinceStartup<previewGrace)yield return null;
            Check(app.Running&&app.SoloSpectatorPreview&&!app.SpectatorRemoteView&&app.Hits>previewHits&&(int)Read("nextNote")>previewNotes&&app.SongTime>previewTime+2.5f&&Visible("Spectator target name").GetComponent<UnityEngine.UI.Text>().text=="AUTO PLAY"&&!SaberVisible&&previewModel.match==null,"a late JOIN leaves the existing local AUTO preview running through real spawned note judgements without starting a shared match or freezing its view");
            // Jumps past playback end, then calls `Finish` twice and completion once more. The
            // check below requires exactly one completion message despite the repeated calls.
            Set("anchorTime",app.PlaybackEnd+.1f);Set("dspAnchor",AudioSettings.dspTime);app.Finish(false);app.Finish(false);app.CompleteSoloSpectatorPreview(true);yield return null;
            // The completed preview must remove only its captured map, by id, leaving the inserted
            // next map. It must not start a match, and every member must still be ready.
            Check(app.ScreenState==GameScreen.Results&&previewModel.match==null&&previewModel.queue.Count==1&&previewModel.queue[0].id==nextPreviewMap.id&&System.Linq.Enumerable.All(previewModel.queue,map=>map.id!=previewMap)&&previewService.previewCompletions==1&&System.Linq.Enumerable.All(previewModel.members,member=>member.ready),"completed sole AUTO preview consumes its captured identity exactly once despite queue reordering and a late JOIN, while preserving the next song and readiness");
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"completed sole AUTO preview cleanup");
            // Starts another solo preview, this time to test a change of host during the preview.
            var changedOwnerModel=Model(prepare.Result,true,true);var changedOwner=new FixtureService(changedOwnerModel);app.Multi.UseVerificationService(changedOwner);app.Multi.Page=MultiPage.Lobby;app.GoMulti();app.BeginSoloSpectatorPreview(changedOwnerModel.queue[0]);yield return Ready("sole preview ownership-change regression loads its chart");while(app.Countdown>0)yield return null;
            // Moves ownership to a newly joined member, then forces song end.
            changedOwnerModel.members.Add(new LobbyMember{id=Player,name="New host",spectating=true});changedOwnerModel.ownerId=Player;changedOwner.Notify();Set("anchorTime",app.PlaybackEnd+.1f);Set("dspAnchor",AudioSettings.dspTime);app.Finish(false);yield return null;
            // With host authority gone, the completion must not be sent and the queued map must
            // remain.
            Check(changedOwnerModel.queue.Count==1&&changedOwner.previewCompletions==0,"a completed preview cannot consume a map after host authority moved to another member");
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"ownership-changed preview cleanup");

            // Serialized settings restored at the start of each loop pass and after the loop, so
            // each pass starts from the same base.
            string beforeAutoSettings=JsonUtility.ToJson(app.Settings);
            // Runs the AUTO checks once with a faster speed mod and once with a slower one.
            foreach(PlayMods speedMod in new[]{PlayMods.Nightcore,PlayMods.HalfTime})
            {
                app.Settings=JsonUtility.FromJson<GameSettings>(beforeAutoSettings);app.Settings.autoPlay=true;app.Settings.mirror=true;app.Settings.freeDirection=true;app.Settings.hidden=true;
                // HalfTime pairs with NoFail and Nightcore with Hardcore, so both the speed flag
                // and the failure flag differ between passes. The settings are saved and reloaded
                // from disk before they are compared.
                app.Settings.nightcore=speedMod==PlayMods.Nightcore;app.Settings.halfTime=speedMod==PlayMods.HalfTime;app.Settings.noFail=speedMod==PlayMods.HalfTime;app.Settings.hardcore=!app.Settings.noFail;app.ApplySettings(false);app.Settings.Save();var reloaded=GameSettings.Load();
                // The expected flags are a fixed base value combined with the speed mod and with
                // one of two flag values, chosen by whether NoFail is on.
                PlayMods expectedAuto=(PlayMods)(226 | (int)speedMod | (app.Settings.noFail?1:16));
                // The flags rebuilt from the reloaded settings must match exactly. The preference
                // file text must contain the AUTO key with backslash-escaped quotes.
                Check(ModRules.From(reloaded)==expectedAuto&&System.IO.File.ReadAllText(System.IO.Path.Combine(GameStorage.Root,"preferences.json")).Contains("\\\"autoPlay\\\":true"),"combined AUTO modifier selection survives the production settings save/load and isolated preference file / "+speedMod);
                // Resets speed and the practice start so `StartRun` begins a normal full run.
                app.PlaybackSpeed=1;app.PracticeStart=0;
                app.StartRun();yield return null;var sourceChart=app.Selected.GetChart(app.Difficulty);
                // The mirrored chart must flip x, keep y and time, and reflect each direction as
                // (4 − d + 8) % 8, leaving negative directions at −1. For example, 0 becomes 4, 1
                // becomes 3 and 6 stays 6. The comparison is made against the cached chart from
                // `GetChart`, so it also shows the cached chart was left unmirrored.
                Check(app.RunMods==expectedAuto&&Mathf.Abs(app.EffectiveSpeed-ModRules.Speed(speedMod))<.0001f&&Mathf.Abs(app.Music.pitch-ModRules.Speed(speedMod))<.0001f&&app.RunMultiplier==0&&app.Chart.Count==sourceChart.Count&&System.Linq.Enumerable.All(System.Linq.Enumerable.Select(app.Chart,(note,index)=>note.x==-sourceChart[index].x&&note.y==sourceChart[index].y&&note.time==sourceChart[index].time&&note.direction==(sourceChart[index].direction<0?-1:(4-sourceChart[index].direction+8)%8)),valid=>valid),"actual solo AUTO retains queued-style modifiers, applies speed and mirrors the cached chart without mutating it / "+speedMod);
                // Moves the saber between two screen points. The check below needs the blade
                // position to change even though nothing is drawn.
                app.Stage.Saber(new Vector2(Screen.width*.3f,Screen.height*.7f),true);var firstBlade=app.Stage.BladeStart;app.Stage.Saber(new Vector2(Screen.width*.7f,Screen.height*.3f),true);
                Check(app.Running&&!app.IsMultiplayerRun&&!SaberVisible&&Vector3.Distance(firstBlade,app.Stage.BladeStart)>.01f,"combined solo AUTO hides all saber rendering while preserving its geometric pose updates / "+speedMod);
                // Clears notes and rewinds the private timing so the first chart note is half a
                // second away, then waits one frame for it to spawn.
                Invoke("ClearNotes");Set("nextNote",0);Set("anchorTime",app.Chart[0].time-.5f);Set("dspAnchor",AudioSettings.dspTime);yield return null;
                var visibleAutoNote=System.Linq.Enumerable.FirstOrDefault(Active,live=>live.data==app.Chart[0]);
                // The spawned note must show the free-cut dot instead of the arrow, while the
                // hidden mod has already faded its direction marker to zero opacity.
                Check(visibleAutoNote!=null&&visibleAutoNote.view.GetComponent<NoteDirectionVisibility>().Opacity==0&&visibleAutoNote.view.transform.Find("Direction/Dot").gameObject.activeSelf&&!visibleAutoNote.view.transform.Find("Direction/Arrow").gameObject.activeSelf,"actual AUTO spawning applies FREE CUT's dot and hides it using HIDDEN's approach timing / "+speedMod);
                yield return new WaitForSecondsRealtime(.8f);
                // After 0.8 s of normal frames, AUTO must have hit notes with Perfects only and no
                // misses, while the score stays 0.
                Check(app.Hits>0&&app.Perfects==app.Hits&&app.Misses==0&&app.Score==0&&!SaberVisible,"production frame updates automatically cut the combined-MOD chart while awarding zero score / "+speedMod);
                // Captures the history count and the stored best under this run's record key, so
                // the result after finishing can be compared with them.
                int historyBeforeAuto=app.History.records.Count;string automaticRecordKey=app.RunRecordKey;string priorAutoBest=GamePrefs.GetString(automaticRecordKey,"");
                Set("anchorTime",app.PlaybackEnd);Set("dspAnchor",AudioSettings.dspTime);app.Finish(false);yield return null;
                Check(app.ScreenState==GameScreen.Results&&!app.NewBest&&app.History.records.Count==historyBeforeAuto&&GamePrefs.GetString(automaticRecordKey,"")==priorAutoBest,"a completed combined-MOD AUTO session stays excluded from history and personal records / "+speedMod);
            }
            // Restores the saved settings with AUTO off and NoFail and free direction on.
            app.Settings=JsonUtility.FromJson<GameSettings>(beforeAutoSettings);app.Settings.autoPlay=false;app.Settings.noFail=true;app.Settings.freeDirection=true;app.ApplySettings(false);

            // The local user hosts and competes. Mods are reduced to FreeCut, so health exhaustion
            // can fail the run.
            var immediateModel=Model(prepare.Result,false,false);
            immediateModel.queue[0].mods=PlayMods.FreeCut;
            // `deferFailedScore` holds the failed score back, and `reliableFailureSubscription`
            // lets that pending row count as permission to watch in `WatchPlayer`.
            var immediate=new FixtureService(immediateModel){feed=true,deferFailedScore=true,reliableFailureSubscription=true};
            app.Multi.UseVerificationService(immediate);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"reliable failure handoff gameplay round starts");yield return Ready("reliable failure handoff player loads actual chart");while(app.Countdown>0)yield return null;
            // Zeroing health triggers the app's own failure handling during live play.
            app.Health=0;yield return new WaitForSecondsRealtime(.25f);
            // The failed score must still be pending in the fixture, with the match row not yet
            // failed, and the view must already be watching `Player` without any rejected watch
            // request.
            Check(app.MultiplayerFailed&&app.MultiplayerSpectating&&immediate.HasPendingLocalFailure&&!System.Linq.Enumerable.Single(immediateModel.match.players,row=>row.memberId==Self).failed&&app.Multi.SpectatorTargetId==Player&&immediate.watched==Player&&immediate.rejectedWatches==0&&SaberVisible&&app.Score==12345,"an explicitly authenticated service starts the survivor's native view while the failed score is still pending on its separate channel");
            // Delivers the held score so the match row becomes failed before cleanup.
            immediate.FlushFailedScore();yield return null;
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"reliable failure handoff native cleanup");

            var failModel=Model(prepare.Result,false,false);
            failModel.queue[0].mods=PlayMods.FreeCut;
            // Queues a second map with a new id, so that once every competitor has failed the
            // check can show that only the finished map was consumed.
            RoomMap afterFailureMap=JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(failModel.queue[0]));afterFailureMap.id=System.Guid.NewGuid().ToString("N");failModel.queue.Add(afterFailureMap);
            // Failed scores are deferred, but without the reliable flag a pending failure gives no
            // watch permission.
            var failService=new FixtureService(failModel){feed=true,deferFailedScore=true};
            app.Multi.UseVerificationService(failService);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"damage-enabled native multiplayer round starts");yield return Ready("damage-enabled player finishes chart loading");while(app.Countdown>0)yield return null;
            // Sets distinctive local totals just before failing, so the archived failed row can be
            // told apart from the watched player's numbers.
            int failureHistory=app.History.records.Count;app.Score=3210;app.Combo=7;app.MaxCombo=149;app.Accuracy=82f;float failedAt=app.SongTime;
            // Pins the fixture's clock 0.4 s before a future note so that note is expected among
            // the live notes once a target is shown.
            SlashNote failureViewNote=System.Linq.Enumerable.First(app.Chart,note=>note.time>app.SongTime+1);failService.fixedTime=failureViewNote.time-.4f;
            app.UI.TakeDamage(.05f);var lowHealthVeil=app.UI.GetComponentInChildren<DamageVeil>();Check(lowHealthVeil!=null&&lowHealthVeil.level>0,"competing player's low health visibly activates damage before failure");
            // Health reaches zero while the failed score is still held back.
            app.Health=0;yield return new WaitForSecondsRealtime(.2f);
            // The observation HUD and a free cursor must appear at once, with no target and no
            // rejected watch requests while permission is still pending.
            Check(app.Running&&app.MultiplayerFailed&&app.MultiplayerSpectating&&app.SpectatorRemoteView&&app.Multi.SpectatorTargetId==null&&failService.watched==null&&failService.rejectedWatches==0&&Visible("Spectator target name")?.GetComponent<UnityEngine.UI.Text>().text=="観戦対象を待っています"&&Visible("Spectator viewing status")?.GetComponent<UnityEngine.UI.Text>().text=="観戦中"&&Visible("Spectator mouse controls")!=null&&Cursor.lockState==CursorLockMode.None,"failure immediately creates the observation HUD and ordinary cursor while a queued final score waits for subscription permission");
            // Trying to cycle targets in that state must not select or request anyone.
            app.Multi.CycleSpectator(1);Check(app.Multi.SpectatorTargetId==null&&failService.watched==null&&failService.rejectedWatches==0,"target cycling cannot cache an unauthorized survivor while the failure score is still queued");
            // Releasing the held score applies it to the match and raises `ScoresChanged`. The
            // check then expects the app to pick `Player` on its own.
            failService.FlushFailedScore();yield return new WaitForSecondsRealtime(.15f);
            Check(app.Running&&app.IsMultiplayerRun&&app.MultiplayerFailed&&app.MultiplayerSpectating&&!ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&app.Multi.SpectatorTargetId==Player&&app.Music.isPlaying&&app.SongTime>failedAt+.1f,"real health exhaustion moves the failed player directly into a survivor's live view while the song continues");
            Check(failService.watched==Player&&failService.rejectedWatches==0&&SaberVisible&&System.Linq.Enumerable.Any(Active,note=>note.data==failureViewNote)&&(app.Stage.BladeStart-failService.RemoteFrame().bladeStart).sqrMagnitude<.0001f&&Mathf.Abs(app.Stage.Camera.fieldOfView-75)<.001f&&Visible("Spectator target name")?.GetComponent<UnityEngine.UI.Text>().text=="実際のプレイヤー A"&&Visible("Spectator viewing status")?.GetComponent<UnityEngine.UI.Text>().text=="観戦中"&&Visible("Spectator mouse controls")!=null,"the later authenticated failure score automatically starts the survivor's real blade, note rendering, camera and observation HUD without another target selection");
            failService.fixedTime=null;
            // Reads the local row from both the fixture's match and the app's result list. The
            // check requires both to hold the totals set before failing.
            var failedRow=failModel.match?.players.FirstOrDefault(player=>player.memberId==Self);var failedResult=app.Multi.ResultPlayers.FirstOrDefault(player=>player.memberId==Self);
            // The HUD shows the survivor's 12345 while the archived row keeps 3210, and no history
            // record is added.
            Check(failedRow!=null&&failedRow.failed&&failedRow.finished&&failedRow.score==3210&&failedRow.combo==7&&failedRow.maxCombo==149&&failedResult!=null&&failedResult.failed&&failedResult.score==3210&&failedResult.maxCombo==149&&app.Score==12345&&app.History.records.Count==failureHistory,"failed competitor's own final score remains archived while the HUD displays the survivor and never records another player's score");
            var observerVeil=app.UI.GetComponentInChildren<DamageVeil>();Check(observerVeil!=null&&observerVeil.level==0&&observerVeil.pulse==0&&!observerVeil.failed,"failure-to-observation transition immediately clears all persistent red damage state");
            Check(System.Linq.Enumerable.Any(app.UI.GetComponentsInChildren<UnityEngine.UI.Text>(),text=>text.text=="失敗しました。残っているプレイヤーを観戦します"),"failure transition notification is initially visible");
            int publishedAtFailure=failService.scorePublishes;yield return new WaitForSecondsRealtime(.1f);
            // After failing, no more scores are published, the match row keeps 3210, and a swing
            // scores nothing.
            Check(failService.scorePublishes==publishedAtFailure&&System.Linq.Enumerable.First(failModel.match.players,player=>player.memberId==Self).score==3210&&app.ProcessSwing(Vector2.zero,Vector2.one,app.SongTime,app.SongTime)==0,"a failed observer stops scoring and keeps its immutable final row instead of publishing watched player values");
            yield return VerifySpectatorWheel("failed competitor observing a survivor");
            // Opens and closes Options from pause. The round id is kept so the check can confirm
            // the same match continues.
            string failedRound=failModel.match.roundId;float observingAt=app.SongTime;app.Pause();app.UI.OpenSettings();yield return new WaitForSecondsRealtime(.15f);app.UI.CloseSettings();yield return null;
            Check(app.IsMultiplayerRun&&app.MultiplayerFailed&&app.MultiplayerSpectating&&app.ScreenState==GameScreen.Paused&&app.Multi.Match?.roundId==failedRound&&app.Music.isPlaying&&app.SongTime>observingAt+.1f,"failed spectator settings opened from pause return to the same continuing multiplayer observation");
            app.Resume();app.UI.OpenSettings();yield return new WaitForSecondsRealtime(.1f);app.UI.CloseSettings();yield return null;
            Check(app.Running&&app.MultiplayerFailed&&app.MultiplayerSpectating&&app.Multi.SpectatorTargetId==Player&&app.Multi.Match?.roundId==failedRound,"failed spectator gameplay settings close back to the same survivor view without returning to the lobby");
            yield return Capture("spectator-after-player-failure-1920x1080");
            // Waits up to 5 s for the failure notice to leave the screen.
            float notificationEnd=Time.realtimeSinceStartup+5;while(System.Linq.Enumerable.Any(app.UI.GetComponentsInChildren<UnityEngine.UI.Text>(),text=>text.gameObject.activeInHierarchy&&text.text=="失敗しました。残っているプレイヤーを観戦します")&&Time.realtimeSinceStartup<notificationEnd)yield return null;
            Check(!System.Linq.Enumerable.Any(app.UI.GetComponentsInChildren<UnityEngine.UI.Text>(),text=>text.gameObject.activeInHierarchy&&text.text=="失敗しました。残っているプレイヤーを観戦します")&&app.Running&&app.MultiplayerSpectating,"failure notification expires after four seconds while live observation continues");
            var veilAfterSurvivorFrames=app.UI.GetComponentInChildren<DamageVeil>();Check(veilAfterSurvivorFrames!=null&&veilAfterSurvivorFrames.level==0&&veilAfterSurvivorFrames.pulse==0&&!veilAfterSurvivorFrames.failed,"continued survivor frames cannot restore the failed observer's red damage sides");
            yield return Capture("spectator-after-notification-1920x1080");
            app.Pause();app.UI.OpenSettings();yield return null;
            // Fails `Player` as well, which leaves no surviving competitor. It then waits up to 4
            // s for the match to be cleared while Options is still open over the pause screen.
            failService.FailPeer(Player,4567);float allFailedUntil=Time.realtimeSinceStartup+4;while(failModel.match!=null&&Time.realtimeSinceStartup<allFailedUntil)yield return null;yield return null;
            // Ending must close Options, stop the music, show the local FAILED result with rank F
            // and the local totals, list both failed rows, and keep only the second queued map.
            Check(failModel.match==null&&!failModel.startRequested&&app.IsMultiplayerRun&&app.ScreenState==GameScreen.Results&&!app.SettingsOpen&&!app.Music.isPlaying&&failModel.queue.Count==1&&failModel.queue[0].id==afterFailureMap.id&&app.Failed&&app.Rank=="F"&&app.Score==3210&&app.MaxCombo==149&&Visible("Multiplayer result standings")!=null&&Visible("Result outcome")?.GetComponent<UnityEngine.UI.Text>().text=="FAILED"&&app.Multi.ResultPlayers.Count==2&&System.Linq.Enumerable.All(app.Multi.ResultPlayers,player=>player.failed&&player.finished),"the last survivor failing behind paused Options ends the song and consumes its map while showing the local FAILED result and every final participant row");
            yield return Capture("all-failed-early-result-1920x1080");
            app.Multi.ReturnToLobby();yield return null;
            // Results must hold until LOBBY is chosen, and the lobby must still list the retained
            // next map.
            Check(!app.IsMultiplayerRun&&app.ScreenState==GameScreen.Multiplayer&&app.Multi.Page==MultiPage.Lobby&&Visible("Lobby ADD MAP")!=null&&Visible("Lobby map "+afterFailureMap.id)!=null,"all-failed Results returns to the still-existing room and retained next map only when the player selects LOBBY");
            yield return Wait(app.Multi.Leave(),"all-failed round leaves its lobby cleanly");

            var resultFailureModel=Model(prepare.Result,false,false);resultFailureModel.queue[0].mods=PlayMods.FreeCut;
            var resultFailureService=new FixtureService(resultFailureModel){feed=true};
            app.Multi.UseVerificationService(resultFailureService);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"failure-to-result regression starts a damage-enabled round");yield return Ready("failure-to-result player loads its actual chart");while(app.Countdown>0)yield return null;
            int resultFailureHistory=app.History.records.Count;string resultFailureBest=GamePrefs.GetString(app.RunRecordKey,"");
            // Sets distinct local counters and two cut samples just before failing. The song-end
            // check compares against these exact values.
            app.Score=4321;app.Combo=3;app.MaxCombo=19;app.Hits=7;app.Perfects=5;app.Good=2;app.Misses=4;app.BadDirections=2;app.Judged=11;app.Accuracy=63.636f;
            app.CutSamples.Clear();app.CutSamples.Add(new CutSample(app.SongTime,.37f,false));app.CutSamples.Add(new CutSample(app.SongTime,0,true));
            // Calls the private failure entry point directly after zeroing health and records the
            // failure time.
            float localFailureTime=app.SongTime;app.Health=0;Invoke("TryBeginMultiplayerFailure");yield return new WaitForSecondsRealtime(.15f);
            // While the user observes, the HUD shows the watched player's totals from the fixture
            // frame: 12345, maximum combo 41 and accuracy above 95.
            Check(app.MultiplayerFailed&&app.MultiplayerSpectating&&app.Score==12345&&app.MaxCombo==41&&app.Accuracy>95,"failure-to-result HUD observes another player's totals without modifying the captured competitor result");
            // Sends a full-combo final frame for the survivor and applies a matching finished
            // score. The two participants' rows are then a success and a failure.
            resultFailureService.feed=false;var otherPlayerFinal=resultFailureService.RemoteFrame();otherPlayerFinal.score=9876543;otherPlayerFinal.combo=otherPlayerFinal.maxCombo=500;otherPlayerFinal.hits=otherPlayerFinal.perfects=500;otherPlayerFinal.misses=otherPlayerFinal.good=0;otherPlayerFinal.accuracy=100;otherPlayerFinal.health=1;otherPlayerFinal.finished=true;otherPlayerFinal.songTime=otherPlayerFinal.judgedTime=app.PlaybackEnd;resultFailureService.Emit(otherPlayerFinal);var otherRow=System.Linq.Enumerable.First(resultFailureModel.match.players,player=>player.memberId==Player);Check(MatchRules.TryApplyScore(resultFailureModel,Player,resultFailureModel.match.roundId,new MatchPlayerScore{memberId=Player,score=otherPlayerFinal.score,combo=500,maxCombo=500,accuracy=100,sequence=otherRow.sequence+1,finished=true}),"survivor's successful full-combo row remains a separate participant result");resultFailureService.Notify();
            // Pushes the clock past playback end and finishes.
            Set("anchorTime",app.PlaybackEnd+.1f);Set("dspAnchor",AudioSettings.dspTime);app.Finish(false);
            // Results must restore the local counters, accuracy and cut samples set before
            // failing. The finish time must be within 0.03 s of the failure time rather than song
            // end.
            Check(app.ScreenState==GameScreen.Results&&app.Failed&&app.Rank=="F"&&!app.IsPractice&&!app.NewBest&&app.Score==4321&&app.Combo==3&&app.MaxCombo==19&&app.Hits==7&&app.Perfects==5&&app.Good==2&&app.Misses==4&&app.BadDirections==2&&app.Judged==11&&Mathf.Abs(app.Accuracy-63.636f)<.001f&&app.Health==0&&Mathf.Abs(app.FinishTime-localFailureTime)<.03f&&app.CutSamples.Count==2&&Mathf.Abs(app.CutSamples[0].radius-.37f)<.001f&&app.CutSamples[1].miss,"song completion restores the failed competitor's own counters, accuracy, maximum combo, failure time and cut samples instead of granting the observed SS");
            Check(Visible("Result outcome")?.GetComponent<UnityEngine.UI.Text>().text=="FAILED"&&Visible("Result stage status")?.GetComponent<UnityEngine.UI.Text>().text=="STAGE FAILED"&&!System.Linq.Enumerable.Any(app.UI.GetComponentsInChildren<UnityEngine.UI.Text>(),text=>text.gameObject.activeInHierarchy&&(text.text=="SS"||text.text=="STAGE COMPLETE"||text.text=="PRACTICE SESSION")),"the failed multiplayer result clearly shows FAILED and never labels an ordinary failed run SS or PRACTICE");
            Check(app.History.records.Count==resultFailureHistory&&GamePrefs.GetString(app.RunRecordKey,"")==resultFailureBest&&System.Linq.Enumerable.Single(app.Multi.ResultPlayers,player=>player.memberId==Self).failed&&System.Linq.Enumerable.Single(app.Multi.ResultPlayers,player=>player.memberId==Self).score==4321&&!System.Linq.Enumerable.Single(app.Multi.ResultPlayers,player=>player.memberId==Player).failed&&System.Linq.Enumerable.Single(app.Multi.ResultPlayers,player=>player.memberId==Player).score==9876543,"failure cannot save an observed player's personal best/history or mix failed and successful participant standings");
            // A late high-score packet plus a teardown of the spectator view must leave the frozen
            // failed result unchanged.
            var lateSurvivorPacket=resultFailureService.RemoteFrame();lateSurvivorPacket.score=9999999;lateSurvivorPacket.maxCombo=999;lateSurvivorPacket.accuracy=100;resultFailureService.Emit(lateSurvivorPacket);app.ResetSpectatorView();yield return null;Check(app.ScreenState==GameScreen.Results&&app.Failed&&app.Score==4321&&app.MaxCombo==19&&Mathf.Abs(app.Accuracy-63.636f)<.001f&&app.Hits==7&&app.Misses==4,"late survivor packets and spectator-subscription teardown cannot overwrite the frozen failed result");
            yield return Capture("failed-local-result-after-observed-SS-1920x1080");
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"failed local result returns to its lobby and leaves cleanly");

            // Removes every member but `Self`, so the only competitor fails with nobody to watch.
            var aloneModel=Model(prepare.Result,false,false);aloneModel.members.RemoveAll(member=>member.id!=Self);aloneModel.queue[0].mods=PlayMods.FreeCut;
            var alone=new FixtureService(aloneModel);app.Multi.UseVerificationService(alone);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"single competitor damage-enabled round starts");yield return Ready("single competitor loads its actual chart");while(app.Countdown>0)yield return null;
            app.Health=0;float aloneEnd=Time.realtimeSinceStartup+4;while(aloneModel.match!=null&&Time.realtimeSinceStartup<aloneEnd)yield return null;yield return null;
            // That competitor must get an early FAILED result with a single failed row, with no
            // AUTO preview started.
            Check(aloneModel.match==null&&app.IsMultiplayerRun&&app.ScreenState==GameScreen.Results&&app.Failed&&!app.SoloSpectatorPreview&&!ModRules.Has(app.RunMods,PlayMods.AutoPlay)&&app.Multi.ResultPlayers.Single().failed,"a sole failed competitor gets an early FAILED result without starting an AUTO fallback");
            app.Multi.ReturnToLobby();yield return null;yield return Wait(app.Multi.Leave(),"sole failed competitor cleanup");

            // The queue keeps the prepared map's own mods here, and the check asserts that NoFail
            // is among them.
            var noFailModel=Model(prepare.Result,false,false);var noFail=new FixtureService(noFailModel);
            app.Multi.UseVerificationService(noFail);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"NoFail round retains its original mods");yield return Ready("NoFail player loads native chart");while(app.Countdown>0)yield return null;
            app.Health=0;yield return new WaitForSecondsRealtime(.15f);
            // Zero health must not fail the run, start observing, or mark any row failed.
            Check(app.Running&&!app.MultiplayerFailed&&!app.MultiplayerSpectating&&ModRules.Has(app.RunMods,PlayMods.NoFail)&&System.Linq.Enumerable.All(noFailModel.match.players,player=>!player.failed),"NoFail health exhaustion remains normal gameplay and never creates a failure or observer row");
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"NoFail regression cleanup");

            var optionsFailModel=Model(prepare.Result,false,false);optionsFailModel.queue[0].mods=PlayMods.FreeCut;
            var optionsFail=new FixtureService(optionsFailModel){feed=true,deferFailedScore=true};
            app.Multi.UseVerificationService(optionsFail);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"failure while Options is already open regression starts");yield return Ready("Options failure player loads its native chart");while(app.Countdown>0)yield return null;
            // Opens Options before failing and keeps the exact overlay object and round id for
            // comparison.
            app.UI.OpenSettings();var openOptions=Visible("Options");string optionsRound=optionsFailModel.match.roundId;
            app.Health=0;yield return new WaitForSecondsRealtime(.2f);
            // Failing behind open Options must keep that same overlay and the paused state while
            // switching to observation.
            Check(app.SettingsOpen&&openOptions!=null&&Visible("Options")==openOptions&&app.ScreenState==GameScreen.Paused&&app.IsMultiplayerRun&&app.MultiplayerFailed&&app.MultiplayerSpectating&&app.Multi.Match?.roundId==optionsRound,"health exhaustion behind an already-open Options overlay preserves that overlay and its multiplayer pause state while switching to observation");
            app.UI.CloseSettings();yield return null;
            // Closing Options shows the observation HUD at once, even though the score is still
            // held.
            Check(!app.SettingsOpen&&app.Running&&Visible("Spectator viewing status")?.GetComponent<UnityEngine.UI.Text>().text=="観戦中"&&Visible("Spectator mouse controls")!=null,"closing failure-time Options immediately creates the observation HUD while final-score permission is pending");
            optionsFail.FlushFailedScore();
            yield return new WaitForSecondsRealtime(.15f);
            Check(!app.SettingsOpen&&app.Running&&app.MultiplayerFailed&&app.MultiplayerSpectating&&app.Multi.SpectatorTargetId==Player,"closing the preserved failure-time Options overlay resumes the survivor view in the same round");
            // Reopening Options confirms that the open state was cleared properly when it was
            // closed.
            app.UI.OpenSettings();yield return null;Check(app.SettingsOpen&&Visible("Options")!=null,"failure-time Options can be opened again without an orphaned open-state flag");
            app.UI.CloseSettings();app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"failure-time Options regression cleanup");

            // Queues AUTO together with FreeCut, Nightcore, Mirror and Hidden for an ordinary
            // competing round.
            var autoModel=Model(prepare.Result);autoModel.queue[0].mods=PlayMods.FreeCut|PlayMods.Nightcore|PlayMods.Mirror|PlayMods.AutoPlay|PlayMods.Hidden;
            var autoService=new FixtureService(autoModel);
            app.Multi.UseVerificationService(autoService);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            yield return Wait(app.Multi.StartLobby(),"AUTO competitor regression round starts");yield return Ready("AUTO competitor loads its actual chart");while(app.Countdown>0)yield return null;
            // Expects the queued mods unchanged, a 1.25 music pitch, a mirrored first note, zero
            // multiplier, and a captured frame that reports the blade as hidden.
            app.Stage.Saber(new Vector2(Screen.width*.5f,Screen.height*.5f),true);Check(app.RunMods==autoModel.queue[0].mods&&Mathf.Abs(app.Music.pitch-1.25f)<.0001f&&app.Chart[0].x==-app.Selected.GetChart(app.Difficulty)[0].x&&app.RunMultiplier==0&&!SaberVisible&&app.CaptureSpectatorFrame()?.bladeVisible==false,"multiplayer AUTO preserves normalized queue MODS, speed and MIRROR while rendering and publishing no saber for remote observers");
            // Places one live note at its hit position, so that calling the private `AutoCut` at
            // that note's time has exactly one note to judge.
            Invoke("ClearNotes");var autoData=System.Linq.Enumerable.First(app.Chart,candidate=>candidate.time>app.SongTime+.5f);var autoView=app.Stage.SpawnNote(autoData,true);autoView.transform.position=app.Stage.NotePosition(autoData,0);Active.Add(new HopSlashApp.LiveNote{data=autoData,view=autoView});
            int autoHits=app.Hits;typeof(HopSlashApp).GetMethod("AutoCut",Hidden).Invoke(app,new object[]{autoData.time});
            // `AutoCut` must add one hit, empty the live list, and publish a Cut judgement even
            // though the saber is hidden.
            Check(app.Hits==autoHits+1&&Active.Count==0&&System.Linq.Enumerable.LastOrDefault(autoService.capturedJudgements) is {kind:SpectatorJudgementKind.Cut}&&!SaberVisible,"hiding AUTO's saber leaves its real automatic note judgement and spectator event publication intact");
            int missesBeforeCatchUp=app.Misses;app.Health=1;
            // Calls the private catch-up routine with a time 1 s after the last note, so every
            // remaining note is already past its time.
            typeof(HopSlashApp).GetMethod("CatchUpMultiplayerNotes",Hidden).Invoke(app,new object[]{System.Linq.Enumerable.Last(app.Chart).time+1});
            // Catching up must record misses, move `nextNote` to the end of the chart and leave
            // health at 1.
            Check(app.Misses>missesBeforeCatchUp&&Active.Count==0&&(int)Read("nextNote")==app.Chart.Count&&Mathf.Abs(app.Health-1)<.001f,"a long delayed AUTO frame skips an expired chart without health exhaustion before a rest can provide another automatic hit");
            // After that, the round must keep running with no failure, no observation and no
            // failed rows.
            yield return new WaitForSecondsRealtime(.15f);Check(app.Running&&app.IsMultiplayerRun&&!app.MultiplayerFailed&&!app.MultiplayerSpectating&&autoModel.match!=null&&System.Linq.Enumerable.All(autoModel.match.players,row=>!row.failed),"stalled AUTO stays active through the following rest and cannot trigger a failure or all-failed completion");
            app.Multi.ReturnToLobby();yield return Wait(app.Multi.Leave(),"stalled AUTO regression cleanup");

            // `Player` hosts and `Self` observes, with frames fed.
            var backupModel=Model(prepare.Result,true,false);backupModel.queue[0].mods=PlayMods.FreeCut;
            var backup=new FixtureService(backupModel){feed=true};app.Multi.UseVerificationService(backup);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
            backup.BeginRound();yield return Ready("snapshot-first all-failed observer loads its actual chart");
            // Decodes a copy of the lobby through the production snapshot decoder, so edits to it
            // do not touch the fixture's live model.
            string backupRound=backupModel.match.roundId;var allFailedSnapshot=MatchRules.DecodeSnapshot(JsonUtility.ToJson(backupModel));
            // Marks every row failed and finished at sequence 1 with distinct scores. `Other` gets
            // 8002, which later shows the archive came from this snapshot.
            foreach(var row in allFailedSnapshot.match.players){row.failed=row.finished=true;row.sequence=1;row.score=row.memberId==Player?7001:8002;}
            // Applies the host's `return` action to the copy, which should clear the match and
            // record the completed failure.
            allFailedSnapshot.match.startUtcMs=System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-1;LobbyRules.Apply(allFailedSnapshot,Player,new LobbyAction{kind="return",mapId=allFailedSnapshot.match.mapId});
            // Delivers the snapshot with no score relays or completion event before it. Two frames
            // give the app time to react.
            backup.ReceiveSnapshot(JsonUtility.ToJson(allFailedSnapshot));yield return null;yield return null;
            // The snapshot alone must produce the failed-stage Results with both failed rows.
            // `completedFailure` must name the finished round.
            Check(backup.Lobby.match==null&&backup.Lobby.completedFailure?.roundId==backupRound&&app.IsMultiplayerRun&&app.ScreenState==GameScreen.Results&&app.Failed&&Visible("Multiplayer result standings")!=null&&app.Multi.ResultPlayers.Count==2&&System.Linq.Enumerable.All(app.Multi.ResultPlayers,row=>row.failed&&row.finished)&&System.Linq.Enumerable.Single(app.Multi.ResultPlayers,row=>row.memberId==Other).score==8002,"a return snapshot arriving before the completion notification shows observers the failed-stage Results and archives every final row despite dropped score relays");
            // Sends a late duplicate all-failed event for the same round after Results are
            // showing.
            long archivedFailureScore=System.Linq.Enumerable.Single(app.Multi.ResultPlayers,row=>row.memberId==Other).score;backup.EmitAllFailed(backupRound);yield return null;
            Check(app.ScreenState==GameScreen.Results&&System.Linq.Enumerable.Single(app.Multi.ResultPlayers,row=>row.memberId==Other).score==archivedFailureScore,"a delayed duplicate failure commit after snapshot completion cannot dismiss Results, restart or erase the completed round");
            app.Multi.ReturnToLobby();yield return null;yield return Wait(app.Multi.Leave(),"snapshot-first failure backup cleanup");

            // Runs once as a guest competitor and once as a paused observer with Options open.
            foreach(bool watching in new[]{false,true})
            {
                // Makes `Player` host in both passes, so the local user is always a guest.
                var dropped=Model(prepare.Result,watching);dropped.ownerId=Player;
                var hostDrop=new FixtureService(dropped){feed=watching};app.Multi.UseVerificationService(hostDrop);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
                hostDrop.BeginRound();yield return Ready(watching?"host-departure observer loads actual gameplay":"host-departure guest competitor loads actual gameplay");
                if(watching){app.Pause();app.UI.OpenSettings();yield return null;}
                // Closes the lobby and clears its match, which makes the fixture's `Current` null,
                // and notifies the app.
                hostDrop.Lobby.closed=true;hostDrop.Lobby.match=null;hostDrop.Notify();yield return null;
                // The guest must land on the room list with music stopped, Options closed, no back
                // stack, no current room and a free cursor.
                Check(!app.IsMultiplayerRun&&!app.MultiplayerSpectating&&!app.MultiplayerRunStarted&&!app.Running&&!app.Music.isPlaying&&!app.SettingsOpen&&app.ScreenState==GameScreen.Multiplayer&&app.Multi.Page==MultiPage.Rooms&&app.Multi.BackStack.Count==0&&app.Multi.Service.Current==null&&Cursor.lockState==CursorLockMode.None,watching?"host departure forces the paused observer's Options closed and releases the match into JOIN":"host departure forces an actively playing guest out of the match and into JOIN");
                app.GoHome();yield return null;app.GoMulti();yield return null;
                // HOME and back to MULTIPLAY must not show the ended lobby again.
                Check(app.Multi.Page==MultiPage.Rooms&&Visible("Lobby ADD MAP")==null,"host departure from gameplay cannot restore the ended lobby after HOME and MULTIPLAY navigation");
            }

            // Records what the run covers as a SCOPE line, then ends through `Finish`.
            checks.Add("SCOPE Real native chart/audio, blade collision, player capture, observer note rendering and HUD; remote target frames and identities are injected fixtures. Production independent EOS codec/authentication guards are covered by EosSpectatorVerification. No second-PC connection is claimed.");Finish();
        }
        /// <summary>
        /// Reinstates the saved input settings and destroys the clone. Because the saved field is
        /// nulled afterwards, the second of the two calls from `Finish` and `OnDestroy` returns at
        /// once.
        /// </summary>
        private void RestoreInputSettings() {
            if (!originalInputSettings) return;
            var temporaryInputSettings=UnityEngine.InputSystem.InputSystem.settings;
            UnityEngine.InputSystem.InputSystem.settings=originalInputSettings;
            // Destroys only a different object, so the project's settings asset is never destroyed
            // even if the same object is installed.
            if(temporaryInputSettings!=originalInputSettings)Object.Destroy(temporaryInputSettings);
            originalInputSettings=null;
        }
        /// <summary>
        /// Unhooks logging and restores input if the component is destroyed without reaching
        /// `Finish`.
        /// </summary>
        private void OnDestroy(){Application.logMessageReceived-=Log;RestoreInputSettings();}
        /// <summary>
        /// Unhooks `Log` before the summary check so later engine errors are not added. Outside the
        /// editor, it quits with exit code 1 if any check failed, otherwise 0. `Destroy(this)`
        /// removes only the component.
        /// </summary>
        private void Finish(){Application.logMessageReceived-=Log;RestoreInputSettings();Check(!failed,"isolated spectator gameplay regression complete");if(!Application.isEditor)Application.Quit(failed?1:0);Destroy(this);}
        /// <summary>
        /// A serializable record so `JsonUtility` can write the miss-boundary numbers. Depths are
        /// NaN when the note could not be found.
        /// </summary>
        [System.Serializable] private sealed class MissBoundaryEvidence{public float songTime,noteTime,beforeZ,afterZ,cameraExitZ;public bool resolved,intactMiss;}

        /// <summary>
        /// An in-memory room that implements the lobby, score, spectator, match-end and
        /// failure-spectator service interfaces over one `LobbySnapshot`. Events fire synchronously
        /// inside calls such as `Notify` and `Emit`. Public fields count what the app did so checks
        /// can read them.
        /// </summary>
        private sealed class FixtureService : ILobbyRoomService,IMultiplayerScoreService,IMultiplayerSpectatorService,IMultiplayerMatchEndService,IMultiplayerFailureSpectatorService
        {
            public LobbySnapshot Lobby { get; private set; }
            public string LocalUserId => Self;
            public bool Connected => true;
            /// <summary>
            /// Null once the lobby is closed, which is how `Leave` and host departure make the room
            /// disappear. The member limit is fixed at 64.
            /// </summary>
            public RoomListing Current => Lobby!=null&&!Lobby.closed?new RoomListing{id=Lobby.roomId,ownerId=Lobby.ownerId,name=Lobby.name,members=Lobby.members.Count,limit=64,playing=Lobby.match!=null}:null;
            public event System.Action Changed,ScoresChanged;
            public event System.Action<SpectatorFrame> SpectatorFrameReceived;
            public event System.Action<string> AllPlayersFailed;
            public FixtureService(LobbySnapshot model) { Lobby=model; }
            public void Notify(){Changed?.Invoke();}
            /// <summary>
            /// Decodes and validates a snapshot, then rejects one for another room, another owner,
            /// or an older revision. An equal revision is accepted. On success it replaces the
            /// whole lobby and notifies.
            /// </summary>
            public void ReceiveSnapshot(string json){var decoded=MatchRules.DecodeSnapshot(json);if(!MatchRules.ValidSnapshot(decoded)||decoded.roomId!=Lobby.roomId||decoded.ownerId!=Lobby.ownerId||decoded.revision<Lobby.revision)throw new System.InvalidOperationException("Invalid native failure snapshot");Lobby=decoded;Notify();}
            public void EmitAllFailed(string round){AllPlayersFailed?.Invoke(round);}
            /// <summary>
            /// Starts a round on the current lobby, scheduled 700 ms in the future, and tells the
            /// app.
            /// </summary>
            public void BeginRound() { var match=MatchRules.BeginRound(Lobby); match.startUtcMs=System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+700; Notify(); }
            /// <summary>
            /// Counts every `PublishScore` call, including failed rows that are held back.
            /// </summary>
            public int scorePublishes;
            public bool feed;
            public long sequence;
            public long eventSequence;
            private float? fixtureTime;
            /// <summary>
            /// Setting a value while the app is running a remote view that has been initialized
            /// also calls the app's private `Schedule` with that time, so its clock moves at once.
            /// Setting null just clears the value, and `RemoteFrame` goes back to the app's clock.
            /// </summary>
            public float? fixedTime { get=>fixtureTime; set { fixtureTime=value; var app=HopSlashApp.Instance; if(value.HasValue&&app?.SpectatorRemoteView==true&&app.GameplayAdvancing&&(bool)typeof(HopSlashApp).GetField("spectatorInitialized",Hidden).GetValue(app)) typeof(HopSlashApp).GetMethod("Schedule",Hidden).Invoke(app,new object[]{value.Value,0f}); } }
            public void PublishScore(MatchPlayerScore row) {
                scorePublishes++;
                // With deferral on, a failed row is copied and held until `FlushFailedScore`, and
                // nothing is applied to the lobby yet.
                if(deferFailedScore&&row.failed){deferredFailure=MatchRules.Copy(row);return;}
                // Other rows are applied as `Self` to the current round, and `ScoresChanged` fires
                // only if the update is accepted.
                if(Lobby?.match!=null&&MatchRules.TryApplyScore(Lobby,Self,Lobby.match.roundId,row))ScoresChanged?.Invoke();
            }
            /// <summary>
            /// True only with the reliable flag set and a held failed row that would still be a
            /// valid update for the current round. If nothing is held, it returns false without
            /// reading the match.
            /// </summary>
            public bool HasPendingLocalFailure=>reliableFailureSubscription&&(deferredFailure?.failed??false)&&MatchRules.IsValidScoreUpdate(Lobby,Self,Lobby.match.roundId,deferredFailure);
            public void FlushFailedScore() {
                // Clears the held row before applying it, so a second flush does nothing.
                var row=deferredFailure;deferredFailure=null;
                if(row!=null&&Lobby?.match!=null&&MatchRules.TryApplyScore(Lobby,Self,Lobby.match.roundId,row))ScoresChanged?.Invoke();
            }
            /// <summary>
            /// `watched` is the currently allowed target or null. `watches` records every request
            /// in order, including nulls and refused ids. `captured` keeps every published frame.
            /// </summary>
            public string watched; public readonly System.Collections.Generic.List<string> watches=new System.Collections.Generic.List<string>(); public readonly System.Collections.Generic.List<SpectatorFrame> captured=new System.Collections.Generic.List<SpectatorFrame>();
            public bool deferFailedScore;
            public int rejectedWatches;
            public bool reliableFailureSubscription;
            private MatchPlayerScore deferredFailure;
            public int previewCompletions;
            public readonly System.Collections.Generic.List<SpectatorJudgement> capturedJudgements=new System.Collections.Generic.List<SpectatorJudgement>();
            private readonly System.Collections.Generic.List<SpectatorJudgement> recent=new System.Collections.Generic.List<SpectatorJudgement>();
            /// <summary>
            /// Null is always accepted and means unsubscribe. Any other id needs the local member
            /// to be allowed to watch, or a pending reliable failure, and the target must be
            /// watchable. A refused request counts as rejected and leaves `watched` null. Each
            /// request clears the judgement history, so a new target's events restart at sequence
            /// 1.
            /// </summary>
            public void WatchPlayer(string id){watches.Add(id);bool allowed=id==null||(MatchRules.CanWatch(Lobby,Self)||HasPendingLocalFailure)&&MatchRules.CanBeWatched(Lobby,id);if(!allowed)rejectedWatches++;watched=allowed?id:null;recent.Clear();eventSequence=0;}
            public void PublishSpectatorFrame(SpectatorFrame frame){captured.Add(frame);}
            public void PublishSpectatorJudgement(SpectatorJudgement item){capturedJudgements.Add(item);}
            /// <summary>
            /// Fires the all-failed event only when `Self` owns the room, the round id matches the
            /// current match, and every player has failed.
            /// </summary>
            public void EndFailedMatch(string round){if(Lobby?.ownerId==Self&&Lobby.match?.roundId==round&&MatchRules.AllFailed(Lobby.match))AllPlayersFailed?.Invoke(round);}
            /// <summary>
            /// Marks a member failed and finished at the next sequence. It keeps the higher of the
            /// given and stored scores and their maximum combo, and fires `ScoresChanged` only if
            /// the update is accepted.
            /// </summary>
            public void FailPeer(string id,long score=4567){var previous=Lobby.match.players.First(player=>player.memberId==id);if(MatchRules.TryApplyScore(Lobby,id,Lobby.match.roundId,new MatchPlayerScore{memberId=id,score=System.Math.Max(score,previous.score),combo=0,maxCombo=previous.maxCombo,accuracy=80,sequence=previous.sequence+1,finished=true,failed=true}))ScoresChanged?.Invoke();}
            public SpectatorFrame RemoteFrame()
            {
                // Builds a frame with fixed numbers for the current target: `Player` gets 12345
                // and combo 37, and any other value, including null, gets 23456 and 17. Song time
                // is `fixedTime`, or the app clock, plus 0.1 s. For example, a clock of 20.0 gives
                // 20.1. Every frame also resends the recent judgements.
                return new SpectatorFrame{memberId=watched,sequence=++sequence,songTime=(fixedTime??HopSlashApp.Instance.SongTime)+.1f,judgedTime=(fixedTime??HopSlashApp.Instance.SongTime)+.1f,pointer=watched==Player?new Vector2(.23f,.71f):new Vector2(.78f,.35f),bladeStart=watched==Player?new Vector3(-.82f,1.9f,-3.4f):new Vector3(.76f,1.3f,-3.4f),bladeEnd=watched==Player?new Vector3(-1.02f,2.3f,-1.8f):new Vector3(.95f,1.7f,-1.8f),bladeVisible=true,fov=75,aspect=1.33333337f,hitDistance=3.8f,approach=2.4f,noteSize=1.1f,score=watched==Player?12345:23456,combo=watched==Player?37:17,maxCombo=41,hits=80,misses=3,perfects=65,good=15,accuracy=95.125f,health=.72f,judgements=recent.ToArray()};
            }
            public void RemoteJudgement(int index,bool miss,float time)
            {
                // Appends a numbered judgement. A Cut is worth 97 points and a Miss 0, with fixed
                // contact, normal and movement.
                recent.Add(new SpectatorJudgement{sequence=++eventSequence,noteIndex=index,songTime=time,kind=miss?SpectatorJudgementKind.Miss:SpectatorJudgementKind.Cut,points=miss?(byte)0:(byte)97,contact=new Vector2(.08f,-.03f),normal=new Vector2(.6f,-.8f),movement=new Vector2(2.25f,1.9f)});
                while(recent.Count>20)recent.RemoveAt(0);
            }
            public void Emit(SpectatorFrame frame){SpectatorFrameReceived?.Invoke(frame);}
            public void Tick()
            {
                // Produces one generated frame per call, and only while feeding, with a target,
                // and after the run has started.
                if(feed&&watched!=null&&HopSlashApp.Instance.MultiplayerRunStarted)Emit(RemoteFrame());
            }
            public System.Threading.Tasks.Task Act(LobbyAction action) {
                // Counts preview completions before the action is applied, so a completion that
                // `LobbyRules.Apply` does nothing with is still counted.
                if(action.kind=="complete-preview")previewCompletions++;
                LobbyRules.Apply(Lobby,Self,action);
                // A `start` action that leaves no match begins a round here, and `BeginRound`
                // already notifies. Any other action just notifies.
                if(action.kind=="start"&&Lobby.match==null)BeginRound();
                else Notify();
                return System.Threading.Tasks.Task.CompletedTask;
            }
            public System.Threading.Tasks.Task KickMember(string id) {
                // Removes the member, reconciles match players and notifies.
                Lobby.members.RemoveAll(member=>member.id==id);
                MatchRules.ReconcilePlayers(Lobby);
                Notify();
                return System.Threading.Tasks.Task.CompletedTask;
            }
            /// <summary>
            /// Always fails, so any map download through this service ends in an error.
            /// </summary>
            public System.Threading.Tasks.Task<string> DownloadMap(RoomMap map,System.Action<float> progress){return System.Threading.Tasks.Task.FromException<string>(new System.InvalidOperationException("Native fixture has no remote audio source"));}
            public System.Threading.Tasks.Task Connect(MultiplayerProfile profile) { return System.Threading.Tasks.Task.CompletedTask; }
            public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RoomListing>> Search() { return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<RoomListing>>(Current==null?System.Array.Empty<RoomListing>():new[]{Current}); }
            public System.Threading.Tasks.Task Create(HostRoomSettings settings, MultiplayerProfile profile) { return System.Threading.Tasks.Task.CompletedTask; }
            public System.Threading.Tasks.Task Join(RoomListing room, string password, MultiplayerProfile profile) { return System.Threading.Tasks.Task.CompletedTask; }
            /// <summary>
            /// Closes the lobby and clears its match, which makes `Current` null, then notifies so
            /// the app sees the room end.
            /// </summary>
            public System.Threading.Tasks.Task Leave() { Lobby.closed=true; Lobby.match=null; Notify(); return System.Threading.Tasks.Task.CompletedTask; }
            public void Dispose() { }
        }
    }
}
