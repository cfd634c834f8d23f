/*
 * Runs an in-game check of the multiplayer JOIN screen, but only when storage is isolated and the
 * command line asks for it, with a local fixture standing in for the online room service. Start
 * steps Run, and the routines Run yields, through a hand-made stack of enumerators, so any
 * exception becomes a failing check instead of silently ending the coroutine. Each Check adds a
 * PASS or FAIL line and rewrites the report files at once, so a run that stops partway still
 * leaves its results on disk. Run snapshots settings, profile and the controller's enabled flag
 * before changing them, and Restore writes them back afterwards. The process exits with code 1
 * when any check or logged error failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Epic.OnlineServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LogType = UnityEngine.LogType;

namespace HopSlash
{
    public sealed class JoinTabVerification : MonoBehaviour
    {
        /// <summary>
        /// Used to read private instance fields of GameUI and MultiplayerController through
        /// reflection.
        /// </summary>
        static readonly BindingFlags Hidden = BindingFlags.Instance|BindingFlags.NonPublic;
        HopSlashApp app; FixtureService service;
        /// <summary>
        /// reportPath stays null until Start sets it, so a Flush before that only updates
        /// metrics.failed.
        /// </summary>
        string directory, reportPath, originalSettings, originalProfile;
        readonly List<string> checks = new List<string>();
        readonly Report metrics = new Report();
        /// <summary>
        /// haveSnapshot is set only after the settings and profile JSON are taken, so Restore does
        /// nothing if Run aborts earlier.
        /// </summary>
        bool failed, previousActive, previousMultiEnabled, haveSnapshot;
        /// <summary>
        /// JsonUtility writes only these public fields to join-tabs-metrics.json.
        /// </summary>
        [Serializable] sealed class Report
        {
            public int filterSwitches, subpageSwitches, width, height;
            public bool failed;
            public string scope = "Isolated native UI fixture: actual JOIN/HOST/back/filter/search/refresh and join-dialog controls are invoked while a local room service replaces EOS. Root, toolbar, navigation icon, browser input and list identity are checked. This is not a real online multiplayer connectivity test.";
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Both conditions must hold: isolated storage and the --verify-join-tabs argument;
            // otherwise no component is created.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-join-tabs")) return;
            // The old VerificationRunner.Active value is kept on the new component so Start can
            // put it back when the run ends.
            new GameObject("Explicit isolated JOIN toolbar stability verification").AddComponent<JoinTabVerification>().previousActive =
                VerificationRunner.Active;
            VerificationRunner.Active = true;
        }
        /// <summary>
        /// Runs after every check and rewrites both files completely, so the files always match the
        /// checks recorded so far.
        /// </summary>
        void Flush()
        {
            metrics.failed=failed;
            if (reportPath==null) return;
            File.WriteAllLines(reportPath,checks);
            File.WriteAllText(Path.Combine(directory,"join-tabs-metrics.json"),JsonUtility.ToJson(metrics,true));
        }
        /// <summary>
        /// failed is sticky: one false check keeps it true for the rest of the run and sets the
        /// exit code.
        /// </summary>
        void Check(bool ok,string message) { failed|=!ok; checks.Add((ok?"PASS ":"FAIL ")+message); Flush(); }
        /// <summary>
        /// Hooked to Application.logMessageReceived in Start; warnings and plain logs are ignored,
        /// while each error, exception or assert becomes its own failing check.
        /// </summary>
        void Log(string message,string stack,LogType type)
        { if (type==LogType.Error||type==LogType.Exception||type==LogType.Assert) Check(false,"runtime: "+message); }

        /// <summary>
        /// If the field name is missing, GetField returns null and the call throws; Start records
        /// that as a fixture exception.
        /// </summary>
        T Read<T>(string name)=>(T)typeof(GameUI).GetField(name,Hidden).GetValue(app.UI);
        /// <summary>
        /// Only buttons active in the hierarchy count, and the first match by name wins; returns
        /// null when nothing matches.
        /// </summary>
        Button Button(string name)=>app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b=>b.gameObject.activeInHierarchy&&b.name==name);
        InputField Query=>app.UI.GetComponentsInChildren<InputField>().FirstOrDefault(i=>i.gameObject.activeInHierarchy&&i.name=="Room browser search");
        RectTransform Rooms=>Read<RectTransform>("roomsBody");
        /// <summary>
        /// Counts room rows by their ordinal "Online room " name prefix, so a rebuilt list is
        /// counted afresh each time.
        /// </summary>
        int VisibleRows=>app.UI.GetComponentsInChildren<Button>().Count(b=>b.gameObject.activeInHierarchy&&
            b.name.StartsWith("Online room ",StringComparison.Ordinal));

        /// <summary>
        /// Throws instead of skipping when the control is missing or not interactable, which aborts
        /// Run. onClick is invoked directly, without pointer events.
        /// </summary>
        void Press(string name)
        {
            var button=Button(name);
            if (button==null||!button.IsInteractable()) throw new InvalidOperationException("Available native control required: "+name);
            button.onClick.Invoke();
        }
        /// <summary>
        /// Opens the password filter menu and then picks an option. The checks expect value 0 to
        /// show all 8 fixture rooms and values 1 and 2 to show 4.
        /// </summary>
        void Filter(int value)
        {
            Press("Room password filter button");
            Press("Room password filter "+value);
            metrics.filterSwitches++;
        }
        RectTransform root,toolbar; Button navigation; NavMorph morph; Graphic icon;
        Vector3 iconScale; Quaternion iconRotation; float iconAlpha;
        AudioClip menuClip; int firstMusicSample;
        /// <summary>
        /// Records the shell objects, the icon's scale, rotation and alpha, and the music position.
        /// SameShell and IconStable compare against these later, so this must run after the profile
        /// page is built.
        /// </summary>
        void CaptureShell()
        {
            root=Read<RectTransform>("root"); toolbar=Read<RectTransform>("toolbar"); navigation=Button("Nav MULTI");
            morph=navigation.GetComponent<NavMorph>(); icon=morph.icon;
            iconScale=icon.rectTransform.localScale; iconRotation=icon.rectTransform.localRotation; iconAlpha=icon.color.a;
            menuClip=app.MenuMusic.clip; firstMusicSample=app.MenuMusic.timeSamples;
        }
        /// <summary>
        /// Re-reads every shell reference and compares by identity, so a recreated root, toolbar,
        /// button or NavMorph fails even if it looks the same.
        /// </summary>
        bool SameShell()=>root!=null&&toolbar!=null&&navigation!=null&&icon!=null &&
            Read<RectTransform>("root")==root&&Read<RectTransform>("toolbar")==toolbar&&
            Button("Nav MULTI")==navigation&&navigation.GetComponent<NavMorph>()==morph&&
            morph.icon==icon&&root.gameObject.activeInHierarchy&&toolbar.gameObject.activeInHierarchy;
        /// <summary>
        /// Small tolerances absorb float noise: 0.0001 alpha, 0.000001 squared scale difference,
        /// 0.001 degrees of rotation.
        /// </summary>
        bool IconStable()=>icon&&Math.Abs(icon.color.a-iconAlpha)<0.0001f&&
            (icon.rectTransform.localScale-iconScale).sqrMagnitude<0.000001f&&
            Quaternion.Angle(icon.rectTransform.localRotation,iconRotation)<0.001f;

        /// <summary>
        /// Polls once per frame against unscaled time, so time scale does not matter. A timeout
        /// does not throw; it records a failing check and the run goes on.
        /// </summary>
        IEnumerator WaitFor(Func<bool> condition,float seconds,string description)
        {
            double deadline=Time.unscaledTimeAsDouble+seconds;
            while(!condition()&&Time.unscaledTimeAsDouble<deadline) yield return null;
            Check(condition(),description);
        }
        IEnumerator Capture(string name)
        {
            // Waiting for end of frame makes the screenshot include the fully rendered current
            // frame.
            yield return new WaitForEndOfFrame();
            var texture=ScreenCapture.CaptureScreenshotAsTexture();
            try
            {

                Check(texture.width==1920&&texture.height==1080,name+" captured natively at 1920x1080");
                File.WriteAllBytes(Path.Combine(directory,name+".png"),texture.EncodeToPNG());
            }
            finally { Destroy(texture); }
       }

        IEnumerator Run()
        {
            // Waits up to 180 seconds for the app to finish loading and to have a selected clip.
            yield return WaitFor(()=>HopSlashApp.Instance&&!HopSlashApp.Instance.Busy&&
                !HopSlashApp.Instance.SelectionLoading&&!HopSlashApp.Instance.LibraryPreloading&&
                HopSlashApp.Instance.Selected?.clip,180f,"prepared real demo and UI are ready");
            app=HopSlashApp.Instance;
            // A failed readiness wait only records a check, so this throw stops Run before it
            // touches a missing app.
            if (!app||!app.Selected?.clip) throw new InvalidOperationException("Prepared native player unavailable");
            originalSettings=JsonUtility.ToJson(app.Settings);
            originalProfile=JsonUtility.ToJson(app.Multi.Profile);
            previousMultiEnabled=app.Multi.enabled;
            haveSnapshot=true;
            // Keeps the controller's automatic directory polling, which RoomInteractionChecks
            // later triggers by re-enabling it, from firing during the scripted steps.
            app.Multi.enabled=false;
            service=new FixtureService(); app.Multi.UseVerificationService(service);
            // Windowed mode at a fixed 60 fps without vSync, so screenshots can be checked against
            // the 1920x1080 size below.
            app.Settings.master=0; app.Settings.fullscreen=false; app.Settings.fps=60; app.Settings.vSync=false;
            app.Settings.muteWhenUnfocused=false; app.Settings.menuPlayback=true; app.Settings.reducedMotion=false;
            app.ApplySettings(false);
            Screen.SetResolution(1920,1080,FullScreenMode.Windowed);
            // Gives the resolution change time to apply before Screen size goes into the metrics.
            yield return new WaitForSecondsRealtime(0.5f);
            metrics.width=Screen.width; metrics.height=Screen.height;
            app.Multi.Profile.name="JOIN native QA"; app.Multi.Profile.avatarPath="";
            // Clearing the page and back stack makes GoMulti open the profile page, where the JOIN
            // and HOST buttons live.
            app.Multi.Page=MultiPage.Profile; app.Multi.BackStack.Clear(); app.GoMulti();
            yield return new WaitForSecondsRealtime(0.8f);
            CaptureShell();
            Check(root&&root.name=="Multiplayer"&&toolbar&&navigation&&morph&&icon,"real multiplayer profile renders its toolbar and MULTIPLAY navigation icon");
            Check(app.MenuMusic.isPlaying&&menuClip!=null,"real menu clip remains active during the JOIN UI fixture");
            Press("Button JOIN");
            // Eight rows means every fixture room is listed with no filter.
            yield return WaitFor(()=>!app.Multi.Busy&&app.Multi.Page==MultiPage.Rooms&&VisibleRows==8,5f,"actual JOIN opens a searched fixture room list");
            metrics.subpageSwitches++;
            Check(SameShell()&&IconStable(),"JOIN keeps the exact root, toolbar, NavMorph and settled MULTIPLAY icon");
            var query=Query; var rooms=Rooms; var filterButton=Button("Room password filter button");
            Check(query&&rooms&&filterButton&&EventSystem.current.currentSelectedGameObject==query.gameObject,"JOIN gives keyboard focus to the real search input");
            yield return Capture("join-tabs-all");
            // filter = cycle % 3 gives 0,1,2,0,… so each value is applied four times across 12
            // cycles; 0 expects 8 rows and 1 and 2 expect 4.
            for(int cycle=0;cycle<12;cycle++)
            {
                int filter=cycle%3; Filter(filter);
                yield return null;
                Check(SameShell()&&IconStable()&&Query==query&&Rooms==rooms&&Button("Room password filter button")==filterButton,"filter switch "+(cycle+1)+" preserves toolbar/icon/search/list/filter object identity");
                Check(VisibleRows==(filter==0?8:4)&&EventSystem.current.currentSelectedGameObject==filterButton.gameObject,"filter switch "+(cycle+1)+" changes only matching rows and restores keyboard focus to the filter control");
            }
            // The second Filter(0) comes after the query and the scroll offset of 110 change, and
            // checks that applying a filter keeps both.
            Filter(0); query.text="room"; rooms.anchoredPosition=new Vector2(0,110); Filter(0);
            yield return null;
            Check(Query==query&&query.text=="room"&&Rooms==rooms&&Math.Abs(rooms.anchoredPosition.y-110f)<0.1f,"applying a filter preserves query input and valid scroll position");
            // Query "Locked" with filter 2 expects the 4 locked fixture rooms.
            query.text="Locked"; Filter(2); yield return null;
            Check(VisibleRows==4&&query.text=="Locked"&&SameShell()&&IconStable(),"search and password filters combine without resetting the navigation icon");
            yield return Capture("join-tabs-locked");
            // Changing the text alone, with no filter press, must rebuild the list to zero rows
            // while keeping the same list body.
            query.text="no matching fixture"; yield return null;
            Check(VisibleRows==0&&Rooms==rooms&&SameShell(),"empty search refreshes the list body while preserving the screen shell");
            query.text=""; Filter(0); yield return null;
            // The search count is taken before the press, so the wait sees only a search that
            // starts after Refresh.
            int searches=service.searches; Press("Room browser refresh");
            yield return WaitFor(()=>!app.Multi.Busy&&service.searches>searches,5f,"actual refresh button completes a fresh local fixture search");
            Check(SameShell()&&IconStable()&&Query==query&&Rooms==rooms&&VisibleRows==8,"search refresh notifications retain the toolbar, icon and browser controls");
            var row=Button("Online room join-tabs-0"); string rowName=row.name;
            // Selects a row, then changes the query so the rows rebuild; focus should come back to
            // a row with the same name.
            EventSystem.current.SetSelectedGameObject(row.gameObject);
            query.text="room"; yield return null;
            Check(EventSystem.current.currentSelectedGameObject&&EventSystem.current.currentSelectedGameObject.name==rowName,"rebuilding room rows restores keyboard focus by the selected room identity");
            // Each of the 3 iterations goes BACK, HOST, BACK, JOIN, which adds 4 subpage switches.
            for(int i=0;i<3;i++)
            {
                Press("Button ‹  BACK"); yield return null; metrics.subpageSwitches++;
                Check(app.Multi.Page==MultiPage.Profile&&Button("Button JOIN")!=null&&SameShell()&&IconStable(),"browser BACK "+(i+1)+" rebuilds profile body and keeps the top navigation");
                Press("Button HOST"); yield return null; metrics.subpageSwitches++;
                Check(app.Multi.Page==MultiPage.Host&&Button("Host publish room")!=null&&SameShell()&&IconStable(),"HOST "+(i+1)+" rebuilds host body without restarting the icon");
                Press("Button ‹  BACK"); yield return null; metrics.subpageSwitches++;
                Press("Button JOIN"); yield return WaitFor(()=>!app.Multi.Busy&&app.Multi.Page==MultiPage.Rooms,5f,"JOIN can be reopened after HOST/back iteration "+(i+1));
                metrics.subpageSwitches++;
                Check(SameShell()&&IconStable()&&VisibleRows==8,"subpage iteration "+(i+1)+" retains the same root/bar/icon while rebuilding the room body");
            }
            // Calls the rebuild directly while the navigation button is selected, to check that
            // the selection survives.
            EventSystem.current.SetSelectedGameObject(navigation.gameObject); app.UI.Multiplayer();
            Check(SameShell()&&EventSystem.current.currentSelectedGameObject==navigation.gameObject,"body rebuild retains a selected toolbar navigation control");
            // Moving focus away and waiting 0.8 s lets any hover animation on the icon settle
            // before IconStable runs.
            EventSystem.current.SetSelectedGameObject(Query.gameObject); yield return new WaitForSecondsRealtime(0.8f);
            Check(IconStable(),"MULTIPLAY icon returns to its settled appearance after genuine keyboard hover leaves");
            yield return RoomInteractionChecks();
            // Sends a submit event to the row, the same path as a keyboard confirm.
            ExecuteEvents.Execute(Button("Online room join-tabs-0").gameObject,new BaseEventData(EventSystem.current),ExecuteEvents.submitHandler);
            yield return null;
            Check(Button("Join room confirm")!=null&&SameShell(),"actual room submit opens a join dialog without changing the toolbar");
            Press("Join room confirm");
            yield return WaitFor(()=>!app.Multi.Busy&&app.Multi.Page==MultiPage.Lobby&&app.Multi.Lobby!=null,5f,"actual join dialog enters a local fixture lobby");
            metrics.subpageSwitches++;
            Check(SameShell()&&IconStable()&&Button("Lobby send chat")!=null&&Button("Lobby SPECTATE")!=null,"lobby entry replaces the body and preserves the top navigation plus lobby controls");
            yield return Capture("join-tabs-lobby");
            // Leave returns a Task, so completion is polled each frame instead of awaited.
            Task leave=app.Multi.Leave(); yield return WaitFor(()=>leave.IsCompleted&&!app.Multi.Busy,5f,"leaving the fixture lobby completes");
            Check(app.Multi.Page==MultiPage.Profile&&Button("Button JOIN")!=null&&SameShell()&&IconStable(),"lobby leave restores profile body with unchanged toolbar and icon");
            // A timeSamples value past the first captured sample, with the same clip, shows
            // playback kept advancing.
            Check(app.MenuMusic.clip==menuClip&&app.MenuMusic.isPlaying&&app.MenuMusic.timeSamples>firstMusicSample,"JOIN/filter/subpage/lobby changes keep the same menu AudioSource clip advancing instead of restarting playback");
        }

        IEnumerator RoomInteractionChecks()
        {
            // Needs the first fixture room row; RoomInteractionChecks runs after Run has restored
            // 8 visible rows.
            var row=Button("Online room join-tabs-0");
            var interaction=row.GetComponent<RoomBannerInteraction>();
            var hit=(RectTransform)row.transform;
            Rect bounds=hit.rect; Vector2 position=hit.anchoredPosition;
            Text[] labels=row.GetComponentsInChildren<Text>(); Color[] colors=labels.Select(t=>t.color).ToArray();
            // The same left-button event is used for pointer down and pointer up.
            PointerEventData press=new PointerEventData(EventSystem.current){button=PointerEventData.InputButton.Left};
            ExecuteEvents.Execute(row.gameObject,press,ExecuteEvents.pointerDownHandler);
            // 0.12 s gives the press animation time to pass 0.9 of its press amount.
            yield return new WaitForSecondsRealtime(0.12f);
            Check(interaction.PressAmount>0.9f&&interaction.VisualScale<0.97f&&hit.rect==bounds&&hit.anchoredPosition==position,
                "whole banner compresses visually while the full hit rectangle and position stay stable");
            Check(labels.Select(t=>t.color).SequenceEqual(colors)&&!row.GetComponent<ButtonPressMotion>(),
                "pressed room keeps artwork and glyph colors without generic black-text tint");
            yield return Capture("join-room-pressed");
            ExecuteEvents.Execute(row.gameObject,press,ExecuteEvents.pointerUpHandler);
            Press(row.name); yield return new WaitForSecondsRealtime(0.45f);
            Check(Read<RectTransform>("popup")==null&&Button(row.name)==row,"single room click selects without rebuilding the row or opening a dialog");
            // Right-click with an explicit screen position where the context menu is placed.
            PointerEventData alternate=new PointerEventData(EventSystem.current){button=PointerEventData.InputButton.Right,position=new Vector2(700,750)};
            ExecuteEvents.Execute(row.gameObject,alternate,ExecuteEvents.pointerClickHandler); yield return null;
            // Compares against the localized label the context action shows.
            Check(Button("Room context join")!=null&&Button("Room context join").GetComponentInChildren<Text>().text=="参加する","native right-click exposes the Join context action");
            yield return Capture("join-room-context");
            // Re-enabling the controller and moving refreshAt into the past makes the next
            // automatic poll due at once.
            app.Multi.enabled=true;
            typeof(MultiplayerController).GetField("refreshAt",Hidden).SetValue(app.Multi,Time.unscaledTime-1f);
            int count=service.searches;
            yield return WaitFor(()=>service.searches>count,5f,"room directory refreshes automatically without pressing Refresh");
            yield return null;
            Check(Button("Room context join")!=null&&Button(row.name)==row&&!app.Multi.Busy,
                "unchanged automatic search preserves row, context menu and quiet non-busy state");
            Press("Room context join"); yield return null;
            Check(Button("Join room confirm")!=null,"right-click Join opens the existing admission dialog");
            PressOutsideDialog(); yield return null;
            row=Button("Online room join-tabs-0");
            // Two presses in the same frame act as a double-click.
            Press(row.name); Press(row.name); yield return null;
            Check(Button("Join room confirm")!=null,"double-click opens the admission dialog");
            yield return Capture("join-room-open-dialog");
            PressOutsideDialog(); yield return null;
            // join-tabs-1 is a locked room (odd index), so its dialog should include a password
            // field.
            row=Button("Online room join-tabs-1");
            Press(row.name); Press(row.name); yield return null;
            Check(app.UI.GetComponentsInChildren<InputField>().Any(f=>f.contentType==InputField.ContentType.Password),
                "locked room double-click retains password entry");
            yield return Capture("join-room-locked-dialog");
            PressOutsideDialog(); yield return null;
            // While heldSearch is set, Search waits on it, so the automatic search stays pending
            // until released.
            service.heldSearch=new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            typeof(MultiplayerController).GetField("refreshAt",Hidden).SetValue(app.Multi,Time.unscaledTime-1f);
            count=service.searches;
            yield return WaitFor(()=>service.searches>count,5f,"deferred automatic search starts");
            Task manual=app.Multi.Refresh(); yield return null;
            // Exactly one new Search call means the manual refresh joined the pending automatic
            // search instead of starting another.
            Check(service.searches==count+1,"manual refresh shares an already pending automatic SDK search");
            // Releasing the held search lets both the automatic and the manual refresh finish.
            service.heldSearch.TrySetResult(service.rooms);
            yield return WaitFor(()=>manual.IsCompleted&&!app.Multi.Busy,5f,"coalesced manual refresh completes");
            service.heldSearch=null;
            // A new held search lets the next automatic poll stay in flight while a failing join
            // runs.
            service.heldSearch=new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            typeof(MultiplayerController).GetField("refreshAt",Hidden).SetValue(app.Multi,Time.unscaledTime-1f);
            count=service.searches; yield return WaitFor(()=>service.searches>count,5f,"stale poll begins before failed admission");
            // rooms[1] is locked, and the fixture's Join throws for any password other than
            // "test", so "bad" fails.
            Task enter=app.Multi.Enter(service.rooms[1],"bad"); yield return WaitFor(()=>enter.IsCompleted,5f,"bad-password admission finishes");
            // The stale poll result is released only after the join error exists; two frames let
            // its continuation run.
            service.heldSearch.TrySetResult(service.rooms); yield return null; yield return null;
            Check(app.Multi.Error=="パスワードが違います","stale automatic result cannot erase a newer join error");
            service.heldSearch=null;
            app.Multi.enabled=false;
        }
        void PressOutsideDialog()
        {
            // Clicks the first Button directly under the popup root, which these checks use as the
            // outside-dialog target.
            var popup=Read<RectTransform>("popup");
            popup.GetComponentsInChildren<Button>().First(b=>b.transform.parent==popup).onClick.Invoke();
        }
        /// <summary>
        /// Overwrites settings and profile from the JSON snapshots, reinstalls an EOS room service
        /// and returns to the home screen.
        /// </summary>
        void Restore()
        {
            if (!haveSnapshot||!app) return;
            JsonUtility.FromJsonOverwrite(originalSettings,app.Settings);
            JsonUtility.FromJsonOverwrite(originalProfile,app.Multi.Profile);
            app.Multi.Page=MultiPage.Profile; app.Multi.BackStack.Clear();
            app.Multi.UseVerificationService(new EosRoomService());
            app.Multi.enabled=previousMultiEnabled;
            app.ApplySettings(false); app.GoHome();
        }

        /// <summary>
        /// Steps nested enumerators by hand because C# forbids yield return inside a try block that
        /// has a catch clause; only MoveNext sits inside the try.
        /// </summary>
        IEnumerator Start()
        {
            // The output directory is created before any check can Flush into it.
            directory=Path.Combine(GameStorage.Root,"JoinTabs"); Directory.CreateDirectory(directory);
            reportPath=Path.Combine(directory,"join-tabs-checks.txt");
            Application.logMessageReceived+=Log;
            var routines=new Stack<IEnumerator>(); routines.Push(Run());
            while(routines.Count>0)
            {
                bool advanced; object current;
                try { advanced=routines.Peek().MoveNext(); current=advanced?routines.Peek().Current:null; }
                catch(Exception ex) { Check(false,"native JOIN fixture exception: "+ex.GetBaseException().Message); break; }
                if(!advanced)
                {
                    if(routines.Pop() is IDisposable disposable) disposable.Dispose();
                    continue;
                }
                // Nested IEnumerators such as WaitFor and Capture run inline on the stack; other
                // yielded values such as null or WaitForSecondsRealtime go to Unity.
                if(current is IEnumerator child) routines.Push(child); else yield return current;
            }
            // After an exception stops the loop, the remaining enumerators are disposed so their
            // finally blocks run, such as Capture's texture cleanup.
            while(routines.Count>0)
                if(routines.Pop() is IDisposable leftover) leftover.Dispose();
            try { Restore(); }
            catch (Exception ex) { Check(false,"fixture restoration: "+ex.GetBaseException().Message); }
            Application.logMessageReceived-=Log; VerificationRunner.Active=previousActive;
            Check(!failed,"isolated join tab verification complete");
            // A built player exits with code 1 on any failure and 0 otherwise; in the editor only
            // this object is removed.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            else Destroy(gameObject);
        }

        /// <summary>
        /// In-memory room service: eight fixed rooms, a search counter, an optional held search,
        /// and a join that enforces one password.
        /// </summary>
        sealed class FixtureService : ILobbyRoomService
        {
            public int searches; public TaskCompletionSource<IReadOnlyList<RoomListing>> heldSearch;
            /// <summary>
            /// Even indices are open rooms and odd ones locked; ids run from join-tabs-0 to
            /// join-tabs-7.
            /// </summary>
            public readonly RoomListing[] rooms=Enumerable.Range(0,8).Select(i=>new RoomListing{id="join-tabs-"+i,
                name=(i%2==0?"Open room ":"Locked room ")+i,ownerId="fixture-host",hostName="Fixture host",members=2,limit=8,locked=i%2!=0,averageDifficulty=3,songTitle="First Light",startMode=RoomStartMode.HostOnly
            }).ToArray();
            public bool Connected{get;private set;} public RoomListing Current{get;private set;}
            public string LocalUserId=>"join-tabs-local"; public LobbySnapshot Lobby{get;private set;}
            public event Action Changed;
            public Task Connect(MultiplayerProfile profile){Connected=true;return Task.CompletedTask;}
            /// <summary>
            /// The counter rises before any await, so callers see a search as soon as it starts.
            /// Results are JSON copies, so each search returns new listing objects and the fixture
            /// array is never exposed.
            /// </summary>
            public async Task<IReadOnlyList<RoomListing>> Search(){searches++;if(heldSearch!=null) return await heldSearch.Task;await Task.Yield();return rooms.Select(r=>JsonUtility.FromJson<RoomListing>(JsonUtility.ToJson(r))).ToArray();}
            public Task Create(HostRoomSettings settings,MultiplayerProfile profile)=>Task.FromException(new InvalidOperationException("Publishing is outside this UI fixture"));
            public Task Join(RoomListing room,string password,MultiplayerProfile profile)
            {
                // Throws synchronously rather than returning a faulted task, with the message the
                // error check later compares.
                if(room.locked&&password!="test")throw new InvalidOperationException("パスワードが違います");
                // The lobby has two members: the room's owner and the local user under the profile
                // name.
                Current=room; Lobby=new LobbySnapshot{roomId=room.id,ownerId=room.ownerId,name=room.name,startMode=room.startMode,
                    members=new List<LobbyMember>{new LobbyMember{id=room.ownerId,name=room.hostName},new LobbyMember{id=LocalUserId,name=profile.name}}};
                Changed?.Invoke(); return Task.CompletedTask;
            }
            public Task Leave(){Current=null;Lobby=null;Changed?.Invoke();return Task.CompletedTask;}
            public Task Act(LobbyAction action)=>Task.CompletedTask;
            public Task KickMember(string id)=>Task.FromException(new InvalidOperationException("Kicking is outside this UI fixture"));
            public Task<string> DownloadMap(RoomMap map,Action<float> progress)=>Task.FromException<string>(new InvalidOperationException("Downloads are outside this UI fixture"));
            public void Tick(){} public void Dispose(){}
        }
    }
}
