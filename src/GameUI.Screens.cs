using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Two views are fed from the updater's state. The home entry text and colour are set
        /// whenever that entry exists. The detailed controls are set only while the updates popup
        /// is open. Nothing happens if there is no app or no Updater.
        /// </summary>
        void RefreshUpdateUI()
        {
            GameUpdater updater = app ? app.Updater : null;
            if (!updater) return;
            // A release counts as available only in the Available, Downloading or Ready states. A
            // release that is still set while Checking or Failed falls through to the checking or
            // current-version text instead.
            bool available = updater.Release != null && (updater.State == GameUpdateState.Available || updater.State == GameUpdateState.Downloading || updater.State == GameUpdateState.Ready);
            if (updateEntry && updateEntryText)
            {
                // An available release wins first, then the checking message. Otherwise the
                // current version is shown with a "v" prefix; for CurrentVersion "1.2.0" the text
                // starts "v1.2.0  /  ".
                updateEntryText.text = available
                    ? "新しいバージョン  " + updater.Release.version
                    : updater.State == GameUpdateState.Checking
                        ? "更新を確認しています"
                        : "v" + updater.CurrentVersion + "  /  更新を確認";
                updateEntryText.color = available ? Mint : Muted;
            }

            // The popup is recognised only by its GameObject name "Game updates", so the dialog
            // must be created with exactly that name. Only updateStatus is tested, so the other
            // update controls are expected to be bound along with it.
            if (!popup || popup.name != "Game updates" || !updateStatus) return;
            updateStatus.text = updater.Status;
            updateStatus.color = updater.State == GameUpdateState.Failed ? new Color(1,0.48f,0.50f) : White;
            // Release must be strictly newer than CurrentVersion (CompareVersions > 0). An equal
            // or older release is shown as if there were none, even though Release is set.
            bool newRelease = updater.Release != null && GameUpdater.CompareVersions(updater.Release.version, updater.CurrentVersion) > 0;
            updateRelease.text = newRelease ? "HopSlash " + updater.Release.version : updater.State == GameUpdateState.Current ? "更新はありません" : "ゲーム内で更新を確認";
            updateDetails.text = newRelease ? updater.Release.date + "  /  " + updater.Release.size : "新しいバージョンが公開されると、ここから更新できます。\n確認中もゲームを操作できます。";
            updateCheck.interactable = !updater.IsWorking;
            bool ready = updater.State == GameUpdateState.Ready;
            // Download is hidden once the file is Ready. Install or Open Folder then takes its
            // place, chosen by IsInstalledBuild, so exactly one of those two shows in the Ready
            // state.
            updateDownload.gameObject.SetActive(!ready);
            updateDownload.interactable = updater.CanDownload;
            updateInstall.gameObject.SetActive(ready && updater.IsInstalledBuild);
            updateInstall.interactable = updater.CanInstall;
            updateOpenFolder.gameObject.SetActive(ready && !updater.IsInstalledBuild);
            updateCancel.gameObject.SetActive(updater.State == GameUpdateState.Downloading);
            // Bar width is 660 units times the clamped progress, so Progress 0.25 gives 165 by 6.
            // Values outside 0–1 cannot overrun the track.
            updateProgressFill.sizeDelta = new Vector2(660 * Mathf.Clamp01(updater.Progress), 6);
            // MB here divides by 1,000,000, not 1,048,576. For Progress 0.426 with 12,345,678
            // bytes the text is "43%  /  12.3 MB". Ready shows the completion line; every other
            // state leaves the text empty.
            updateProgressText.text = updater.State == GameUpdateState.Downloading ? (updater.Progress * 100f).ToString("0") + "%  /  " + (updater.DownloadedBytes / 1000000f).ToString("0.0") + " MB" : ready ? "ダウンロードとファイルの確認が完了しました" : "";
            updateInstallNote.text = updater.IsInstalledBuild
                ? "更新時はゲームを終了し、インストーラーを開きます。\n曲・コレクション・設定・記録は保持します。Windowsの確認が出た場合は画面で操作してください。"
                : "この形式では更新を適用できません。\nダウンロードしたインストーラーで通常版をインストールしてください。";
        }
        /// <summary>
        /// The material is built once from the "FrostBackdrop" shader in Resources and cached in
        /// backdropMaterial by the assignment inside the expression. Every later dimmed page reuses
        /// that one instance.
        /// </summary>
        Material BackdropMaterial => backdropMaterial ? backdropMaterial : backdropMaterial = new Material(Resources.Load<Shader>("FrostBackdrop"));
        /// <summary>
        /// Initialize must run before any screen is drawn. SetSize writes canvas.scaleFactor and
        /// computes W and H, so the Canvas has to exist first, and all layout below depends on W
        /// and H.
        /// </summary>
        public void Initialize(HopSlashApp owner)
        {
            app = owner;
            displayFont = Resources.Load<Font>("Fonts/Nunito");
            bodyFont = Resources.Load<Font>("Fonts/RoundedMplus1c-Bold");
            app.ScoreChanged += RefreshHudScore;
            app.Multi.Changed += MultiChanged;
            BindUpdateUI();
            canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=10;
            // A Canvas passes only the extra UV channels that are enabled here. Custom graphics
            // reading TexCoord1–3 would receive nothing without this line.
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2 | AdditionalCanvasShaderChannels.TexCoord3;
            gameObject.AddComponent<GraphicRaycaster>();
            // An EventSystem is created only if none exists, then looked up again, so both cases
            // share one path. An existing EventSystem without the Input System module leaves
            // nativePointerModule null, which SetRelativePointer tolerates.
            if (!FindAnyObjectByType<EventSystem>()) new GameObject("Event System",typeof(EventSystem),typeof(InputSystemUIInputModule));
            var events = FindAnyObjectByType<EventSystem>();
            nativePointerModule = events.GetComponent<InputSystemUIInputModule>();
            // The relative module starts disabled so the native module handles input.
            // SetRelativePointer then keeps exactly one of the two enabled.
            relativePointerModule = events.gameObject.AddComponent<GameplayPointerModule>();
            relativePointerModule.enabled = false;
            SetSize(); toastRoot=Frame("Toast layer");
        }
        public void SetRelativePointer(bool active)
        {
            if (nativePointerModule) nativePointerModule.enabled = !active;
            if (relativePointerModule) relativePointerModule.enabled = active;
        }
        /// <summary>
        /// Undoes the subscriptions made in Initialize. Multi is tested with Unity's null check so
        /// a destroyed component is skipped during teardown.
        /// </summary>
        void OnDestroy()
        {
            UnbindUpdateUI();
            ClearMatchLeaderboard();
            if (app)
            {
                app.ScoreChanged -= RefreshHudScore;
                if (app.Multi) app.Multi.Changed -= MultiChanged;
            }
        }
        /// <summary>
        /// Converts a screen point (origin bottom-left, y up) to canvas units (origin top-left, y
        /// down). With Screen.height 1080, scaleFactor 1.2 and point (600,900), the result is
        /// (500,-150). SetAsLastSibling keeps the pointer drawn above its siblings.
        /// </summary>
        public void PositionGameplayPointer(Vector2 point)
        {
            if (!gameplayPointer) return;
            gameplayPointer.anchoredPosition = new Vector2(point.x / canvas.scaleFactor, -(Screen.height - point.y) / canvas.scaleFactor);
            gameplayPointer.SetAsLastSibling();
        }
        /// <summary>
        /// Fits a 1120×900 reference by taking the smaller ratio. For 1920×1080 the ratios are 1.2
        /// and 1.714, giving scale 1.2, W 1600 and H 900. One axis always equals the reference and
        /// the other is at least as large.
        /// </summary>
        void SetSize(){screenWidth=Screen.width;screenHeight=Screen.height;canvas.scaleFactor=Mathf.Min(Screen.height/900f,Screen.width/1120f);W=Screen.width/canvas.scaleFactor;H=Screen.height/canvas.scaleFactor;}
        void Page(string name,bool dim=true)
        {
            // The EOS room list is cleared by observing an empty array, unless the new page is
            // Multiplayer while the Rooms page is still active.
            if(app&&app.Multi&&app.Multi.Service is EosRoomService service&&(name!="Multiplayer"||app.Multi.Page!=MultiPage.Rooms)) service.ObserveRooms(Array.Empty<RoomListing>());
            // The old root name is read before the root is dropped so the entrance motion can
            // compare page names.
            string previous = root ? root.name : ""; ClearMatchLeaderboard();
            Drop(root);Drop(settingsRoot);Drop(popup);
            root=Frame(name);
            if(dim) { Image backdrop=Box(root,0,0,W,H,Color.white); backdrop.name="Blurred stage background"; backdrop.material=BackdropMaterial; }
            // Motion plays only for a dimmed page whose name differs from the previous one.
            // Redrawing Create after REMOVE therefore does not replay it, and reducedMotion
            // suppresses it entirely.
            if(dim&&previous!=name&&!app.Settings.reducedMotion) root.gameObject.AddComponent<MenuMotion>().Begin(root.anchoredPosition,true,0.16f);
            Top();
        }
        /// <summary>
        /// The toolbar is rebuilt on every page. None is shown while a song is running or the fail
        /// sequence is playing.
        /// </summary>
        void Top(){Drop(toolbar);toolbar=null;if(app.Running||app.ScreenState==GameScreen.Failing)return;
        toolbar=Frame("Menu transport");navStrip=toolbar.gameObject.AddComponent<NavStrip>();Box(toolbar,10,7,W-20,51,new Color(0.045f,0.056f,0.08f));
        // Tabs are spaced 94 units apart from x=18. The last argument marks the active tab, and
        // open settings make OPTION active, which clears the other tabs' active state.
        NavigationButton("HOME",UiSymbol.Home,18,app.GoHome,!app.SettingsOpen&&app.ScreenState==GameScreen.Home);
        NavigationButton("PLAY",UiSymbol.Play,112,app.GoLibrary,!app.SettingsOpen&&(app.ScreenState==GameScreen.Library||app.Running));NavigationButton("CREATE",UiSymbol.Create,206,()=>app.GoCreate(),!app.SettingsOpen&&app.ScreenState==GameScreen.Create);NavigationButton("MULTI",UiSymbol.Multi,300,app.GoMulti,!app.SettingsOpen&&app.ScreenState==GameScreen.Multiplayer);NavigationButton("OPTION",UiSymbol.Options,394,OpenSettings,app.SettingsOpen);
        // The transport label is never narrower than 70 units. At W=1120 its width is 1120-731 =
        // 389.
        transport=Label(toolbar,"",410,11,Mathf.Max(70,W-731),39, 13,Muted,TextAnchor.MiddleRight);navStrip.transport=transport.rectTransform;
        var b=Button(toolbar,"",W-300,12,42,37,app.TogglePreview,Panel,18);b.name="Button Menu playback"; b.interactable=app.ScreenState!=GameScreen.Paused&&app.ScreenState!=GameScreen.Failing&&!app.Running;
        transportSymbol=Symbol(b.transform,UiSymbol.Play,11,8,21);b.gameObject.AddComponent<IconPulse>().icon=transportSymbol.rectTransform;
        Label(toolbar,"VOL",W-247,15.5f,32,30,9,Muted,TextAnchor.MiddleLeft);
        // Each slider change writes the setting and applies it immediately, not on release.
        SliderControl(toolbar,"Menu volume",W-214,18.5f,109,24,0,1,app.Settings.menuVolume,v=>{app.Settings.menuVolume=v;app.ApplySettings(true);});
        Button(toolbar,"?",W-LevelStart,12,34,37,Tutorial,Panel,16);
        // The toast layer is raised above the freshly built toolbar so toasts stay visible.
        Button(toolbar,"Quit",W-59,12,41,37,QuitDialog,Panel,10);toastRoot?.SetAsLastSibling();}
        void Footer(Action back){Box(root,10,H-76,W-20,66,new Color(.06f,.10f,.135f,.97f));Button(root,"‹  BACK",22,H-68,171,50,back,Teal,18);}
        public void Home()
        {
            Page("Home");
            // Four 68-unit buttons with 20-unit gaps make 332 units, centred in the space below
            // the 58-unit toolbar. At H=900 that gives startY = 58+421-166 = 313.
            float left=W*.6f,buttonWidth=Mathf.Min(400,W*.29f),buttonHeight=68,gap=20,menuHeight=buttonHeight*4+gap*3,startY=58+(H-58)*.50f-menuHeight/2;
            RectTransform rainbow=Rect("Rainbow accent",root,0,H*.16f,W,H*.67f);rainbow.anchorMax=new Vector2(1,1);rainbow.sizeDelta=new Vector2(0,H*.67f);Graphic accent=rainbow.gameObject.AddComponent<MenuRainbowWave>();accent.color=White;accent.raycastTarget=false;
            // The logo keeps a 7.5:1 aspect ratio. At 1120×900 its width is min(492.8, 603) =
            // 492.8, making it about 65.7 units high.
            float logoWidth=Mathf.Min(W*.44f,H*.67f),logoHeight=logoWidth/7.5f;
            RectTransform logo=Rect("Home pixel logo HOP SLASH",root,W*.105f,H*.43f,logoWidth,logoHeight);logo.gameObject.AddComponent<HomePixelLogo>().color=White;
            Text caption=Label(root,"S I N G L E   B L A D E   /   R H Y T H M",W*.108f,H*.65f,W*.30f,31,12,Muted,TextAnchor.MiddleLeft);caption.name="Home curved SINGLE BLADE RHYTHM";caption.gameObject.AddComponent<HomeCurvedCaption>().home=root;
            // The names and actions are parallel arrays read by one index, so adding an entry
            // means changing both arrays and the count 4.
            string[] menuNames={"PLAY","MULTIPLAY","CREATE","OPTION"};Action[] menuActions={app.GoLibrary,app.GoMulti,()=>app.GoCreate(),OpenSettings};
            Button[] menu=new Button[4];
            for(int i=0;i<4;i++){
                float y=startY+i*(buttonHeight+gap);
                menu[i]=Button(root,menuNames[i],left,y,buttonWidth,buttonHeight,menuActions[i],Panel,23);
                menu[i].gameObject.AddComponent<HomeButtonTilt>();
            }

            // Keyboard focus for the next likely action.
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(menu[0].gameObject);
            // loadingText is shared with the Loading screen, so whichever page was drawn last owns
            // it. The line stays empty unless the app is busy.
            loadingText=Label(root,app.Busy?app.Status:"",24,H-53,W-360,28,14,Muted);DrawUpdateEntry();
        }
        /// <summary>
        /// The label is destroyed whenever the page changes, hence the null check.
        /// </summary>
        public void UpdateHomeStatus(string text) { if(loadingText) loadingText.text=text; }
        public void Loading()
        {
            Page("Loading");
            Ring(root,W/2-34,H*.42f-34,68,Teal,.04f);
            Label(root,"ANALYSING AUDIO",W/2-340,H*.42f+63,680,43,26,White,TextAnchor.MiddleCenter);
            loadingText=Label(root,app.Status,W/2-420,H*.42f+116,840,37,17,Muted,TextAnchor.MiddleCenter);
        }
        public void UpdateLoadingStatus(string text) { if(loadingText)loadingText.text=text; }
        /// <summary>
        /// Returns true only when a visible popup was handled. A focus trap's close callback is
        /// preferred so the popup can run its own cleanup. Otherwise an active YouTube job is
        /// cancelled without dropping the popup, and only when there is no job is the popup
        /// dropped.
        /// </summary>
        public bool ClosePopup()
        {
            if(popup&&popup.gameObject.activeInHierarchy)
            {
                ModalFocusTrap trap=popup.GetComponentInChildren<ModalFocusTrap>();
                if(trap&&trap.close!=null)trap.close();
                else if(app.YouTubeBusy)app.CancelYouTube();else Drop(popup);
                return true;
            }
            return false;
        }
        public void CreateMap(SongEntry entry)
        {
            createEntry=entry;
            // Returning from the full-screen crop should preserve the selected
            // difficulties and the newly cropped thumbnail.
            if (!keepCreateOptions)
            {
                // The difficulty mask holds one bit per difficulty. A null entry starts with mask
                // 0 and no image.
                draftDifficulties=entry?entry.difficultyMask:0;
                draftImage=entry?entry.imagePath:null;
            }
            // keepCreateOptions is consumed once, so the next call reloads the options from the
            // entry.
            keepCreateOptions=false;
            DrawCreate(entry?.title??"", entry?.artist??"");
        }
        void DrawCreate(string title, string artist)
        {
            Page("Create");Footer(app.CancelMapCreation);
            ConfigureLobbyCreateHint(root);
            // The left column takes 48% of W and the controls get the rest minus 52. At W=1120
            // that is 537.6 and 530.4 units.
            float cover=W*.48f,controls=W-cover-52,buttonLeft=cover;
            Label(root,"CREATE",43,93,W-86,66,39,White);Label(root,createEntry?.title??"音楽からマップを作成",43,188,cover-91,89,29,White);
            // Shows the accepted formats until analysis exists, then the duration and a BPM with
            // up to two decimals, such as 128.5.
            Label(root,createEntry?.analysis==null?"MP3 / WAV / OGG":FormatTime(createEntry.analysis.duration)+$"   /   {createEntry.analysis.bpm:0.##} BPM",LevelPitch,289,cover-95,32,14,Muted);
            Button(root,createEntry==null?"SELECT AUDIO":"CHANGE AUDIO",43,347,cover-95,53,app.ImportAudio,Teal,17);Button(root,"YouTube URL",43,410,cover-95,35,YouTubeDialog,Panel,14);

            Label(root,"MAP ARTWORK / 任意",LevelPitch,451,cover-96,29,12,Muted);RectTransform coverFrame=Box(root,43,497,cover-95,151,new Color(0.07f,0.12f,0.16f)).rectTransform;
            // The artwork is added only when CoverArt.Get returns something for the draft path;
            // otherwise a placeholder label is shown.
            if(CoverArt.Get(draftImage)!=null) AddCover(coverFrame,draftImage);else Label(coverFrame,"画像なしでも作成できます",18,0,cover-131,151,16,Muted,TextAnchor.MiddleCenter);
            // REMOVE redraws using the current field text so the typed title and artist survive
            // the redraw.
            Button(root,"SELECT IMAGE",43,667,(cover-107)*.65f,46,()=>AudioBrowser(null,true),Panel,14);Button(root,"REMOVE",55+(cover-107)*.65f,667,(cover-107)*.35f,46,()=>{draftImage=null;DrawCreate(titleField.text,artistField.text);},Panel,12);

            Label(root,"MAP DETAILS",buttonLeft,191,controls,28,12,Teal);
            Label(root,"Title",buttonLeft,234,controls,28,15,White);titleField=Input(root,"曲名",buttonLeft,273,controls,51);titleField.text=title;
            Label(root,"Artist",buttonLeft,343,controls,28,15,White);artistField=Input(root,"Artist名",buttonLeft,382,controls,51);artistField.text=artist;

            Label(root,"DIFFICULTIES",buttonLeft,477,controls,28,12,Teal);
            Label(root,"生成する難易度を選択してください",buttonLeft,513,controls,29,14,Muted);
            // Tiles fill the column exactly, with 9-unit gaps. For controls 530.4 there are 3
            // columns, each (530.4-18)/3 = 170.8 wide, and the 8 tiles fall into rows of 3, 3 and
            // 2, 54 units apart.
            int columns=controls<620?3:4;float gap=9,tileW=(controls-gap*(columns-1))/columns;
            for(int i=0;i<8;i++)
            {
                // flag copies i so each closure toggles its own bit. tile is declared before
                // assignment so the closure can refer to its own button.
                int flag=i;bool selected=(draftDifficulties&(1<<i))!=0;
                Button tile=null;
                // XOR flips one bit: mask 0b101 clicked on tile 1 becomes 0b111. The pressed look
                // is then resynchronised from the new mask.
                tile=Button(root,ChartGenerator.Names[i],buttonLeft+i%columns*(tileW+gap),566+i/columns*54,tileW,44,()=>{draftDifficulties^=1<<flag;tile.GetComponent<ButtonPressMotion>().selected=(draftDifficulties&(1<<flag))!=0;},Panel,13);
                tile.GetComponent<NeonSurface>().accent=DifficultyColors[i].linear;tile.GetComponent<ButtonPressMotion>().selected=selected;
                tile.name="Generate difficulty "+i;
            }
            // The button reads SAVE CHANGES when the entry is already in the library. The draft
            // mask and image are written onto the entry before SaveMap, and both are restored if
            // SaveMap returns false.
            Button(root,createEntry!=null&&app.Songs.Contains(createEntry)?"SAVE CHANGES":"ADD TO PLAY",W-291,H-68,268,50,()=>{
                if(draftDifficulties==0){Toast("生成する難易度を選択してください");return;}
                if(createEntry==null){Toast("音楽を選択してください");return;}
                int previousMask=createEntry.difficultyMask;string previousImage=createEntry.imagePath;
                createEntry.difficultyMask=draftDifficulties;createEntry.imagePath=draftImage;
                if(!app.SaveMap(createEntry,titleField.text,artistField.text)){createEntry.difficultyMask=previousMask;createEntry.imagePath=previousImage;}
            },Teal,18);
        }
        /// <summary>
        /// The cover stretches to fill its parent and is inserted as the first sibling, so it draws
        /// behind the frame's other children. It shows any cached texture at once and is disabled
        /// when there is none. The Request callback checks image because a redraw may have
        /// destroyed it by then.
        /// </summary>
        CoverImage AddCover(RectTransform parent,string path)
        {
            if(string.IsNullOrEmpty(path))return null;
            Texture2D texture=CoverArt.Cached(path);
            RectTransform rect=Rect("Cover artwork",parent,0,0,parent.rect.width,parent.rect.height);
            rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.pivot=new Vector2(.5f,.5f);rect.sizeDelta=Vector2.zero;
            rect.anchoredPosition=Vector2.zero;
            var image=rect.gameObject.AddComponent<CoverImage>();image.artwork=texture;image.color=Color.white;image.enabled=texture;rect.SetAsFirstSibling();
            CoverArt.Request(path,t=>{if(image){image.artwork=t;image.enabled=t;image.SetAllDirty();}});
            return image;
        }
        /// <summary>
        /// If Import throws, draftImage is never assigned, the page is not redrawn and the
        /// exception message appears as a toast.
        /// </summary>
        void SetMapImage(string path)
        {
            try
            {
                draftImage=CoverArt.Import(path);
                DrawCreate(titleField.text,artistField.text);
            }catch(Exception e){Toast(e.Message);}
        }
        public void Hud()
        {
            // Gameplay is built with dim=false, so there is no backdrop and no entrance motion.
            // The damage veil is created first so it sits beneath the HUD, ignores raycasts and
            // starts from the current health.
            Page("Gameplay",false);damage=Rect("Damage sides",root,0,0,W,H).gameObject.AddComponent<DamageVeil>();damage.raycastTarget=false;RecoverDamage(app.Health);
            RectTransform h=Rect("HUD",root,0,0,W,H);
            // HUD opacity is read from settings once, when the HUD is built.
            h.gameObject.AddComponent<CanvasGroup>().alpha=app.Settings.hud;
            Text song=Label(h,app.Selected?.title??"",28,15,Mathf.Min(610,W*.43f),29,18,White,TextAnchor.MiddleLeft);song.name="Playing song title";song.fontStyle=FontStyle.Bold;
            var shadow=song.gameObject.AddComponent<Shadow>();shadow.effectColor=new Color(0,0.018f,0.030f,0.95f);shadow.effectDistance=new Vector2(1.2f,-1.5f);
            // Score text shrinks between sizes 14 and 31 so long numbers fit the box instead of
            // overflowing.
            Label(h,"SCORE",28,48,170,20,10,Muted);score=Label(h,"0",27,66,231,41,31,White);score.resizeTextForBestFit=true;score.resizeTextMinSize=14;score.resizeTextMaxSize=31;score.horizontalOverflow=HorizontalWrapMode.Wrap;score.verticalOverflow=VerticalWrapMode.Truncate;combo=Label(h,"0x",28,113,133,31,22);Label(h,"COMBO",117,117,82,25,9,Muted);
            progressRing=Ring(h,W-142,18,111,Gold,.045f);progressRing.fill=0;Label(h,"ACCURACY",W-137,LevelPitch,101,20,8,Muted,TextAnchor.MiddleCenter);accuracy=Label(h,"100.00%",W-138,66,103,35,20,White,TextAnchor.MiddleCenter);hudPause=Button(h,"Ⅱ",W-107,142,39,34,app.Pause,new Color(0.08f,0.06f,0.12f,0.7f),13).GetComponent<RectTransform>();
            judgement=Label(root,"",W/2-220,H-105,440,56,26,White,TextAnchor.MiddleCenter);judgement.name="Cut judgement";judgement.font=displayFont;judgement.fontStyle=FontStyle.Bold;judgement.resizeTextForBestFit=false;
            judgementEffect=judgement.gameObject.AddComponent<JudgementTextEffect>();
            judgementEffect.saturation=0.35f;judgementEffect.brightness=0.90f;judgementEffect.hueSpeed=0;
            var jShadow=judgement.gameObject.AddComponent<Shadow>();jShadow.effectColor=new Color(0.005f,0.015f,0.025f,0.70f);jShadow.effectDistance=new Vector2(0,-1f);
            countdown=Label(root,"",W/2-120,H*.39f,240,100,68,White,TextAnchor.MiddleCenter);
            // Re-anchoring pins the judgement to the bottom centre and the ring to the top-right
            // corner. Both keep their offsets when the canvas size differs from the reference.
            AnchorAt(judgement.rectTransform,new Vector2(.5f,0),new Vector2(-220,105));AnchorAt(progressRing.rectTransform,new Vector2(1,1),new Vector2(-142,-18));
            RefreshHudScore();
            // The loop caption exists only in practice-loop mode; otherwise the field is null.
            practiceLoopStatus=app.PracticeLoopActive?Label(h,LoopCaption(),28,157,Mathf.Min(520,W*.43f),30,12,Mint):null;
            DrawMatchLeaderboard(h);
            // The pointer graphic starts disabled, ignores raycasts and is placed at the current
            // pointer position.
            gameplayPointer=Rect("Gameplay pointer",root,0,0,0,0);uiPointer=gameplayPointer.gameObject.AddComponent<GameplayUiPointer>();uiPointer.raycastTarget=false;uiPointer.enabled=false;PositionGameplayPointer(app.PointerPosition);
            DrawHoldRetryGauge();
        }
        void AnchorAt(RectTransform rect,Vector2 anchor,Vector2 offset) { rect.anchorMin=rect.anchorMax=anchor; rect.anchoredPosition=offset; }
        /// <summary>
        /// The ScoreChanged handler is subscribed for the app's whole lifetime, so it can fire on
        /// other screens. The guard skips updates until the HUD labels exist. Accuracy 98.456
        /// displays as "98.46%".
        /// </summary>
        void RefreshHudScore()
        {
            if(!score||!combo||!accuracy)return;
            score.text=app.Score.ToString("N0");combo.text=app.Combo+"x";accuracy.text=app.Accuracy.ToString("F2")+"%";
        }
        /// <summary>
        /// In loop mode progress is measured across the loop span: start 30, end 50 and time 40
        /// give 0.5. Max(.01) prevents division by zero. A countdown of 2.3 shows "3" and clears
        /// once it reaches 0.
        /// </summary>
        public void UpdateHud(){if(!app.Running||!score||!app.Selected?.clip)return;
        progressRing.fill=app.PracticeLoopActive?Mathf.Clamp01((app.SongTime-app.LoopStart)/Mathf.Max(.01f,app.LoopEnd-app.LoopStart)):Mathf.Clamp01(app.SongTime/Mathf.Max(.01f,app.PlaybackEnd));countdown.text=app.Countdown>0?Mathf.CeilToInt(app.Countdown).ToString():"";}
        /// <summary>
        /// The popover is built once per root; the IsChildOf test rebuilds it after the page has
        /// been replaced. The 0–1 volume maps to a whole-number 0–100 slider, and
        /// SetValueWithoutNotify avoids calling SetGameplayVolume again. volumeUntil is set 1.6
        /// unscaled seconds ahead.
        /// </summary>
        public void ShowGameVolume(float value)
        {
            if(!app.Running)return;
            if(!volumePopover||!volumePopover.transform.IsChildOf(root))
            {
                RectTransform box=Box(root,W-360,H-88,332,64,new Color(.075f,.14f,.185f,.97f)).rectTransform;AnchorAt(box,new Vector2(1,0),new Vector2(-360,88));volumePopover=box.gameObject.AddComponent<CanvasGroup>();gameVolume=Label(box,"",16,5,300,22,12);gameVolumeSlider=SliderControl(box,"Gameplay volume",13,29,306,27,0,100,value*100,v=>app.SetGameplayVolume(v/100));gameVolumeSlider.wholeNumbers=true;
            }
            gameVolume.text="ゲーム全体   "+Mathf.RoundToInt(value*100)+"%";gameVolumeSlider.SetValueWithoutNotify(value*100);volumeUntil=Time.unscaledTime+1.6f;
        }
        /// <summary>
        /// Only texts other than PERFECT and GOOD reach the label, tinted pink at 82% alpha.
        /// SetVerticesDirty rebuilds the mesh so the effect applies the new rainbow flag.
        /// judgeUntil is set 0.48 unscaled seconds ahead.
        /// </summary>
        public void Judgement(string text)
        {
            if(!judgement||text=="PERFECT"||text=="GOOD")return;
            judgement.text=text;Color c=text=="GOOD"?new Color(.675f,.87f,.40f):text=="PERFECT"?White:new Color(1.0f,.40f,.53f);c.a=.82f;judgement.color=c;
            judgementEffect.rainbow=text=="PERFECT";
            judgement.SetVerticesDirty();
            judgeUntil=Time.unscaledTime+.48f;
        }
    }
}
