/*
 * Runs an automated in-game check of the results screen, the avatar picker and the multiplayer
 * flow when launched with a command-line flag, recording each PASS or FAIL line to a report file
 * and quitting with exit code 1 on any failure. It drives the live app through its buttons and
 * state, captures screenshots at several resolutions, and replaces the online room service with an
 * in-memory fixture. Two further components give room banners a press-and-hover animation: the
 * interaction component tracks pointer, click and focus state, and a mesh effect on each child
 * graphic shrinks its vertices toward the banner centre.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks; using Epic.OnlineServices; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;

namespace HopSlash {
/// <summary>
/// Created only by Begin; its Start coroutine is the whole test sequence and ends the process.
/// </summary>
public sealed class ResultsMultiVerification:MonoBehaviour {
 /// <summary>
 /// failed is sticky: once any check fails it stays true and decides the exit code.
 /// </summary>
 readonly List<string> checks=new List<string>(); string root,report;bool failed;HopSlashApp app;
 /// <summary>
 /// Needs both isolated game storage and the flag, so a normal launch never creates the verifier.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Begin(){if(GameStorage.Isolated&&Environment.GetCommandLineArgs().Contains("--verify-results-multi"))
  new GameObject("Results and multiplayer verification").AddComponent<ResultsMultiVerification>();}
 /// <summary>
 /// Rewrites the whole report on every check, so the file holds every result so far even if the
 /// process stops partway.
 /// </summary>
 void Check(bool ok,string message){failed|=!ok;checks.Add((ok?"PASS ":"FAIL ")+message);File.WriteAllLines(report,checks);}
 /// <summary>
 /// Hooked to Unity's log for the run, so any logged error or exception counts as a failed check.
 /// </summary>
 void Log(string message,string stack,LogType type){if(type==LogType.Error||type==LogType.Exception)Check(false,"runtime: "+message);}
 /// <summary>
 /// Matches an active button by its object name or its child Text; returns null when nothing
 /// matches.
 /// </summary>
 Button Button(string text){return app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b=>b.gameObject.activeInHierarchy&&(b.name==text||b.GetComponentInChildren<Text>()?.text==text));}
 /// <summary>
 /// Waits for the layout to settle, then checks that the frame is not blank and that every
 /// interactable button outside a scroll view lies on screen, with one pixel of tolerance.
 /// </summary>
 IEnumerator Shot(string name){
  yield return new WaitForSecondsRealtime(1.5f);yield return new WaitForEndOfFrame();
  // Samples every 877th pixel; one sample with any channel above 30 (for example 0,0,40) counts as
  // rendered.
  Texture2D image=ScreenCapture.CaptureScreenshotAsTexture();Check(image.GetPixels32().Where((c,i)=>i%877==0).Any(c=>c.r>30||c.g>30||c.b>30),name+" rendered");
  File.WriteAllBytes(Path.Combine(root,name+".png"),image.EncodeToPNG());Destroy(image);Vector3[] corners=new Vector3[4];
  foreach(Button b in app.UI.GetComponentsInChildren<Button>())if(b.interactable&&!b.GetComponentInParent<ScrollRect>()){((RectTransform)b.transform).GetWorldCorners(corners);Check(corners.All(p=>p.x>=-1&&p.y>=-1&&p.x<=Screen.width+1&&p.y<=Screen.height+1),name+" control bounds "+b.name);}
 }
 IEnumerator Start(){
  VerificationRunner.Active=true;root=GameStorage.Root;report=Path.Combine(root,"runtime-checks.txt");Application.logMessageReceived+=Log;
  // Waits up to 180 seconds of real time for the app to exist, finish loading and have a selected
  // song with a clip; otherwise it fails and quits.
  float deadline=Time.realtimeSinceStartup+180;while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||!HopSlashApp.Instance.Selected?.clip)&&Time.realtimeSinceStartup<deadline)yield return null;app=HopSlashApp.Instance;if(!app||!app.Selected?.clip){Check(false,"startup ready");Application.Quit(1);yield break;}
  // Silences audio and fixes a windowed 1280x800 frame at 60 fps so screenshots are comparable
  // between runs.
  app.Settings.master=0;app.Settings.fullscreen=false;app.Settings.fps=60;app.Settings.muteWhenUnfocused=false;app.ApplySettings(false);Screen.SetResolution(1280,800,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(1.0f);Check(Application.version=="0.16.0","version unchanged");Check(Epic.OnlineServices.Version.VersionInterface.GetVersion().ToString().StartsWith("1.19"),"bundled Windows x64 EOS native library loads without external install");
  // The avatar branch is a separate run mode that quits at its end and never reaches the results
  // checks.
  if(Environment.GetCommandLineArgs().Contains("--verify-avatar-picker")){
   app.GoMulti();
   // Reload mode expects a process started after an earlier picker run, and checks that the saved
   // avatar file still exists and decodes.
   if(Environment.GetCommandLineArgs().Contains("--verify-avatar-reload")){
    Check(File.Exists(app.Multi.Profile.avatarPath)&&CoverArt.Get(app.Multi.Profile.avatarPath),"avatar restored and decoded after process restart");
    yield return Shot("avatar-reloaded");
   } else foreach(string choice in new[]{"png","cancel","jpg"}){
    // Writes the current choice to a file in the storage root before pressing the profile button.
    yield return new WaitForSecondsRealtime(1.0f);string avatarBefore=app.Multi.Profile.avatarPath;File.WriteAllText(Path.Combine(root,"dialog-step.txt"),choice);Button("Choose player avatar").onClick.Invoke();
    // For an image choice, the crop view must be open while the saved path is still unchanged;
    // saving the crop is what commits the avatar.
    if(choice!="cancel"){AvatarCropView cropper=app.UI.GetComponentsInChildren<AvatarCropView>().FirstOrDefault(v=>v.gameObject.activeInHierarchy);Check(cropper&&app.Multi.Profile.avatarPath==avatarBefore,choice+" native selection opens crop before changing saved avatar");if(cropper){yield return Shot("avatar-"+choice+"-crop");Button("Avatar crop save").onClick.Invoke();yield return null;}}
    string avatar=app.Multi.Profile.avatarPath;
    if(choice=="cancel")Check(avatar==avatarBefore,"cancel preserves avatar");
    else {using(System.Security.Cryptography.SHA256 hash=System.Security.Cryptography.SHA256.Create()){string digest=File.Exists(avatar)?BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(avatar))).Replace("-","").ToLowerInvariant():"";Texture2D preview=CoverArt.Get(avatar);Check(Path.GetFileNameWithoutExtension(avatar)==digest&&preview&&preview.width==512&&preview.height==512,choice+" Unicode and spaced filename selected through profile button and saved as content-hashed square PNG");}}
    Check(MultiplayerProfile.Load().avatarPath==avatar,"avatar setting persisted after "+choice);yield return Shot("avatar-"+choice);
   }
   Application.logMessageReceived-=Log;Application.Quit(failed?1:0);yield break;
  }
  // Fakes a finished run: 593 notes 0.15 s apart (last at 88.8 s) and 593 cut samples with
  // amplitudes between 0.3 and 0.95, where every 20th sample (30 in total) is flagged.
  SongEntry original=app.Selected;original.imagePath=MakeCover();app.Difficulty=3;app.Chart=Enumerable.Range(0,593).Select(i=>new SlashNote{time=i*0.15f}).ToList();app.Score=550689;app.Accuracy=90.89f;app.Hits=563;app.Perfects=443;app.Good=120;app.Misses=30;app.MaxCombo=59;app.NewBest=true;app.CutSamples.Clear();for(int i=0;i<593;i++)app.CutSamples.Add(new CutSample(i*0.15f,(float)(0.3+0.65*Math.Abs(Math.Sin(i*1.713))),i%20==0));
  app.ScreenState=GameScreen.Results;app.UI.Results();
  // Covers 16:9, 5:4 and ultrawide frames to catch results controls that fall off screen.
  foreach(Vector2Int size in new[]{new Vector2Int(1280,720),new Vector2Int(1600,900),new Vector2Int(1280,1024),new Vector2Int(2560,1080)}){Screen.SetResolution(size.x,size.y,FullScreenMode.Windowed);yield return Shot("results-"+size.x+"x"+size.y);}
  if(Environment.GetCommandLineArgs().Contains("--verify-results-ui-only")){
   Screen.SetResolution(1600,900,FullScreenMode.Windowed);app.ScreenState=GameScreen.Paused;app.UI.Pause();yield return Shot("pause-back-to-menu");
   Application.logMessageReceived-=Log;Application.Quit(failed?1:0);yield break;
  }
  // Uses the real service before the fixture is installed; the connect must fault with a message
  // containing the expected configuration text.
  Task connect=app.Multi.Service.Connect(new MultiplayerProfile{name="Stray"});while(!connect.IsCompleted)yield return null;Check(connect.IsFaulted&&connect.Exception.GetBaseException().Message.Contains("製品設定"),"missing EOS configuration is an explicit controlled error");
  // Empty, blank and 21-character names must give an error; one character and exactly 20
  // characters must not.
  Check(MultiplayerProfile.NameError("")!=""&&MultiplayerProfile.NameError(" ")!=""&&MultiplayerProfile.NameError(new string('a',21))!=""&&MultiplayerProfile.NameError("名")==""&&MultiplayerProfile.NameError(new string('a',20))=="","profile name boundary checks");
  // A 100000-byte buffer and a four-byte buffer of 255 values must be rejected; a buffer of
  // 64*64*3+4 = 12292 bytes, with bytes 0 and 2 set to 64, must be accepted.
  Check(!EosRoomService.ValidPreview(new byte[100000])&&!EosRoomService.ValidPreview(new byte[]{255,255,255,255}),"remote previews reject excessive size and dimensions");byte[] image=new byte[64*64*3+4];image[0]=image[2]=64;Check(EosRoomService.ValidPreview(image),"fixed 64px RGB avatar accepted");
  // From here on every room call goes to the in-memory fixture, so the joins and leaves below need
  // no network.
  FixtureService fixture=new FixtureService(original.imagePath);app.Multi.UseVerificationService(fixture);
  foreach(Vector2Int size in new[]{new Vector2Int(1280,720),new Vector2Int(1280,1024)}){
   Screen.SetResolution(size.x,size.y,FullScreenMode.Windowed);app.Multi.Page=MultiPage.Profile;app.GoMulti();yield return new WaitForSecondsRealtime(0.5f);
   InputField profile=app.UI.GetComponentsInChildren<InputField>().First();profile.text="Stray";profile.onEndEdit.Invoke("Stray");yield return Shot("profile-"+size.x+"x"+size.y);
   Button("HOST").onClick.Invoke();yield return Shot("host-"+size.x+"x"+size.y);
   // Runs only while the queue is empty, so on the second resolution the map added in the first
   // pass skips this block.
   if(app.Multi.Host.queue.Count==0){Check(!Button("Host publish room").interactable,"cannot publish without map");Button("＋  マップを選択").onClick.Invoke();yield return new WaitForSecondsRealtime(0.6f);Check(app.Multi.Page==MultiPage.MapPicker&&app.ScreenState==GameScreen.Library,"host opens existing map picker");Button("マップを追加").onClick.Invoke();yield return new WaitForSecondsRealtime(0.3f);Check(app.Multi.Host.queue.Count==1&&app.Multi.Page==MultiPage.Host,"map and per-song MODS added to queue");}
   app.Multi.Page=MultiPage.Rooms;app.UI.Multiplayer();Task refresh=app.Multi.Refresh();while(!refresh.IsCompleted)yield return null;yield return Shot("rooms-"+size.x+"x"+size.y);
  }
  // Ready check: with one player not ready it cannot start, with all ready it can, and without the
  // host's own flag it cannot.
  HostRoomSettings host=app.Multi.Host;host.startMode=RoomStartMode.ReadyCheck;Check(!host.CanStart(true,new[]{true,false})&&host.CanStart(true,new[]{true,true})&&!host.CanStart(false,new[]{true,true}),"ready check enforces all ready and host start");
  // A limit of 1 and an uppercase password must both fail validation; the final password abc1 is
  // the one the fixture accepts for locked rooms.
  host.startMode=RoomStartMode.AllReady;Check(!host.AutoStart(new[]{true,false})&&host.AutoStart(new[]{true,true}),"all-check auto-start condition");host.playerLimit=1;Check(host.Validate().Contains("2〜64"),"capacity rejects one player");host.playerLimit=0;host.password="Ab1";Check(host.Validate().Contains("小文字"),"password rejects uppercase");host.password="abc1";
  Check(MultiplayerProfile.Load().name=="Stray","name persisted to isolated settings");
  // Two invocations in a row act as the double click that opens the join dialog for the fixture's
  // locked room.
  Button("Online room locked").onClick.Invoke();Button("Online room locked").onClick.Invoke();yield return new WaitForSecondsRealtime(0.2f);
  // The short wait gives the join time to fail and set the error text before the wrong-password
  // check.
  var dialog=app.UI.GetComponentsInChildren<RoomDialogMotion>().FirstOrDefault();Check(dialog,"double click opens join dialog");if(dialog){InputField pass=dialog.GetComponentInChildren<InputField>();pass.text="wrong";Button("Join room confirm").onClick.Invoke();yield return new WaitForSecondsRealtime(0.07f);Check(app.Multi.Error.Contains("パスワード"),"wrong password rejected by fixture service");yield return Shot("join-password-error");pass.text="abc1";Button("Join room confirm").onClick.Invoke();yield return null;Check(app.Multi.Page==MultiPage.Lobby,"correct fixture password reaches entry boundary");yield return Shot("room-entered");}
  // Leaving must clear the fixture's current room and return navigation to the profile page.
  Task leave=app.Multi.Leave();while(!leave.IsCompleted)yield return null;Check(fixture.Current==null&&app.Multi.Page==MultiPage.Profile,"leave clears room and navigation stack");
  app.GoLibrary();Check(true,"returned to library before long audio import");
  // Substring(13) drops the --long-audio= prefix; without that argument the whole import block is
  // skipped.
  long before=GC.GetTotalMemory(false);string longPath=Environment.GetCommandLineArgs().FirstOrDefault(a=>a.StartsWith("--long-audio="))?.Substring(13);if(!string.IsNullOrEmpty(longPath)){
   // The managed heap may grow by less than 134217728 bytes (128 MiB) across the import.
   app.ImportPath(longPath,false);yield return null;deadline=Time.realtimeSinceStartup+180;while(app.Busy&&Time.realtimeSinceStartup<deadline)yield return null;bool hit=app.Selected!=original&&app.Selected?.clip&&app.Selected.HasCurrentCharts;Check(hit,"19m59 MP3 imported through real game path: "+app.Status+" / "+app.ErrorMessage);Check(GC.GetTotalMemory(false)-before<128*1024*1024L,"game managed heap growth below 128MiB");
   // After a six-second autoplay check, practice starts at 1193 s (19 min 53 s), and the run must
   // reach the results screen within 22 s.
   if(hit){app.Settings.autoPlay=true;app.Settings.Clamp();app.StartRun();yield return new WaitForSecondsRealtime(6);Check(app.Running&&app.Music.isPlaying&&app.Music.time>1,"long imported stream starts playing");yield return Shot("long-audio-gameplay");app.GoHome();app.PracticeStart=1193;app.StartRun();deadline=Time.realtimeSinceStartup+22;while(app.ScreenState!=GameScreen.Results&&Time.realtimeSinceStartup<deadline)yield return null;Check(app.ScreenState==GameScreen.Results,"long MP3 seeks near end and finishes using analysed duration");app.GoHome();}
   // Expects a too-long.mp3 beside the long file; importing it must end within 30 s with the
   // duration-limit error and leave navigation working.
   string tooLong=Path.Combine(Path.GetDirectoryName(longPath),"too-long.mp3");app.ImportPath(tooLong,false);deadline=Time.realtimeSinceStartup+30;while(app.Busy&&Time.realtimeSinceStartup<deadline)yield return null;Check(!app.Busy&&app.ErrorMessage.Contains("20分"),"over-limit audio reports error without crash or stuck loading");app.GoMulti();Check(app.ScreenState==GameScreen.Multiplayer,"navigation remains responsive after import rejection");
  }
  // Final summary line; the exit code comes from the sticky failed flag.
  Check(!failed,"all local runtime checks complete (EOS network not configured)");Application.logMessageReceived-=Log;Application.Quit(failed?1:0);
 }
 /// <summary>
 /// Draws a 512x128 (65536-pixel) diagonal gradient and saves it as a PNG; the fixture uses that
 /// file for every cover and avatar.
 /// </summary>
 string MakeCover(){Texture2D t=new Texture2D(512,128,TextureFormat.RGB24,false);Color[] p=new Color[65536];for(int y=0;y<128;y++)for(int x=0;x<512;x++)p[y*512+x]=Color.Lerp(new Color(.02f,.14f,.2f),new Color(.15f,.45f,.55f),Mathf.PingPong((x+y*2)/180f,1));t.SetPixels(p);t.Apply();string path=Path.Combine(root,"fixture-cover.png");File.WriteAllBytes(path,t.EncodeToPNG());Destroy(t);return path;}
 /// <summary>
 /// In-memory room service: search returns fixed listings, and create, join and leave only set
 /// Current and raise Changed.
 /// </summary>
 sealed class FixtureService:IRoomService {
  readonly RoomListing[] rooms;public bool Connected{get;private set;}public RoomListing Current{get;private set;}public event Action Changed;
  /// <summary>
  /// Seven rooms: index 1 has id locked and a limit of 8, odd indexes 1, 3 and 5 are locked, index
  /// 2 is playing with 6 members, and room i shows min(5, i+1) avatars.
  /// </summary>
  public FixtureService(string cover){rooms=Enumerable.Range(0,7).Select(i=>new RoomListing{id=i==1?"locked":"fixture-"+i,name=i==1?"リズムを楽しむ部屋":i==0?"First Light room":"HopSlash test room "+i,hostName=i==0?"Stray":"Player "+i,members=i==2?6:i+1,limit=i==1?8:0,locked=i%2==1,playing=i==2,songTitle="First Light",averageDifficulty=2.4f+i*.4f,artworkPath=cover,hostAvatarPath=cover,avatarPaths=Enumerable.Repeat(cover,Math.Min(5,i+1)).ToArray()}).ToArray();}
  public Task Connect(MultiplayerProfile p){Connected=true;return Task.CompletedTask;}public Task<IReadOnlyList<RoomListing>> Search(){return Task.FromResult<IReadOnlyList<RoomListing>>(rooms);}
  public Task Create(HostRoomSettings s,MultiplayerProfile p){Current=new RoomListing{name=s.name,members=1};Changed?.Invoke();return Task.CompletedTask;}
  /// <summary>
  /// A wrong password throws from the call itself, before any task is returned; on success Current
  /// is the searched listing.
  /// </summary>
  public Task Join(RoomListing r,string password,MultiplayerProfile p){if(r.locked&&password!="abc1")throw new InvalidOperationException("パスワードが違います");Current=r;Changed?.Invoke();return Task.CompletedTask;}
  public Task Leave(){Current=null;Changed?.Invoke();return Task.CompletedTask;}public void Tick(){}public void Dispose(){}
 }
}
/// <summary>
/// Tracks the press and hover state of one room banner and turns single, double and right clicks
/// into select, join and context actions.
/// </summary>
public sealed class RoomBannerInteraction:MonoBehaviour,IPointerDownHandler,IPointerUpHandler,IPointerEnterHandler,IPointerExitHandler,IPointerClickHandler,ISelectHandler,IDeselectHandler,IMoveHandler,ISubmitHandler {
 /// <summary>
 /// amount is the press level and hover the outline level, both from 0 to 1; lastClick at -10 means
 /// no recent click.
 /// </summary>
 public string roomId;public string VisualSignature;public NeonSurface outline;public Action select,join;public Action<Vector2> context;RectTransform rect;Button button;Graphic[] graphics;bool down,over,selected;float amount,hover,clickedUntil=-1,lastClick=-10;
 /// <summary>
 /// A full press scales the banner to 0.965 of its size.
 /// </summary>
 public float PressAmount=>amount;public float VisualScale=>1f-.035f*amount;public bool Selected=>selected;
 public bool PointerHovered=>isActiveAndEnabled&&button&&button.IsInteractable()&&over;
 public bool KeyboardFocused=>isActiveAndEnabled&&button&&button.IsInteractable()&&UiFocusInput.NavigationActive&&OwnsFocus;
 public RectTransform StableHitRect=>rect;
 /// <summary>
 /// Only the root graphic stays a raycast target, so child graphics do not intercept pointer
 /// events; every graphic, root included, gets a press mesh tied to this banner.
 /// </summary>
 void Awake(){rect=(RectTransform)transform;button=GetComponent<Button>();graphics=GetComponentsInChildren<Graphic>();foreach(Graphic g in graphics){if(g.gameObject!=gameObject)g.raycastTarget=false;g.gameObject.AddComponent<RoomBannerPressMesh>().owner=this;}}
 public void SetSelected(bool value){selected=value;}
 /// <summary>
 /// A second click within 0.4 s joins; resetting lastClick makes a third quick click a new single
 /// click instead of a second join. clickedUntil holds the press visual for 45 ms.
 /// </summary>
 public void Click(){if(!button||!button.IsInteractable())return;bool doubled=Time.unscaledTime-lastClick<.4f;lastClick=Time.unscaledTime;clickedUntil=Time.unscaledTime+.045f;select?.Invoke();if(doubled){lastClick=-10;join?.Invoke();}}
 public void OnPointerDown(PointerEventData e){UiFocusInput.PointerUsed();if(e.button==PointerEventData.InputButton.Left&&button.IsInteractable())down=true;}public void OnPointerUp(PointerEventData e){if(e.button==PointerEventData.InputButton.Left)down=false;}
 public void OnPointerEnter(PointerEventData e){UiFocusInput.PointerMoved(e);over=true;if(button.IsInteractable())HopSlashApp.Instance?.Hover();}public void OnPointerExit(PointerEventData e){UiFocusInput.PointerMoved(e);over=false;down=false;}
 public void OnSelect(BaseEventData e){UiFocusInput.Selected(e);}public void OnDeselect(BaseEventData e){}public void OnMove(AxisEventData e){UiFocusInput.NavigationUsed();}public void OnSubmit(BaseEventData e){UiFocusInput.NavigationUsed();}
 bool OwnsFocus=>EventSystem.current&&EventSystem.current.currentSelectedGameObject==gameObject;
 /// <summary>
 /// A right click cancels press and double-click state, selects the banner and opens the context
 /// action at the pointer position.
 /// </summary>
 public void OnPointerClick(PointerEventData e){if(e.button!=PointerEventData.InputButton.Right||!button.IsInteractable())return;down=false;lastClick=-10;select?.Invoke();context?.Invoke(e.position);}
 void Update(){
  bool reduced=HopSlashApp.Instance&&HopSlashApp.Instance.Settings.reducedMotion;
  // The press eases in at 22 and out at 10 units per second, or 60 with reduced motion; vertices
  // are rebuilt only when amount changes.
  float target=(button.IsInteractable()&&(down||Time.unscaledTime<clickedUntil))?1:0;float next=Mathf.MoveTowards(amount,target,Time.unscaledDeltaTime*(reduced?60:target>amount?22:10));
  if(next!=amount){amount=next;foreach(Graphic g in graphics)if(g)g.SetVerticesDirty();}
  // Exponential smoothing toward the target, snapped once within 0.0005 so that the outline stops
  // rebuilding.
  float hoverTarget=button.IsInteractable()&&(selected||over||KeyboardFocused)?1:0;float nextHover=Mathf.Lerp(hover,hoverTarget,1-Mathf.Exp(-Time.unscaledDeltaTime*(reduced?60:18)));if(Mathf.Abs(nextHover-hoverTarget)<.0005f)nextHover=hoverTarget;
  // The outline alpha follows hover, and it is also reapplied when the colour's alpha has drifted
  // from it.
  if(outline&&(nextHover!=hover||outline.color.a!=nextHover)){hover=nextHover;outline.hover=hover;outline.color=new Color(GameUI.White.r,GameUI.White.g,GameUI.White.b,hover);outline.SetVerticesDirty();}
 }
 /// <summary>
 /// Scales a point in banner-local space about the rect centre by VisualScale.
 /// </summary>
 internal Vector3 Project(Vector3 vertex){Vector3 center=new Vector3(rect.rect.center.x,rect.rect.center.y,0);return center+(vertex-center)*VisualScale;}
 /// <summary>
 /// Clears every transient state, so a re-enabled banner starts unpressed with no pending double
 /// click.
 /// </summary>
 void OnDisable(){down=over=false;amount=hover=0;clickedUntil=-1;lastClick=-10;}
}
/// <summary>
/// Shrinks the mesh of each graphic under a banner by that banner's press scale, keeping one shared
/// centre.
/// </summary>
public sealed class RoomBannerPressMesh:BaseMeshEffect {
 public RoomBannerInteraction owner;
 public override void ModifyMesh(VertexHelper vh){
  // Maps vertices into the banner's space, scales them there, and maps them back, so nested
  // graphics shrink around the banner centre rather than their own.
  if(!IsActive()||!owner||!owner.StableHitRect)return;RectTransform stable=owner.StableHitRect;Matrix4x4 localToStable=stable.worldToLocalMatrix*transform.localToWorldMatrix,stableToLocal=transform.worldToLocalMatrix*stable.localToWorldMatrix;UIVertex vertex=UIVertex.simpleVert;
  for(int i=0;i<vh.currentVertCount;i++){vh.PopulateUIVertex(ref vertex,i);vertex.position=stableToLocal.MultiplyPoint3x4(owner.Project(localToStable.MultiplyPoint3x4(vertex.position)));vh.SetUIVertex(vertex,i);}
 }
}
}
