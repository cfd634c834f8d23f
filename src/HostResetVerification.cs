/*
 * Runs a scripted check, in player builds only, of when the multiplayer HOST draft is kept and
 * when it is reset. The cases are navigation, explicit leave, remote room closure, a membership
 * still waiting for its first snapshot, and a rejected leave. Begin adds the component only
 * outside the editor, with isolated storage and the command-line flag. Start waits for the app to
 * finish loading, installs an in-memory room service, then drives the multiplayer controller
 * through the cases in a fixed order. Each Check records PASS or FAIL, and Finish quits with exit
 * code 1 if any check failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash {
    // Product flow, not a synthetic method call: HOST -> draft -> BACK -> HOST keeps that draft because
    // no room service was published.
    public sealed class HostResetVerification : MonoBehaviour {
    /// <summary>
    /// app is set only after the startup wait succeeds; failed is sticky, so one failed check fails
    /// the whole run.
    /// </summary>
    HopSlashApp app; readonly List<string> checks=new List<string>(); string report; bool failed;
    /// <summary>
    /// In-memory room service whose membership and lobby state the script sets directly through
    /// Attach, Disband and refuseLeave.
    /// </summary>
    sealed class FixtureService : ILobbyRoomService {
      public event Action Changed; public bool refuseLeave; public bool Connected=>true; public string LocalUserId=>"host-reset-local";
      public LobbySnapshot Lobby {get;private set;} public RoomListing Current {get;private set;}
      public Task Connect(MultiplayerProfile profile){return Task.CompletedTask;} public Task<IReadOnlyList<RoomListing>> Search(){return Task.FromResult<IReadOnlyList<RoomListing>>(Array.Empty<RoomListing>());}
      public Task Create(HostRoomSettings settings,MultiplayerProfile profile){return Task.CompletedTask;} public Task Join(RoomListing room,string password,MultiplayerProfile profile){return Task.CompletedTask;}
      public Task Act(LobbyAction action){return Task.CompletedTask;} public Task KickMember(string id){return Task.CompletedTask;}
      /// <summary>
      /// Always returns a faulted task, so any map download the controller tries surfaces as a
      /// failure.
      /// </summary>
      public Task<string> DownloadMap(RoomMap map,Action<float> progress){return Task.FromException<string>(new InvalidOperationException("This reset fixture never downloads music"));}
      /// <summary>
      /// Makes the local user owner of a room and raises Changed so the controller reacts;
      /// pendingSnapshot leaves Lobby null while Current is set, matching a joined room with no
      /// snapshot yet.
      /// </summary>
      public void Attach(string id,bool pendingSnapshot=false){Current=new RoomListing{id=id,ownerId=LocalUserId,name="Fixture room"};Lobby=pendingSnapshot?null:new LobbySnapshot{roomId=id,ownerId=LocalUserId,name="Fixture room",members=new List<LobbyMember>{new LobbyMember{id=LocalUserId,name="Host reset fixture"}}};Changed?.Invoke();}
      /// <summary>
      /// Keeps the Lobby object but marks it closed and drops Current, which models a room ended
      /// from outside.
      /// </summary>
      public void Disband(){if(Lobby!=null)Lobby.closed=true;Current=null;Changed?.Invoke();}
      public Task Leave(){if(refuseLeave)return Task.FromException(new InvalidOperationException("Fixture leave rejected"));Lobby=null;Current=null;Changed?.Invoke();return Task.CompletedTask;}
      public void Tick(){} public void Dispose(){}
    }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Begin(){if(Application.isEditor||!GameStorage.Isolated||!Environment.GetCommandLineArgs().Contains("--verify-host-reset"))return;VerificationRunner.Active=true;new GameObject("Isolated host reset verification").AddComponent<HostResetVerification>();}
    /// <summary>
    /// Rewrites the whole report on every check, so results so far remain on disk if the run hangs
    /// or is killed.
    /// </summary>
    void Check(bool ok,string message){failed|=!ok;checks.Add((ok?"PASS ":"FAIL ")+message);File.WriteAllLines(report,checks);}
    /// <summary>
    /// Any logged error or exception becomes a failed check.
    /// </summary>
    void Log(string message,string stack,LogType type){if(type==LogType.Error||type==LogType.Exception)Check(false,"runtime: "+message);}
    /// <summary>
    /// Mutates the controller's current Host object in place and returns it, so later
    /// ReferenceEquals checks can tell whether the draft was replaced; every value differs from
    /// those ResetCheck expects after a reset.
    /// </summary>
    HostRoomSettings FillDraft(string label){HostRoomSettings s=app.Multi.Host;s.name=label;s.password="private123";s.playerLimit=7;s.startMode=RoomStartMode.AllReady;s.queue.Add(new RoomMap{id="old-map",songId="old-song",title="Previous queued map",difficulty=3,mods=PlayMods.NoFail|PlayMods.Mirror});return s;}
    /// <summary>
    /// Requires a new settings object with empty fields, and also that the old object still holds
    /// its map and password, so a reset must replace the draft rather than clear it in place.
    /// </summary>
    void ResetCheck(HostRoomSettings old,string label){HostRoomSettings s=app.Multi.Host;Check(!ReferenceEquals(s,old)&&s.queue.Count==0&&s.name.Length==0&&s.password.Length==0&&s.playerLimit==0&&s.startMode==RoomStartMode.HostOnly,label+" clears maps, room name, password, capacity and start mode together");Check(old.queue.Count==1&&old.password=="private123",label+" replaces the draft without mutating a former snapshot's shared queue");}
    /// <summary>
    /// Polls once per frame for up to 10 real seconds; a timeout fails because IsCompleted is
    /// false, and one more frame is yielded before returning.
    /// </summary>
    IEnumerator Wait(Task task,string label){float until=Time.realtimeSinceStartup+10f;while(!task.IsCompleted&&Time.realtimeSinceStartup<until)yield return null;Check(task.IsCompleted&&!task.IsFaulted&&!task.IsCanceled,label);yield return null;}
    IEnumerator Start(){
      Directory.CreateDirectory(GameStorage.Root);report=Path.Combine(GameStorage.Root,"host-reset-checks.txt");Application.logMessageReceived+=Log;
      // Startup budget of 180 real seconds for loading, audio analysis and charts.
      float startup=Time.realtimeSinceStartup+180;
      while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||HopSlashApp.Instance.SelectionLoading||HopSlashApp.Instance.LibraryPreloading
        ||!HopSlashApp.Instance.Selected?.clip||HopSlashApp.Instance.Selected.analysis==null||!HopSlashApp.Instance.Selected.HasCurrentCharts)
        &&Time.realtimeSinceStartup<startup)yield return null;
      app=HopSlashApp.Instance;
      // On timeout, records one failure and ends the run without touching multiplayer state.
      if(!app||app.Busy||app.SelectionLoading||app.LibraryPreloading||!app.Selected?.clip||app.Selected.analysis==null||!app.Selected.HasCurrentCharts){Check(false,"clean demo startup before host reset verification");Finish();yield break;}
      Check(true,"native demo audio, charts and startup preloading finish before host reset fixture setup");
      app.Settings.master=0;app.Settings.fps=60;app.Settings.fullscreen=false;app.Settings.muteWhenUnfocused=false;app.ApplySettings(false);
      var service=new FixtureService();app.Multi.UseVerificationService(service);app.Multi.SaveProfile("Host reset fixture");
      var draft=FillDraft("Unpublished room");app.Multi.Page=MultiPage.Host;app.Multi.Navigate(MultiPage.MapPicker);
      // With no room published, ResetEndedLobbyNavigation must return false and leave the same
      // draft object in place.
      Check(!app.Multi.ResetEndedLobbyNavigation()&&ReferenceEquals(draft,app.Multi.Host)&&draft.queue.Count==1,"a valid unpublished HOST map-picker draft survives no-room UI refreshes");
      app.Multi.Back();Check(app.Multi.Page==MultiPage.Host&&ReferenceEquals(draft,app.Multi.Host),"returning from map picking retains the unpublished room's choices");
      // Showing the Lobby page with an attached room puts the controller in the state of an active
      // host.
      app.Multi.Page=MultiPage.Lobby;service.Attach("explicit-room");
      yield return Wait(app.Multi.Leave(),"explicit host Leave completes");ResetCheck(draft,"explicit host Leave");
      Check(app.Multi.Page==MultiPage.Menu&&app.Multi.BackStack.Count==0&&service.Current==null,"explicit host Leave clears membership and old navigation history");
      app.GoMulti();yield return null;
      // Finds the visible button whose label text is exactly HOST.
      var create=app.UI.GetComponentsInChildren<Button>().FirstOrDefault(button=>button.gameObject.activeInHierarchy&&button.GetComponentInChildren<Text>()?.text=="HOST");
      Check(create&&create.interactable,"fresh HOST action is available after closing the previous room");if(create)create.onClick.Invoke();yield return null;
      var fields=app.UI.GetComponentsInChildren<InputField>().Where(field=>field.gameObject.activeInHierarchy).ToArray();
      // Two blank input fields are expected; the message names them as password and capacity.
      Check(app.Multi.Page==MultiPage.Host&&app.Multi.Host.queue.Count==0&&app.Multi.Host.name=="Host reset fixture's room"&&fields.Count(field=>field.text.Length==0)==2,"reopening HOST renders an empty queue and blank password/capacity with the default room name");
      Check(!app.UI.GetComponentsInChildren<Text>().Any(text=>text.gameObject.activeInHierarchy&&text.text=="Previous queued map"),"reopened HOST never shows the previous queued map");
      draft=FillDraft("Disconnected room");app.Multi.Page=MultiPage.Lobby;service.Attach("disconnected-room");
      // Moving to Home before Disband proves that a closure returns the app to Multiplayer on the
      // Rooms page from another screen.
      app.ScreenState=GameScreen.Home;service.Disband();yield return null;ResetCheck(draft,"remote room closure");Check(app.ScreenState==GameScreen.Multiplayer&&app.Multi.Page==MultiPage.Rooms&&app.Multi.BackStack.Count==0,"room closure still forces recovery into JOIN from another screen");
      draft=FillDraft("Pending room");app.Multi.Page=MultiPage.Lobby;service.Attach("pending-room",true);
      // Current is set but Lobby is null, so the draft must survive until Leave is called
      // explicitly.
      Check(!app.Multi.ResetEndedLobbyNavigation()&&ReferenceEquals(draft,app.Multi.Host)&&service.Current!=null,"native membership awaiting its first snapshot does not prematurely reset the draft");
      yield return Wait(app.Multi.Leave(),"pending-snapshot Leave completes");ResetCheck(draft,"pending-snapshot Leave");
      draft=FillDraft("Still active room");app.Multi.Page=MultiPage.Lobby;service.Attach("active-room");service.refuseLeave=true;
      // Wait passes only if the task is not faulted, so the controller's Leave must catch the
      // service failure and report it through Error.
      yield return Wait(app.Multi.Leave(),"rejected Leave is handled by the controller");
      Check(ReferenceEquals(draft,app.Multi.Host)&&draft.queue.Count==1&&service.Current!=null&&app.Multi.Error=="Fixture leave rejected","failed Leave preserves the still-active room and its draft");
      service.refuseLeave=false;yield return Wait(app.Multi.Leave(),"successful retry closes the active fixture room");ResetCheck(draft,"Leave retry");
      Finish();
    }
    /// <summary>
    /// Removes the log hook before quitting so Finish's own shutdown does not record checks; the
    /// exit code carries the result to the caller.
    /// </summary>
    void Finish(){Check(!failed,"isolated host reset verification complete");Application.logMessageReceived-=Log;Application.Quit(failed?1:0);Destroy(this);}
  }
}
