/*
 * Builds the in-game file browser for picking audio or image files, the avatar crop dialog and the
 * hold-to-retry gauge, and queues library actions while a selection is still loading. AudioBrowser
 * builds the popup and calls PopulateBrowser, which rebuilds the scrolling list from
 * browserDirectory. Clicks on the list go to BrowserOpenPath to navigate or open, or to
 * SelectBrowserFile to highlight and preview. Confirming calls OpenBrowserSelection, which hands
 * the file to SetMapImage or app.ImportPath. These steps share popup, browserBody,
 * browserSelection and imageBrowser, so the browser methods expect AudioBrowser to have run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace HopSlash
{
public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// browserSelection is null while nothing is chosen and is reset whenever the browser opens or
    /// changes folder.
    /// </summary>
    string browserDirectory, browserSelection;
    /// <summary>
    /// Picks the extension filter, the labels and whether files are laid out as a thumbnail grid or
    /// as a single-column list.
    /// </summary>
    bool imageBrowser;
    RectTransform browserBody;
    InputField browserPath;
    Text browserFilename;
    /// <summary>
    /// Stays null in audio mode, which is why every use checks it first.
    /// </summary>
    FileImagePreview browserPreview;
    int avatarReadRevision;
    HoldRetryGauge holdRetryGauge;
    /// <summary>
    /// Only one queued library action is kept, because RequestLibraryAction stops the previous one
    /// before starting another.
    /// </summary>
    Coroutine pendingLibraryAction;
    RectTransform matchLeaderboard;
    bool matchLeaderboardSubscribed;
    float matchLeaderboardLeft,matchLeaderboardTopLimit,matchLeaderboardBottomLimit;
    Text spectatorName,spectatorStatus,spectatorControlsLabel;
    RectTransform spectatorControls;
    bool spectatorHudSubscribed;
    Button updateEntry,updateCheck,updateDownload,updateInstall,updateCancel,updateOpenFolder;
    Text updateEntryText,updateStatus,updateRelease,updateDetails,updateProgressText,updateInstallNote;
    RectTransform updateProgressFill;
    GameObject updatePreviousFocus;
    HopSlashApp app;
    Canvas canvas;
    RectTransform root,toolbar,toastRoot,settingsRoot,settingsContent,popup;
    Font displayFont,bodyFont;
    Material backdropMaterial;
    Text score,combo,accuracy,judgement,countdown,loadingText,transport,transportButton,toastText;
    RingGraphic progressRing;
    float judgeUntil,toastUntil;
    JudgementTextEffect judgementEffect;
    RectTransform hudPause;
    GameplayUiPointer uiPointer;
    Text gameVolume,practiceLoopStatus;
    float volumeUntil;
    CanvasGroup volumePopover;
    Slider gameVolumeSlider;
    RectTransform gameplayPointer;
    InputSystemUIInputModule nativePointerModule;
    GameplayPointerModule relativePointerModule;
    float W,H;
    int screenWidth,screenHeight;
    int settingTab;
    RectTransform songList;
    float songScroll;
    InputField titleField,artistField;
    SongEntry createEntry;
    bool keepCreateOptions;
    int draftDifficulties;
    string draftImage;
    bool resumeAfterSettings;
    Graphic saberPreview;
    Text saberHex;
    string settingsKey;
    int historySort;
    bool historyAscending;
    Font rankFont,numberFont,timeFont;
    RectTransform libraryDetails;
    Button libraryPlay;
    int librarySort;
    bool sortDescending,centerSelection;
    const float MapHeight=90f,LevelHeight=40f,LevelPitch=45f,LevelStart=98f;
    float libraryLeft,libraryWidth,scrollVelocity;
    SmoothScrollRect libraryScroll;
    string detailSelection;
    SongEntry sortSelectionAtTop;
    LibraryArtwork libraryArtwork;
    Text preloadStatus;
    RectTransform lobbyHeader,lobbyMembers,lobbyQueue,lobbyChat,lobbyMemberCountIcon;
    Text lobbyMemberCount,lobbyStartNotice;
    Button lobbyAdd,lobbyCreate,lobbySkip,lobbyAuto,lobbySpectate,lobbyStart,lobbySend,lobbySettings;
    InputField lobbyChatInput;
    string lobbyRenderedRoom;
    float lobbyMembersHeight,lobbyQueueHeight,lobbyChatHeight;
    bool sendingLobbyChat;
    GameObject lobbyExitPrevious;
    string lobbyKickTarget,lobbyKickRoom;
    RectTransform lobbyKickPanel;
    GameObject lobbyKickPrevious;
    string lobbyKickFocusName;
    float lobbyKickScroll;
    RectTransform modTooltip;
    ModTooltip tooltipOwner;
    MultiPage renderedMultiPage;
    RectTransform roomsBody;
    Text multiStatus;
    Button publishRoom,roomFilterButton,connectionCancel;
    float multiplayerWidth,multiplayerHeight;
    string selectedRoom;
    int roomPasswordFilter;
    SymbolGraphic transportSymbol;
    NavStrip navStrip;
    float practiceDraftStart,practiceDraftEnd,practiceDraftSpeed;
    bool practiceDraftLoop;
    string practiceDraftBpm;
    bool practiceFromResults;
    float resultPracticeStart,resultPracticeEnd;
    bool resultPracticeHasSelection,resultPracticeComplete;
    PracticeRangeSelector resultPracticeSelector;
    Button resultsRetry;
    AudioSyncGuide syncGuide;
    Text youtubeMessage;
    Button youtubeImport;
    DamageVeil damage;

    /// <summary>
    /// The shadow is moved to first sibling so it draws beneath everything else in the parent, and
    /// CardShadow is not a raycast target so it never blocks clicks.
    /// </summary>
    void SoftShadow(Transform parent,float x,float y,float width,float height,float radius,float opacity,float blur)
    {
        var shadow=Rect("Soft drop shadow",parent,x,y,width,height); shadow.SetAsFirstSibling();
        // When the shadow matches the parent's size within 1 unit, it is stretched to fill the
        // parent and offset by -y. That way it follows the parent if the parent resizes, instead
        // of keeping a fixed size.
        if(Mathf.Abs(((RectTransform)parent).rect.width-width)<1f&&Mathf.Abs(((RectTransform)parent).rect.height-height)<1f)
        {
            shadow.anchorMin=Vector2.zero; shadow.anchorMax=Vector2.one; shadow.pivot=new Vector2(.5f,.5f); shadow.sizeDelta=Vector2.zero; shadow.anchoredPosition=new Vector2(0,-y);
        }
        var drawn=shadow.gameObject.AddComponent<CardShadow>(); drawn.radius=radius; drawn.blur=blur; drawn.color=new Color(0,0,0,opacity); drawn.raycastTarget=false;
    }
    public void AudioBrowser(string directory=null,bool image=false)
    {
        // Reopening the browser in the same mode does nothing. A browser in the other mode, or any
        // other popup, is replaced by the Drop below.
        if(popup&&popup.name==(image?"Image browser":"Audio browser")) return;
        // The start folder is the argument, else the last folder remembered for this mode, else
        // the Desktop. If that folder no longer exists, the user profile folder is used.
        imageBrowser=image; browserDirectory=directory ?? GamePrefs.GetString(image?"HopSlash.LastImageFolder":"HopSlash.LastAudioFolder",Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        if(!Directory.Exists(browserDirectory)) browserDirectory=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); browserSelection=null;
        Drop(popup); popup=Frame(image?"Image browser":"Audio browser"); Box(popup,0,58,W,H-58,new Color(.06f,.05f,.08f));
        Label(popup,image?"画像を選択":"音楽を選択",34,89,W-68,54,29,White,TextAnchor.MiddleLeft);
        browserPath=Input(popup,image?"フォルダー / 画像ファイルのパス":"フォルダー / 音声ファイルのパス",34,164,W-230,46); browserPath.text=browserDirectory;
        Button(popup,"開く",W-179,164,145,46,()=>BrowserOpenPath(browserPath.text),Teal,16);
        // Four quick-access folders whose order matches the labels array below. The last one is
        // the bundled Songs folder under the streaming assets path.
        var sources=new[]{Environment.GetFolderPath(Environment.SpecialFolder.Desktop),Environment.GetFolderPath(image?Environment.SpecialFolder.MyPictures:Environment.SpecialFolder.MyMusic),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads"),Path.Combine(Application.streamingAssetsPath,"Songs")};
        var labels=new[]{"デスクトップ",image?"ピクチャ":"ミュージック","ダウンロード","収録曲"};
        // Copying sources[i] into a local gives each lambda its own path. A lambda that captured
        // the shared loop variable i would read 4 when clicked and index past the array.
        for(int i=0;i<4;i++){var folder=sources[i];Button(popup,labels[i],34,248+i*62,193,47,()=>BrowserOpenPath(folder),Panel,15);}
        // At a drive root GetParent returns null, so the button stays in the current folder.
        Button(popup,"上のフォルダー",34,516,193,47,()=>BrowserOpenPath(Directory.GetParent(browserDirectory)?.FullName??browserDirectory),Panel,14);
        Label(popup,imageBrowser?"PNG / JPEG":"MP3 / WAV / OGG",35,H-167,197,32,12,Muted,TextAnchor.MiddleLeft);
        browserFilename=Label(popup,"ファイルを選んでください",252,H-151,W-294,39,17,White,TextAnchor.MiddleLeft);
        if(image)
        {
            // The preview takes 38% of the width left after the 285-unit sidebar, clamped to
            // 250–440. For W=1280 that is 995×.38=378.1, so listWidth=867.9 and the panel's right
            // edge sits at W-34.
            float previewWidth=Mathf.Clamp((W-285)*.38f,250,440),listWidth=W-34-previewWidth;
            var previewPanel=Box(popup,listWidth,242,previewWidth,H-421,new Color(.085f,.105f,.140f));previewPanel.name="Image preview panel";
            browserPreview=previewPanel.gameObject.AddComponent<FileImagePreview>();
            browserPreview.Initialize(Label(previewPanel.transform,"PREVIEW",20,12,previewWidth-40,30,12,Muted,TextAnchor.MiddleLeft),Label(previewPanel.transform,"画像をクリックしてプレビュー",20,H-491,previewWidth-40,45,13,Muted,TextAnchor.MiddleLeft),previewWidth,H-421);
        }
        else browserPreview=null;
        Button(popup,"キャンセル",34,H-78,193,51,()=>Drop(popup),Panel,16);
        // Confirming without a selection only shows a toast and leaves the browser open.
        Button(popup,image?"この画像を設定":"この曲を読み込む",W-300,H-81,266,54,()=>{if(string.IsNullOrEmpty(browserSelection)){Toast("ファイルを選んでください");return;}OpenBrowserSelection();},Teal,18);
        // The toolbar is raised above the new popup so it stays usable.
        PopulateBrowser();toolbar.SetAsLastSibling();
    }
    void BrowserOpenPath(string path)
    {
        // Strips whitespace and surrounding double quotes, so a quoted path pasted from elsewhere
        // still resolves.
        path=path.Trim().Trim('"');
        if(File.Exists(path))
        {
            // In image mode an existing file is not opened directly. The browser moves to its
            // folder and selects it so the preview shows first.
            if(imageBrowser){browserDirectory=Path.GetDirectoryName(Path.GetFullPath(path));browserPath.SetTextWithoutNotify(browserDirectory);PopulateBrowser( );SelectBrowserFile(path);return;}
            browserSelection=path;OpenBrowserSelection();return;
        }
        if(!Directory.Exists(path)){Toast("フォルダーまたはファイルが見つかりません");return;}
        // Moving to a folder clears the selection, the filename label and the preview, so a file
        // from the previous folder can't be confirmed.
        browserDirectory=Path.GetFullPath(path);browserSelection=null;browserPath.SetTextWithoutNotify(browserDirectory);browserFilename.text="ファイルを選んでください";if(browserPreview)browserPreview.Clear();PopulateBrowser();
    }
    void PopulateBrowser()
    {
        // Drops the parent of the previous body before building a new one. On the first call
        // browserBody is null, so null is passed.
        Drop(browserBody?browserBody.parent as RectTransform:null);
        string[] folders,files;
        try
        {
            folders=Directory.GetDirectories(browserDirectory).OrderBy(Path.GetFileName).ToArray();
            // Extensions are compared after lower-casing, so ".PNG" and ".Mp3" match. Folders and
            // files are each sorted by name.
            files=Directory.GetFiles(browserDirectory).Where(p=>new[]{imageBrowser?new[]{".png",".jpg",".jpeg"}:new[]{".mp3",".wav",".ogg"}}[0].Contains(Path.GetExtension(p).ToLowerInvariant())).OrderBy(Path.GetFileName).ToArray();
        }
        catch(Exception){Toast("このフォルダーは読み取れません。別の場所を選んでください");return;}
        // In image mode the preview width plus a 16-unit gap is taken off. For W=1280:
        // 995-(378.1+16)=600.9.
        float listWidth=W-285-(imageBrowser?Mathf.Clamp((W-285)*.38f,250,440)+16:0);
        // There are at least two columns, one per 190 units. Tile width removes a 16-unit margin
        // and 12-unit gaps. For 600.9: 3 columns, (600.9-16-24)/3≈187 each.
        int columns=Mathf.Max(2,Mathf.FloorToInt(listWidth/190));float tileW=(listWidth-16-(columns-1)*12)/columns;
        // Image mode uses 66-unit folder rows and 154-unit file rows, while list mode uses 57 per
        // entry, each plus 20 padding. For 5 folders, 7 files and 3 columns: 2×66+3×154+20=614.
        float bodyHeight=imageBrowser?Mathf.Ceil(folders.Length/(float)columns)*66+Mathf.Ceil(files.Length/(float)columns)*154+20:(folders.Length+files.Length)*57+20;
        browserBody=ScrollArea(popup,251,242,listWidth,H-421,bodyHeight);float y=3;
        BrowserThumbnailGrid thumbnailGrid=null;
        if(imageBrowser){thumbnailGrid=browserBody.gameObject.AddComponent<BrowserThumbnailGrid>();thumbnailGrid.Initialize(browserBody);}
        int folderIndex=0;
        foreach(var folder in folders)
        {
            if(imageBrowser)
            {
                // The folder's index gives its column (index % columns) and its grid row (index /
                // columns).
                int h=folderIndex++;float tx=h%columns*(tileW+12),ty=3+h/columns*66;
                var folderButton=Button(browserBody,"▸  "+Path.GetFileName(folder),tx,ty,tileW,54,()=>BrowserOpenPath(folder),Panel,13);
                folderButton.name="Folder "+Path.GetFileName(folder);
            }
            else
            {
                var row=Button(browserBody,"",0,y,listWidth-10,51,()=>BrowserOpenPath(folder),new Color(.14f,.12f,.18f),18);
                Label(row.transform,"▸",15,0,28,51,21,Muted,TextAnchor.MiddleLeft);Label(row.transform,Path.GetFileName(folder),51,0,listWidth-82,51,16,White,TextAnchor.MiddleLeft);
                y+=57;
            }
        }
        // File tiles start below the last folder row, which may be only partly filled.
        if(imageBrowser)y=3+Mathf.Ceil(folders.Length/(float)columns)*66;
        int fileIndex=0;
        foreach(var file in files)
        {
            if(imageBrowser)
            {
                int i=fileIndex++;float tx=i%columns*(tileW+12),ty=y+i/columns*154;
                // Only the file matching browserSelection gets the highlight colour when the list
                // is rebuilt.
                var option=Button(browserBody,"",tx,ty,tileW,142,()=>SelectBrowserFile(file),file==browserSelection?new Color(.250f,.460f,.510f):Panel,18);
                // Tiles use the "Audio file " name prefix in both modes, because SelectBrowserFile
                // finds the options to recolour by that prefix.
                option.name="Audio file "+Path.GetFileName(file);
                var bounds=Rect("Thumbnail bounds",option.transform,9,9,tileW-18,99);
                var pendingLabel=Label(bounds,"PNG / JPEG",0,0,tileW-18,99,10,Muted,TextAnchor.MiddleCenter);
                // The thumbnail stretches over its bounds, and the AspectRatioFitter then fits it
                // inside while keeping the image's proportions.
                var image=Rect("Thumbnail",bounds,0,0,tileW-18,99);image.pivot=new Vector2(.5f,.5f);image.anchorMin=Vector2.zero;image.anchorMax=Vector2.one;image.sizeDelta=Vector2.zero;image.anchoredPosition=Vector2.zero;
                var raw=image.gameObject.AddComponent<RawImage>();raw.raycastTarget=false;
                image.gameObject.AddComponent<AspectRatioFitter>().aspectMode=AspectRatioFitter.AspectMode.FitInParent;
                Label(option.transform,Path.GetFileName(file),10,111,tileW-20,24,12,White,TextAnchor.MiddleLeft);
                // Registers the file with the grid together with the tile's top position and its
                // 142-unit height.
                thumbnailGrid.Add(file,raw,pendingLabel,ty,142);
            }
            else
            {
                var option=Button(browserBody,"",0,y,listWidth-10,51,()=>SelectBrowserFile(file),file==browserSelection?new Color(.38f,.22f,.35f):Panel,18);
                option.name="Audio file "+Path.GetFileName(file);
                Label(option.transform,imageBrowser?"◇":"♫",15,0,28,51,19,Teal,TextAnchor.MiddleLeft);Label(option.transform,Path.GetFileName(file),51,0,listWidth-82,51,16,White,TextAnchor.MiddleLeft);
                y+=57;
            }
        }
        // Shown only when the folder has neither subfolders nor matching files.
        if(folders.Length+files.Length==0)Label(browserBody,imageBrowser?"画像ファイルはありません":"音声ファイルはありません",18,20,listWidth-36,42,17,Muted,TextAnchor.MiddleLeft);
    }
    void SelectBrowserFile(string path)
    {
        // Matching is done by file name alone against button names, so the path's folder part
        // plays no role in the highlight.
        browserSelection=path;browserFilename.text=Path.GetFileName(path);
        foreach(var option in browserBody.GetComponentsInChildren<Button>())
            if(option.name.StartsWith("Audio file "))option.targetGraphic.color=option.name=="Audio file "+Path.GetFileName(path)?new Color(.38f,.22f,.35f):Panel;
        // The preview is only used in image mode, where browserPreview exists.
        if(imageBrowser&&browserPreview)browserPreview.Show(path);
    }
    void OpenBrowserSelection()
    {
        // The folder of the chosen file is remembered per mode, and AudioBrowser reads it back the
        // next time it opens without an argument.
        string file=browserSelection;GamePrefs.SetString(imageBrowser?"HopSlash.LastImageFolder":"HopSlash.LastAudioFolder",Path.GetDirectoryName(file));
        if(imageBrowser){Drop(popup);SetMapImage(file);return;}
        // On the Create screen keepCreateOptions is set, and the create flag is passed to the
        // import. The popup is dropped before the import starts.
        bool create=app.ScreenState==GameScreen.Create;keepCreateOptions=create;Drop(popup);app.ImportPath(file,create);
    }

    public void ChoosePlayerAvatar()
    {
        try
        {
            // A null result means nothing was picked, and nothing more happens.
            string selected=NativeImagePicker.Pick();
            if(selected!=null)
                LoadPlayerAvatar(selected);
        }
        catch(Exception error)
        {
            // Errors from the picker, or from starting the avatar load, are shown as a toast
            // instead of propagating.
            Toast(error.Message);
        }
    }
    /// <summary>
    /// Returns the Coroutine so a caller can yield on the load.
    /// </summary>
    internal Coroutine LoadPlayerAvatar(string path) { return StartCoroutine(ReadAvatar(path)); }
    public AvatarCropView EditPlayerAvatar(string path) { return EditPlayerAvatar(AvatarImage.Load(path)); }
    /// <summary>
    /// Replaces any open popup with a modal crop dialog. Focus is restored when the dialog closes
    /// by scrim click, cancel, save or the focus trap.
    /// </summary>
    AvatarCropView EditPlayerAvatar(Texture2D source)
    {
        try
        {
            Drop(popup);popup=Frame("Avatar crop dialog");
            var previousFocus=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
            var scrim=Box(popup,0,0,W,H,new Color(.008f,.02f,.035f,.82f));scrim.name="Avatar crop backdrop";
            scrim.raycastTarget=true;
            // The dialog is at most 680 wide with a 32-unit margin, and the preview at most 400
            // and no taller than H-330. For 1280×720: dialog 680, preview min(400,616,390)=390,
            // height 654.
            float dialogWidth=Mathf.Min(680,W-64),previewSize=Mathf.Min(400,dialogWidth-64,H-330),dialogHeight=previewSize+264;
            var panel=Box(popup,(W-dialogWidth)/2,(H-dialogHeight)/2,dialogWidth,dialogHeight,Panel).rectTransform;panel.name="Avatar crop panel";
            panel.GetComponent<Graphic>().raycastTarget=true;
            Label(panel,"アイコンを切り抜く",26,17,dialogWidth-52,38,26,White,TextAnchor.MiddleLeft);
            Label(panel,"ドラッグで位置を調整。ホイールかスライダーで拡大縮小",26,59,dialogWidth-52,36,14,Muted,TextAnchor.MiddleLeft);
            var previewFrame=Rect("Avatar crop preview",panel,(dialogWidth-previewSize)/2,104,previewSize,previewSize);
            var crop=previewFrame.gameObject.AddComponent<RawImage>();crop.color=Color.white;crop.raycastTarget=true;
            // source is cleared once the view holds it, so the catch below doesn't destroy a
            // texture the view now uses.
            var view=previewFrame.gameObject.AddComponent<AvatarCropView>();view.Initialize(source);source=null;
            var precisionGuide=Rect("Avatar crop square guide",previewFrame,0,0,previewSize,previewSize).gameObject.AddComponent<AvatarCropGuide>();
            precisionGuide.raycastTarget=false;
            Label(panel,"倍率",26,previewSize+126,56,25,14,Muted,TextAnchor.MiddleLeft);
            var zoomValue=Label(panel,"1.00×",dialogWidth-101,previewSize+126,75,25,15,White,TextAnchor.MiddleRight);zoomValue.name="Avatar crop zoom value";
            // The slider runs from 1× to 6× and drives SetZoom. ZoomChanged writes back with
            // SetValueWithoutNotify, so wheel zooming moves the slider without calling SetZoom
            // again.
            var zoom=SliderControl(panel,"Avatar crop zoom",85,previewSize+125,dialogWidth-202,28,1,6,1,view.SetZoom);
            var sliderNavigation=new Navigation();sliderNavigation.mode=Navigation.Mode.Automatic;zoom.navigation=sliderNavigation;
            view.ZoomChanged+=value=>{zoom.SetValueWithoutNotify(value);zoomValue.text=value.ToString("0.00")+"×";};
            Label(panel,"矢印キーでも位置を調整できます。表示時は角丸になります",26,previewSize+163,dialogWidth-52,23,12,Muted,TextAnchor.MiddleLeft);
            // dismiss drops only this dialog and clears popup only if it still points here, so a
            // newer popup opened meanwhile is left alone.
            var dialog=popup;Action dismiss=()=>{if(dialog){Drop(dialog);if(popup==dialog)popup=null;}if(previousFocus&&EventSystem.current)EventSystem.current.SetSelectedGameObject(previousFocus);};
            scrim.gameObject.AddComponent<Button>().onClick.AddListener(()=>dismiss());
            Button(panel,"リセット",26,previewSize+207,116,39,view.ResetView,Panel,15).name="Avatar crop reset";
            Button(panel,"キャンセル",dialogWidth-302,previewSize+207,130,39,dismiss,Panel,15).name="Avatar crop cancel";
            Button(panel,"この範囲で保存",dialogWidth-160,previewSize+207,134,39,()=>{
                // The previous path is kept so a failed save or profile write restores it before
                // the error toast.
                string old=app.Multi.Profile.avatarPath;
                try
                {
                    string saved=AvatarImage.Save(view.Source,view.Crop);
                    app.Multi.Profile.avatarPath=saved;
                    app.Multi.Profile.Save();
                    var profile=root?root.Find("Multiplayer profile") as RectTransform:null;
                    // If the multiplayer profile panel is on screen, its avatar is rebuilt from
                    // the newly saved file.
                    if(profile){var oldAvatar=profile.Find("Rounded player avatar") as RectTransform;Drop(oldAvatar);Avatar(profile,saved,28,28,88);}
                    dismiss();
                }
                catch(Exception error){app.Multi.Profile.avatarPath=old;Toast(error.Message);}
            },Teal,15).name="Avatar crop save";
            panel.gameObject.AddComponent<ModalFocusTrap>().close=dismiss;
            // Toasts are raised above the dialog so save errors stay visible.
            toastRoot.SetAsLastSibling();
            FocusFirst(view);
            return view;
        }
        catch{if(source)Destroy(source);Drop(popup);throw;}
    }
    /// <summary>
    /// True while a popup or the settings screen is active in the hierarchy.
    /// </summary>
    internal bool HoldRetryOverlayOpen => popup&&popup.gameObject.activeInHierarchy||settingsRoot&&settingsRoot.gameObject.activeInHierarchy;
    void DrawHoldRetryGauge()
    {
        // The reference is cleared first, so in multiplayer runs it stays null and
        // SetHoldRetryProgress does nothing.
        holdRetryGauge=null;
        if(app.IsMultiplayerRun)return;
        var gauge=Rect("Hold R to retry",root,0,0,96,4);
        gauge.pivot=new Vector2(1,0);
        var safe=Screen.safeArea;
        // Anchors sit at the bottom-right of the safe area, turned into 0–1 fractions of the
        // screen. Max(1,…) avoids dividing by zero.
        gauge.anchorMin=gauge.anchorMax=new Vector2(safe.xMax/Mathf.Max(1,Screen.width),safe.yMin/Mathf.Max(1,Screen.height));
        // With pivot (1,0), the 96×4 bar ends 28 units left of and above that corner.
        gauge.anchoredPosition=new Vector2(-28,28);
        holdRetryGauge=gauge.gameObject.AddComponent<HoldRetryGauge>();
        holdRetryGauge.color=Color.white;holdRetryGauge.raycastTarget=false;
        SetHoldRetryProgress(app.HoldRetryProgress);
    }
    internal void SetHoldRetryProgress(float progress)
    {
        if(!holdRetryGauge)return;
        holdRetryGauge.Progress=progress;
        bool visible=progress>0;
        // The gauge is hidden at zero progress, and SetActive is called only when visibility
        // actually changes.
        if(holdRetryGauge.gameObject.activeSelf!=visible)holdRetryGauge.gameObject.SetActive(visible);
    }
    void RequestLibraryAction(SongEntry song,int difficulty)
    {
        // Any earlier queued action is cancelled, so only the latest request runs.
        if(pendingLibraryAction!=null)StopCoroutine(pendingLibraryAction);
        // While the selection is still loading, the action is deferred to a coroutine given the
        // song and difficulty. Otherwise it runs at once.
        if(!app.SelectionLoading)LibraryPrimaryAction();
        else pendingLibraryAction=StartCoroutine(CompleteLibraryAction(song,difficulty));
    }
}
}
