/*
 * Runs an in-game regression pass over the multiplayer lobby: it waits for the game to finish
 * loading a song and fixes a few settings. It then drives scripted lobby scenarios against
 * in-process fixture services and writes checks and screenshots under the game storage root. Start
 * is the coroutine entry, and each step yields so UI changes render before they are checked.
 * Finish unhooks the log listener and, outside the editor, quits with exit code 1 on failure or 0
 * otherwise. The helpers find active controls by name, wait on tasks for at most 60 real seconds,
 * and check each capture for visible content, on-screen controls and thumbnail shape.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
  public sealed partial class LobbyVerification : MonoBehaviour
  {
    IEnumerator Start()
    {
      // Log is unsubscribed only in Finish, so every exit from Start goes through Finish.
      directory=GameStorage.Root;Directory.CreateDirectory(directory);report=Path.Combine(directory,"lobby-checks.txt");Application.logMessageReceived+=Log;Rules();
      // Unscaled real time is used, so the 180-second limit still runs if the time scale is
      // changed.
      float deadline=Time.realtimeSinceStartup+180;
      while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||!HopSlashApp.Instance.UI||!HopSlashApp.Instance.Selected?.clip||HopSlashApp.Instance.Selected.analysis==null||!HopSlashApp.Instance.Selected.HasCurrentCharts||HopSlashApp.Instance.SelectionLoading)&&Time.realtimeSinceStartup<deadline)yield return null;
      // The loop may have ended on the deadline, so readiness is tested again; a timeout becomes
      // one failed check and the run ends.
      app=HopSlashApp.Instance;if(!app||!app.UI||app.Busy||!app.Selected?.clip||app.Selected.analysis==null){Check(false,"game startup ready");Finish();yield break;}
      // Two extra frames let work started by the last load settle before charts and loading state
      // are asserted.
      yield return null;yield return null;Check(!app.Busy&&!app.SelectionLoading&&app.Selected.HasCurrentCharts,"initial song loading has settled before lobby navigation");
      // Settings are set here so screenshots and timing do not depend on the player's saved
      // values.
      app.Settings.master=0;app.Settings.fullscreen=false;app.Settings.fps=60;app.Settings.muteWhenUnfocused=false;app.ApplySettings(false);Check(Application.version=="0.16.0","local game version remains 0.16.0");
      yield return VerifyHostPublishHover();
      yield return ExerciseUI();Finish();
    }
    /// <summary>
    /// The process exit code reflects the failed flag, so an external runner can read the result.
    /// </summary>
    void Finish(){Application.logMessageReceived-=Log;Check(!failed,"isolated lobby regression complete; EOS network is tested separately");if(!Application.isEditor)Application.Quit(failed?1:0);Destroy(this);}
    /// <summary>
    /// The visible LOCAL lobby pass. The selected song is packaged as the shared map and a
    /// fixture hub hosts it: host, member and long-name layouts, START hovers, queue hover,
    /// chat, artwork, the native picker and CREATE run on that hub, then the held two-stage
    /// start in both host-led modes. The self-contained scenarios that build their own hubs
    /// follow.
    /// </summary>
    IEnumerator ExerciseUI()
    {
      string cover=Cover();
      var preparation=LobbyMapTransfer.Prepare(app.Selected,2,PlayMods.Mirror);
      yield return Wait(preparation,"selected song packages as a shareable lobby map");
      // The packaging check has already been logged; every later scenario reuses the packaged map,
      // so the whole pass stops here.
      if(!preparation.IsCompletedSuccessfully)yield break;
      RoomMap playable=preparation.Result;playable.id="fixture-map";playable.addedById="host";playable.addedByName="ほすと";playable.artworkPath=cover;
      // UP NEXT carries MODS; the second map, also the host's, is the one chat edits by id.
      RoomMap next=Clone(playable);next.id="next-map";next.mods=PlayMods.None;next.artworkPath=cover;
      var hub=new FixtureHub{state=Model(RoomStartMode.HostOnly)};
      hub.state.queue=new List<RoomMap>{playable,next};
      foreach(var member in hub.state.members)member.avatarPath=cover;
      var host=new FixtureService(hub,"host");
      // The page is set before GoMulti so the lobby opens directly on the fixture service.
      app.Multi.UseVerificationService(host);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
      // Two frames let the layout rebuild at the new window size before the capture.
      Screen.SetResolution(1600,900,FullScreenMode.Windowed);yield return null;yield return null;
      yield return Shot("lobby-host-1600x900");
      // Broadcast pushes the edited state to the service, and one frame lets the UI redraw before
      // the hover text is read.
      hub.state.startMode=RoomStartMode.ReadyCheck;hub.Broadcast();yield return null;
      VerifyStartHover("参加者が全員準備完了になると開始可能","host READY CHECK start hover explains the missing guest readiness");
      hub.state.startMode=RoomStartMode.HostOnly;hub.Broadcast();yield return null;
      yield return VerifyQueueHover(hub);
      yield return VerifyChatInput(hub);
      yield return VerifyChatSpacing(hub);
      yield return VerifyLobbyArtwork(hub);
      yield return VerifyDifficultyDoubleClick(hub);
      yield return LobbyCreate(hub,host);
      // Long room and member names must keep the header readable.
      string room=hub.state.name,hostName=hub.state.members[0].name;
      hub.state.name="とても長いロビー名が表示領域を超えても読みやすく収まることを確かめるための部屋";hub.state.members[0].name="ホストの名前がとても長い場合でも崩れない";hub.Broadcast();yield return null;yield return null;
      yield return Shot("lobby-host-long-names");
      // The normal names are restored so the guest pass and later screenshots use the usual
      // layout.
      hub.state.name=room;hub.state.members[0].name=hostName;hub.Broadcast();yield return null;
      var guest=new FixtureService(hub,"member");
      app.Multi.UseVerificationService(guest);app.Multi.Page=MultiPage.Lobby;app.GoMulti();yield return null;yield return null;
      yield return Shot("lobby-member-1600x900");
      VerifyStartHover("クリックして準備完了にすると、ホストが開始できます","guest start hover explains that READY lets the host start");
      guest.Dispose();
      // Each mode reinstalls the host service, marks every member ready and starts a held round,
      // then brings the app back to the multiplayer screen for the next mode.
      foreach(var mode in new[]{RoomStartMode.HostOnly,RoomStartMode.ReadyCheck})
      {
        app.Multi.UseVerificationService(host);app.Multi.Page=MultiPage.Lobby;app.GoMulti();
        hub.state.startMode=mode;foreach(var member in hub.state.members)member.ready=true;hub.Broadcast();yield return null;
        // The commit is held so VerifyHeldLobbyStart can inspect the round before its second stage
        // runs.
        host.HoldStartCommit();
        yield return Wait(app.Multi.StartLobby(),mode+" host START is accepted");
        yield return VerifyHeldLobbyStart(hub,host,mode.ToString());
        if(hub.state.match!=null)yield return Wait(host.Act(new LobbyAction{kind="return",mapId=hub.state.match.mapId}),mode+" host returns the held round to the lobby");
        if(app.ScreenState==GameScreen.Results||app.IsMultiplayerRun)app.Multi.ReturnToLobby();
        if(app.ScreenState!=GameScreen.Multiplayer)app.GoMulti();
        yield return null;yield return null;
      }
      yield return Wait(app.Multi.Leave(),"main lobby fixture closes its room");
      host.Dispose();
      yield return EmptyHostQueueHover();
      yield return Exit(playable,cover);
      yield return VerifyGuestLobbyClosure(playable,cover);
      yield return ExerciseKick(cover,playable);
      yield return ExerciseLateJoinObserverReset(cover,playable);
    }
    /// <summary>
    /// Each lookup returns the first active match by GameObject name, or null, so inactive objects
    /// with the same name are ignored.
    /// </summary>
    Button Control(string name)=>app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b=>b.gameObject.activeInHierarchy&&b.name==name);
    InputField Field(string name)=>app.UI.GetComponentsInChildren<InputField>().FirstOrDefault(b=>b.gameObject.activeInHierarchy&&b.name==name);
    RectTransform Rect(string name)=>app.UI.GetComponentsInChildren<RectTransform>().FirstOrDefault(r=>r.gameObject.activeInHierarchy&&r.name==name);
    /// <summary>
    /// When shouldSucceed is false, the task must still finish within 60 seconds, but a fault is
    /// accepted.
    /// </summary>
    IEnumerator Wait(System.Threading.Tasks.Task work,string description,bool shouldSucceed=true){float deadline=Time.realtimeSinceStartup+60;while(!work.IsCompleted&&Time.realtimeSinceStartup<deadline)yield return null;Check(work.IsCompleted&&(!shouldSucceed||!work.IsFaulted),description+(work.IsFaulted?" / "+work.Exception.GetBaseException().Message:""));yield return null;}
    /// <summary>
    /// After the click, waits until the multiplayer layer is no longer busy (at most 60 s), plus
    /// one frame for the redraw.
    /// </summary>
    IEnumerator Click(string name){var b=Control(name);Check(b!=null,"control exists: "+name);if(!b)yield break;b.onClick.Invoke();float deadline=Time.realtimeSinceStartup+60;while(app.Multi.Busy&&Time.realtimeSinceStartup<deadline)yield return null;yield return null;}
    IEnumerator Shot(string name)
    {
      // WaitForEndOfFrame makes the capture take a fully rendered frame.
      yield return new WaitForSecondsRealtime(.7f);yield return new WaitForEndOfFrame();var tex=ScreenCapture.CaptureScreenshotAsTexture();File.WriteAllBytes(Path.Combine(directory,name+".png"),tex.EncodeToPNG());
      // Samples just inside the bottom-right corner of the host panel: if white has luminance 1, a
      // sample with luminance above 0.16 fails, because 1.05/0.21 is exactly 5.
      if(name.Contains("long-names")){var rect=Rect("Lobby host information");var c=new Vector3[4];rect.GetWorldCorners(c);var color=tex.GetPixel(Mathf.Clamp(Mathf.RoundToInt(c[3].x)-8,0,tex.width-1),Mathf.Clamp(Mathf.RoundToInt(c[3].y)+4,0,tex.height-1));Check((RelativeLuminance(GameUI.White)+.05f)/(RelativeLuminance(color)+.05f)>=5,"rendered host information retains at least 5:1 text contrast on white cover art");}
      // Every 601st pixel is tested; one pixel with any channel above 24 is enough to count as
      // visible.
      bool full=tex.width==1920&&tex.height==1080;Check(tex.GetPixels32().Where((p,i)=>i%601==0).Any(p=>p.r>24||p.g>24||p.b>24),name+" renders visible game UI");Object.Destroy(tex);
      var corners=new Vector3[4];bool visible=true;
      // Controls inside a ScrollRect are skipped because they may scroll off screen; the others
      // must keep all four corners within 2 px of the screen.
      foreach(var s in app.UI.GetComponentsInChildren<Selectable>()){if(!s.gameObject.activeInHierarchy||s.GetComponentInParent<ScrollRect>())continue;((RectTransform)s.transform).GetWorldCorners(corners);visible&=corners.All(x=>x.x>=-2&&x.y>=-2&&x.x<=Screen.width+2&&x.y<=Screen.height+2);}
      // For example, 160×120 gives 1.333 and passes, while 160×125 gives 1.28, which is 0.053 off
      // and fails.
      Check(visible,name+" non-scrolling controls fit screen");var thumbnail=app.UI.GetComponentsInChildren<RectTransform>().FirstOrDefault(t=>t.name.StartsWith("Lobby map thumbnail "));if(name.StartsWith("lobby-create-"))Check(full,name+" saved CREATE return preview renders at native Full HD");else Check(thumbnail&&Mathf.Abs(thumbnail.rect.width/thumbnail.rect.height-4f/3)<.015f,name+" queue thumbnail is 4:3");
      if(name.StartsWith("lobby-host-")||name.StartsWith("lobby-member-"))VerifySlimLayout(name);
    }
  }
}
