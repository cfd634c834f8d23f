/*
 * Builds the pause page, the mods modal and the options panel, and runs the per-frame upkeep of
 * the overlay UI. OpenSettings sets app.SettingsOpen, remembers in resumeAfterSettings whether a
 * run was playing, hides root and builds the tab column; RebuildSettings then refills the
 * scrolling content for settingTab and optionSearch. CloseSettings clears that state and either
 * resumes the run or redraws the menu. Update animates fades and readouts each frame, and on a
 * window resize it redraws the current screen and reopens whichever dialogs were open.
 */
using System.Collections.Generic; using System.Globalization; using System.Linq; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;
namespace HopSlash {
    public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// The 442-wide column is centred by cx=W/2-221, and the 602-wide subtitle at cx-80 shares that
    /// centre (221+80=301). Buttons stack at 82-pixel steps from 0.45·H.
    /// </summary>
    public void Pause() { Page("Pause",true); float cx=W/2-221;
 Label(root,app.IsMultiplayerRun?"MULTIPLAYER":"PAUSED",cx,H*0.23f,442,71,43,White,TextAnchor.MiddleCenter); Label(root,app.Selected.title,cx-80,H*0.23f+88,602,44,21,Muted,TextAnchor.MiddleCenter); if(app.IsMultiplayerRun)Label(root,"メニューを開いていても曲と譜面は進みます",cx-80,H*0.23f+136,602,32,16,Muted,TextAnchor.MiddleCenter);
 var buttons=new List<UnityEngine.UI.Button> {Button(root,"RESUME",cx,H*0.45f,442,66,app.Resume,Panel,23,false,false)};
 if(!app.IsMultiplayerRun)buttons.Add(Button(root,"RETRY",cx,H*.45f+82,442,66,app.StartRun,Panel,23,false,false));
 // RETRY is left out in multiplayer, so BACK TO MENU moves up one slot: offset 82 there, 164 in a
 // single-player run.
 buttons.Add(Button(root,"BACK TO MENU",cx,H*.45f+(app.IsMultiplayerRun?82:164),442,66,app.GoLibrary,Panel,23,false,false));
 foreach(var b in buttons)b.gameObject.AddComponent<HomeButtonTilt>().cursorTilt=false; }
    public void Results() { DrawResults(); }
    /// <summary>
    /// Pauses a running game first so play does not continue under the help contents.
    /// </summary>
    public void Tutorial() { if(app.Running)app.Pause(); HelpContents(); }
    /// <summary>
    /// Mods are laid out two per row at x=32+(i%2)·337 and y=111+(i/2)·91, so i=3 lands at
    /// (369,202). The handler uses the copy n rather than i so each closure keeps its own index.
    /// After a toggle the set is normalized and every button's highlight is reset from that
    /// normalized bitmask, so mods that Normalize turned off also lose their highlight. The header
    /// multiplier shows the same normalized set, while each button shows only its own mod's
    /// multiplier.
    /// </summary>
    void Mods(){Modal("Mods",out var p);Label(p,"MODS",32,25,400,50,31);var m=ModRules.From(app.Settings);var multiplier=Label(p,"コンボ加点  "+ModRules.Multiplier(m).ToString("0.00")+"×",390,28,296,45,23,null,TextAnchor.MiddleRight);var buttons=new Button[ModRules.All.Length];for(int i=0;i<ModRules.All.Length;i++){int n=i;float x=32+i%2*337,y=111+i/2*91;var mod=ModRules.All[i];bool on=ModRules.Has(m,mod);var b=Button(p,"",x,y,323,76,()=>{ModRules.Toggle(app.Settings,ModRules.All[n]);var toggled=ModRules.Normalize(ModRules.From(app.Settings));app.ApplySettings(true);multiplier.text="コンボ加点  "+ModRules.Multiplier(toggled).ToString("0.00")+"×";for(int j=0;j<buttons.Length;j++)buttons[j].GetComponent<ButtonPressMotion>().selected=(ModRules.All[j]&toggled)!=0;},Panel,18,false,false);buttons[i]=b;b.name="Mod "+ModRules.Names[i];b.GetComponent<ButtonPressMotion>().selected=on;Symbol(b.transform,ModRules.Icons[i],19,22,31);Label(b.transform,ModRules.Names[i],64,21,172,34,17,null,TextAnchor.MiddleLeft);Label(b.transform,ModRules.Multiplier(mod).ToString("0.00")+"×",242,21,63,34,14,Muted,TextAnchor.MiddleRight);}
Label(p,"AUTO PLAY は他のMODSと併用可能・スコアと記録は対象外",34,501,640,26,13,Muted);Button(p,"DONE",467,552,219,46,Play,Teal,18,false,false);}
    void Practice(){OpenPractice();}

    void Update()
    {
        // Sampled before any layout work so pointer-based checks below use this frame's position.
        UiFocusInput.SamplePointer();
        // A resolution change rebuilds the whole UI from scratch, so any open dialogs and their
        // state are captured first and restored afterwards.
        if (Screen.width!=screenWidth || Screen.height!=screenHeight)
        {
            var title=titleField?titleField.text:null; var artist=artistField?artistField.text:null;
            // OpenSettings returns early while SettingsOpen is set and overwrites
            // resumeAfterSettings from app.Running. So the flag is cleared before reopening, and
            // the saved resume choice is written back afterwards.
            bool settingsOpen = app.SettingsOpen, resumeSettings = resumeAfterSettings;
            bool practiceOpen = popup && popup.gameObject.activeSelf && popup.name=="Practice";
            bool updateOpen = popup && popup.gameObject.activeSelf && popup.name=="Game updates";
            // Null means the sync guide was not showing. Otherwise its offset and preview state
            // are carried into the reopened guide.
            float? syncOffset = syncGuide && syncGuide.isActiveAndEnabled ? syncGuide.OffsetMs : null;
            bool syncPreviewing = syncGuide && syncGuide.PreviewPlaying;
            // The toast layer is recreated because SetSize changes the canvas size. Failing draws
            // the HUD and then the failure overlay on top of it.
            SetSize(); Drop(toastRoot); toastRoot=Frame("Toast layer"); switch(app.ScreenState){case GameScreen.Home:Home();break;case GameScreen.Library:Library();break;case GameScreen.Create:DrawCreate(title??"",artist??"");break;case GameScreen.Loading:Loading();break;case GameScreen.Playing:Hud();break;case GameScreen.Failing:Hud();Failure();break;case GameScreen.Paused:Pause();break;case GameScreen.Results:Results();break;case GameScreen.Multiplayer:Multiplayer();break;}
            if(settingsOpen){app.SettingsOpen=false;OpenSettings();resumeAfterSettings=resumeSettings;}
            if(practiceOpen)DrawPractice();
            if(syncOffset.HasValue)OpenSyncGuide(syncOffset.Value,syncPreviewing);
            if(updateOpen)OpenUpdateDialog();
        }
        // Hovering the volume popover keeps pushing its deadline 1.6 s ahead. Alpha is
        // (deadline−now)·4 clamped to 0..1, so it fades out over the last 0.25 s; with 0.1 s left,
        // alpha is 0.4. It only catches clicks while alpha is above 0.1. The saber preview and hex
        // text follow the live colour every frame, so RGB slider drags show up without a rebuild.
        TickLibrary(); if(volumePopover){if(volumePopover.alpha>.1f&&RectTransformUtility.RectangleContainsScreenPoint((RectTransform)volumePopover.transform,app.PointerPosition))volumeUntil=Time.unscaledTime+1.6f;volumePopover.alpha=Mathf.Clamp01((volumeUntil-Time.unscaledTime)*4);volumePopover.blocksRaycasts=volumePopover.alpha>.1f;} if(saberPreview){saberPreview.color=app.Settings.SaberColor;if(saberPreview is NeonSurface surface)surface.accent=app.Settings.SaberColor.linear;} if(saberHex)saberHex.text="#"+UnityEngine.ColorUtility.ToHtmlStringRGB(app.Settings.SaberColor);
        if(transport)transport.text=app.Selected!=null?app.Selected.title+"   /   "+FormatTime(app.MenuMusic.clip?app.MenuMusic.time:0):"";
        // The symbol is only dirtied when it actually changes, which avoids rebuilding the graphic
        // every frame.
        if(transportSymbol){var state=app.MenuMusic.isPlaying?UiSymbol.Pause:UiSymbol.Play;if(transportSymbol.symbol!=state){transportSymbol.symbol=state;transportSymbol.SetAllDirty();}}
        // The UI pointer is shown during play only while it hovers the HUD pause button or a
        // visible volume popover.
        if(uiPointer){bool overPause=hudPause&&RectTransformUtility.RectangleContainsScreenPoint(hudPause,app.PointerPosition);bool overVolume=volumePopover&&volumePopover.blocksRaycasts&&RectTransformUtility.RectangleContainsScreenPoint((RectTransform)volumePopover.transform,app.PointerPosition);uiPointer.enabled=app.Running&&(overPause||overVolume);}
        // Opacity starts at 0.82 and fades over the final 0.18 s before judgeUntil; with 0.09 s
        // left it is 0.41.
        if(judgement){float a=.82f*Mathf.Clamp01((judgeUntil-Time.unscaledTime)/.18f);var c=judgement.color;c.a=a;judgement.color=c;}
        if(toastText&&Time.unscaledTime>toastUntil){ClearChildren(toastRoot);toastText=null;}
    }
    /// <summary>
    /// Truncates to whole seconds and clamps negatives to zero; minutes are unpadded and seconds
    /// are two digits, so 125.7 gives "2:05".
    /// </summary>
    public static string FormatTime(float sec){int v=Mathf.Max(0,Mathf.FloorToInt(sec));return v/60+":"+(v%60).ToString("00");}
    public void OpenSettings()
    {
        // Refuses to open twice or during the failure sequence. It records whether a run was
        // playing so CloseSettings can resume it, and closes any popup first.
        if(app.SettingsOpen||app.ScreenState==GameScreen.Failing)return; resumeAfterSettings=app.Running; if(app.Running)app.Pause(); Drop(popup);
        app.SettingsOpen=true; settingsRoot=Frame("Options"); if(root)root.gameObject.SetActive(false);
        var backdrop=Box(settingsRoot,0,0,W,H,Color.white);backdrop.name="Blurred stage background";backdrop.material=BackdropMaterial;
        Label(settingsRoot,"OPTIONS",34,LevelStart,300,59,34);
        // Every keystroke stores the query and rebuilds the content, which filters rows across all
        // categories.
        var searchInput=Input(settingsRoot,"設定を検索",32,186,283,46);searchInput.text=optionSearch;searchInput.onValueChanged.AddListener(v=>{optionSearch=v;RebuildSettings();});
        string[] names={"Appearance","Input","Audio","Stage","Display"};
        // Picking a tab clears the search with SetTextWithoutNotify, so the listener above does
        // not trigger a second rebuild.
        for(int i=0;i<5;i++){int tab=i;Button(settingsRoot,names[i].ToUpper(),32,263+i*58,283,48,()=>{settingTab=tab;optionSearch="";searchInput.SetTextWithoutNotify("");RebuildSettings();},Panel,17,false,false);}
        Button(settingsRoot,"GAME UPDATE",32,H-198,283,44,OpenUpdateDialog,Panel,14,false,false).name="Options update entry";
        Button(settingsRoot,"RESET DEFAULTS",32,H-140,283,48,ConfirmResetCategory,Panel,14,false,false);
        Button(settingsRoot,"‹  CLOSE",32,H-73,283,49,CloseSettings,Teal,18,false,false);
        Label(settingsRoot,"変更は自動で保存されます",354,H-65,W-392,35,12,Muted);
        RebuildSettings(); Top();
    }
    /// <summary>
    /// The category is captured when the modal opens, so RESET resets the tab that was showing at
    /// that moment.
    /// </summary>
    void ConfirmResetCategory() { int category=settingTab; string[] names={"APPEARANCE","INPUT","AUDIO","STAGE","DISPLAY"};
        Modal("Reset settings category",out var p);
        Label(p,names[category]+" をリセット",32,46,660,65,28,null,TextAnchor.MiddleLeft);
        Label(p,"このカテゴリの設定を初期値に戻します。",32,174,660,55,19,null,TextAnchor.MiddleLeft);
        Label(p,"ほかのカテゴリと MODS の設定は保持されます。",32,239,660,52,16,Muted,TextAnchor.MiddleLeft);
        Button(p,"CANCEL",32,535,214,55,()=>Drop(popup),Panel,17,false,false);
        // After resetting, the settings are applied, the modal is closed and the content is
        // rebuilt so the rows show the defaults.
        Button(p,"RESET",478,535,214,55,()=>{app.Settings.ResetCategory(category);app.ApplySettings(true);Drop(popup);RebuildSettings();Top();},Panel,17,false,false);
    }
    void RebuildSettings()
    {
        // The scroll position is kept only when both the tab and the query are unchanged; any
        // other rebuild starts at the top.
        string key=settingTab+"/"+optionSearch;float scroll=settingsKey==key&&settingsContent?settingsContent.anchoredPosition.y:0;settingsKey=key;
        string[] names={"APPEARANCE","INPUT","AUDIO","STAGE","DISPLAY"};
        // Tab buttons are matched by their name with the "Button " prefix removed, and only the
        // one equal to settingTab is highlighted.
        foreach(var b in settingsRoot.GetComponentsInChildren<Button>()){int index=System.Array.IndexOf(names,b.name.Replace("Button ",""));if(index>=0)b.GetComponent<ButtonPressMotion>().selected=index==settingTab;}
        // Dropping the content's parent removes the old scroll area before a new one is made. From
        // here y accumulates each row's height and drives both placement and the final content
        // size.
        Drop(settingsContent?settingsContent.parent as RectTransform:null); float contentWidth=W-409; settingsContent=ScrollArea(settingsRoot,359,105,contentWidth,H-212,1100); float rw=contentWidth-20; float y=0;var s=app.Settings; string[] titles={"ソードとノーツの色","操作とプレイ","音量と同期","背景とライティング","画面とパフォーマンス"};
        Label(settingsContent,optionSearch.Length>0?"SEARCH RESULTS":titles[settingTab],0,y,rw,48,28);y+=66;
        // These local helpers skip rows that ShowSetting filters out for the current tab or query,
        // and they advance y by reference only for the rows they draw.
        void HeadingIf(int category,string heading)=>Heading(category,heading,ref y);
        bool Show(int category,string label,string terms)=>ShowSetting(optionSearch,category,settingTab,label,terms);
        void Row(int category,string label,string terms,bool value,System.Action<bool> set,bool enabled,bool rebuild){if(Show(category,label,terms))SettingRow(label,terms,value,set,enabled,rebuild,rw,ref y);}
        void Choice(int category,string label,string[] options,int selected,System.Action<int> set,Color[] swatches){if(Show(category,label,string.Join(" ",options)))SettingChoice(label,options,selected,set,swatches,rw,ref y);}
        void FloatRow(int category,string label,string terms,float min,float max,float value,System.Action<float> set,System.Func<float,string> format){if(Show(category,label,terms))SettingFloatRow(label,terms,min,max,value,set,format,rw,ref y);}
        HeadingIf(0,"");
        if(Show(0,"ソード RGB カラープレビュー","RED GREEN BLUE")){
 var colorRow=Box(settingsContent,0,y,rw,85,new Color(.055f,.1f,.14f)).rectTransform;saberPreview=Rect("Saber colour preview",colorRow,17,16,53,53).gameObject.AddComponent<CircleGraphic>();saberPreview.color=s.SaberColor;saberPreview.raycastTarget=false;Label(colorRow,"SABER COLOR",87,14,rw-110,26,11,Muted);saberHex=Label(colorRow,"#"+ColorUtility.ToHtmlStringRGB(s.SaberColor),85,42,rw-108,29,23);y+=96;}
        // A custom saber colour passes -1 as the selection, so no preset is highlighted.
        Choice(0,"ソードのプリセット",new[]{"AMBER","GLACIER","ROSE"},s.customSaberColor?-1:s.palette,v=>{s.palette=v;s.customSaberColor=false;app.ApplySettings(true);RebuildSettings();},new Color[]{new Color(1f,.79f,.42f),new Color(.45f,.82f,1f),new Color(1f,.5f,.68f)});
        // The slider edits 0..1 while the readout shows 0–255, so 0.2 displays as 51.
        FloatRow(0,"ソード RED","RGB / 0–255",0,1,s.SaberColor.r,v=>ChangeSaberRgb(s,0,v),v=>Mathf.RoundToInt(v*255).ToString());
        FloatRow(0,"ソード GREEN","RGB / 0–255",0,1,s.SaberColor.g,v=>ChangeSaberRgb(s,1,v),v=>Mathf.RoundToInt(v*255).ToString());
        FloatRow(0,"ソード BLUE","RGB / 0–255",0,1,s.SaberColor.b,v=>ChangeSaberRgb(s,2,v),v=>Mathf.RoundToInt(v*255).ToString());
        HeadingIf(0,"");
        Choice(0,"ノーツの色",GameSettings.NoteColorNames,s.noteColor,v=>{s.noteColor=v;app.ApplySettings(true);RebuildSettings();},GameSettings.NoteColors);
        Row(0,"ノーツの輪郭を光らせる","ノーツの外側を発光させます",s.noteOutline,v=>{s.noteOutline=v;app.ApplySettings(true);RebuildSettings();},true,true);
        // RAINBOW is enabled only while the outline is on. That is why the outline toggle
        // rebuilds, so this row's enabled state refreshes.
        Row(0,"RAINBOW","ノーツごとに異なる単色の虹色を輪郭に割り当てます",s.noteOutlineRainbow,v=>{s.noteOutlineRainbow=v;app.ApplySettings(true);RebuildSettings();},s.noteOutline,false);
        HeadingIf(2,"");
        // Slider rows apply with false and never rebuild. A rebuild would destroy the slider that
        // is being dragged.
        FloatRow(2,"ゲーム全体の音量","音楽・切断音・メニューの全体音量",0,1,s.master,v=>{s.master=v;app.ApplySettings(false);},null);
        FloatRow(2,"プレイ中の音楽","メニューの音量から独立",0,1,s.music,v=>{s.music=v;app.ApplySettings(false);},null);
        FloatRow(2,"効果音","ノーツの切断音・操作音",0,1,s.effects,v=>{s.effects=v;app.ApplySettings(false);},null);
        // Writes back to the toolbar's menu-volume slider so both controls agree.
        FloatRow(2,"メニューの音楽","上部の音量と連動",0,1,s.menuVolume,v=>{s.menuVolume=v;app.ApplySettings(false);SyncMenuSlider();},null);
        Row(2,"別ウィンドウでは消音","",s.muteWhenUnfocused,v=>{s.muteWhenUnfocused=v;app.ApplySettings(true);RebuildSettings();},true,false);
        HeadingIf(2,"");
        Choice(2,"ノーツの切断音",GameSettings.CutSoundNames,s.hitSound,v=>{s.hitSound=v;app.ApplySettings(true);RebuildSettings();},null);
        HeadingIf(2,"");
        // The format "+0;-0;0" shows 12 as "+12 ms", -8 as "-8 ms" and zero as "0 ms".
        FloatRow(2,"音声とノーツの同期","プラスでノーツの到達を遅らせます",-250,250,s.offsetMs,v=>{s.offsetMs=v;app.ApplySettings(false);},v=>v.ToString("+0;-0;0")+" ms");
        if(Show(2,"音ズレ調整ガイド","同期 音声 ノーツ")){Button(settingsContent,"音ズレ調整ガイド",0,y,rw,49,()=>OpenSyncGuide(),Panel,17,false,false);y+=68;}
        HeadingIf(1,"");
        // The slider runs in hundredths, 10..1000, which is 0.10×..10.00×. A value of 153.4 rounds
        // to 153 and is stored as 1.53.
        FloatRow(1,"マウス感度","相対移動量に倍率を適用",10,1000,s.sensitivity*100f,v=>{s.sensitivity=Mathf.RoundToInt(v)/100f;app.ApplySettings(false);},v=>(Mathf.Round(v)/100).ToString("0.00")+"×");
        if(Show(1,"マウス感度","")) {
 // The lookup relies on SliderControl naming its object with the label plus " slider". Show uses
 // the same condition as the FloatRow above, so that slider exists whenever this block runs.
 var sensitivitySlider=settingsContent.GetComponentsInChildren<Slider>().First(x=>x.name=="マウス感度 slider");sensitivitySlider.wholeNumbers=true;
 var exact=Input(settingsContent,"感度を数値入力",0,y,rw-126,LevelHeight);exact.text=s.sensitivity.ToString("0.00",CultureInfo.InvariantCulture);exact.contentType=InputField.ContentType.DecimalNumber;
 sensitivitySlider.onValueChanged.AddListener(v=>exact.SetTextWithoutNotify((Mathf.Round(v)/100f).ToString("0.00",CultureInfo.InvariantCulture)));
 // Text is parsed with the invariant culture and clamped to the slider's range, so "2.5" sets 250.
 // Setting slider.value fires the FloatRow handler that stores sensitivity. Text that cannot be
 // parsed is replaced by the stored value.
 exact.onEndEdit.AddListener(t=>{if(float.TryParse(t,NumberStyles.Float,CultureInfo.InvariantCulture,out var value))sensitivitySlider.value=Mathf.Clamp(value*100f,10,1000);else exact.SetTextWithoutNotify(s.sensitivity.ToString("0.00",CultureInfo.InvariantCulture));});
 Button(settingsContent,"1.00×",rw-116,y,116,LevelHeight,()=>sensitivitySlider.value=100,Panel,14,false,false);y+=54;
        }
        HeadingIf(1,"");
        FloatRow(1,"光の軌跡","剣先に残る軌跡の長さ",.04f,.18f,s.trail,v=>{s.trail=v;app.ApplySettings(true);},v=>v.ToString("0.00")+" s");
        HeadingIf(1,"");
        FloatRow(1,"ノーツの接近時間","遠くから手前へ来るまで",1,5,s.approach,v=>{s.approach=v;app.ApplySettings(true);},v=>v.ToString("0.0")+" s");
        // This row is filed under category 4, so it appears on the Display tab even though it is
        // placed among the Input rows.
        FloatRow(4,"HUD の表示濃度","スコア・コンボ・精度",.65f,1f,s.hud,v=>{s.hud=v;app.ApplySettings(true);},null);
        HeadingIf(3,"");
        FloatRow(3,"光のにじみ","剣とネオンの周りの柔らかな光",0,1,s.bloom,v=>{s.bloom=v;app.ApplySettings(true);},null);
        FloatRow(3,"ライトの反応","切断ごとにレインボーに変化",0,3,s.environment,v=>{s.environment=v;app.ApplySettings(true);},v=>v.ToString("0.00")+"×");
        FloatRow(3,"背景の暗さ","ノーツの明るさは変わりません",.2f,.8f,s.backgroundDim,v=>{s.backgroundDim=v;app.ApplySettings(true);},null);
        HeadingIf(3,"");
        Choice(3,"背景ステージ",new[]{"GLACIER","OCEAN","SKY RUINS"},s.stage,v=>{s.stage=v;app.ApplySettings(true);RebuildSettings();},null);
        FloatRow(3,"破片と火花","切断時の粒子の量",0,1,s.particles,v=>{s.particles=v;app.ApplySettings(true);},null);
        Row(3,"動きを控えめに","背景の移動と点滅を弱くする",s.reducedMotion,v=>{s.reducedMotion=v;app.ApplySettings(true);},true,false);
        HeadingIf(4,"");
        FloatRow(4,"視野角","ノーツを届く範囲に配置",60,MapHeight,s.fov,v=>{s.fov=v;app.ApplySettings(true);},v=>v.ToString("0")+"°");
        Row(4,"フルスクリーン","ディスプレイ全体に広げる",s.fullscreen,v=>{s.fullscreen=v;app.ApplySettings(true);RebuildSettings();},true,false);
        HeadingIf(4,"");
        Row(4,"垂直同期","ディスプレイの更新に同期",s.vSync,v=>{s.vSync=v;app.ApplySettings(true);RebuildSettings();},true,false);
        // A stored fps that is not in rates gives index -1, so no option is highlighted. UNLIMITED
        // maps to -1.
        int[] rates={60,90,120,144,165,240,360,-1};Choice(4,"プレイ中のフレームレート上限",new[]{"60 FPS","90 FPS","120 FPS","144 FPS","165 FPS","240 FPS","360 FPS","UNLIMITED"},System.Array.IndexOf(rates,s.fps),v=>{s.fps=rates[v];app.ApplySettings(true);RebuildSettings();},null);
        HeadingIf(4,"");
        Choice(4,"描画品質",new[]{"LOW","BALANCED","HIGH"},s.quality,v=>{s.quality=v;app.ApplySettings(true);RebuildSettings();},null);
        // Content is at least as tall as the viewport (H−212), and the restored scroll is clamped
        // to what is still reachable. For example, with y=1500 and H=900 the height is 1515 and
        // the maximum scroll is 827.
        settingsContent.sizeDelta=new Vector2(contentWidth,Mathf.Max(H-212,y+15));settingsContent.anchoredPosition=new Vector2(0,Mathf.Clamp(scroll,0,settingsContent.sizeDelta.y-(H-212)));
    }
    /// <summary>
    /// SetValueWithoutNotify keeps the toolbar slider from firing its own change handler back into
    /// the settings.
    /// </summary>
    void SyncMenuSlider(){if(toolbar)foreach(var slider in toolbar.GetComponentsInChildren<Slider>())slider.SetValueWithoutNotify(app.Settings.menuVolume);}
    public void CloseSettings()
    {
        // The run resumes only if settings were opened while playing and the game is still paused.
        // Otherwise the hidden root is shown again and the menu is redrawn.
        bool resume=resumeAfterSettings && app.ScreenState==GameScreen.Paused; resumeAfterSettings=false; app.SettingsOpen=false; Drop(settingsRoot); app.ApplySettings(true);
        if(resume)app.Resume();
        else{if(root)root.gameObject.SetActive(true); if(app.ScreenState==GameScreen.Library)Library(); else Top();}
    }
    /// <summary>
    /// Places a title, a live value readout, a description line and a slider 70 pixels below the
    /// title. Every value change updates the readout before calling change.
    /// </summary>
    void SettingSlider(Transform p,string name,string desc,float x,float y,float w,float min,float max,float value,System.Action<float> change,System.Func<float,string> format)
    {
        Label(p,name,x,y,w-150,31,18);var number=Label(p,format(value),x+w-142,y,142,31,17,Teal,TextAnchor.MiddleRight);Label(p,desc,x,y+35,w,26,12,Muted);
        SliderControl(p,name,x,y+70,w,23,min,max,value,v=>{number.text=format(v);change(v);});
    }
    /// <summary>
    /// The transparent Image makes the whole strip clickable. The fill is stretched to its area by
    /// anchors so that Slider can size it. SetValueWithoutNotify keeps the initial value from
    /// firing change, and navigation is off so the slider does not react to navigation input.
    /// </summary>
    Slider SliderControl(Transform p,string name,float x,float y,float w,float h,float min,float max,float value,System.Action<float> change)
    {
        var area=Rect(name+" slider",p,x,y,w,h);area.gameObject.AddComponent<Image>().color=Color.clear;
        NeonPill(area,"Slider track",8,h*.5f-3,w-16,6,new Color(.17f,.23f,.29f),false);
        var fillArea=Rect("Fill area",area,8,h*.5f-3,w-16,6);var fill=NeonPill(fillArea,"Luminous fill",0,0,0,6,new Color(.02f,.74f,1f).linear,true);
        fill.rectTransform.anchorMin=Vector2.zero;fill.rectTransform.anchorMax=Vector2.one;fill.rectTransform.pivot=new Vector2(.5f,.5f);fill.rectTransform.anchoredPosition=Vector2.zero;fill.rectTransform.sizeDelta=Vector2.zero;
        var handleArea=Rect("Handle area",area,8,h*.5f,w-16,0);var handle=new GameObject("Round thumb",typeof(RectTransform),typeof(CircleGraphic)).GetComponent<CircleGraphic>();handle.transform.SetParent(handleArea,false);handle.color=White;handle.rectTransform.anchorMin=new Vector2(0,.5f);handle.rectTransform.anchorMax=new Vector2(0,.5f);handle.rectTransform.pivot=new Vector2(.5f,.5f);handle.rectTransform.anchoredPosition=Vector2.zero;handle.rectTransform.sizeDelta=new Vector2(13,13);
        area.gameObject.AddComponent<HoverFeedback>();var slider=area.gameObject.AddComponent<Slider>();slider.minValue=min;slider.maxValue=max;slider.direction=Slider.Direction.LeftToRight;slider.fillRect=fill.rectTransform;slider.handleRect=handle.rectTransform;slider.targetGraphic=handle;slider.SetValueWithoutNotify(value);slider.navigation=new Navigation{mode=Navigation.Mode.None};
        slider.onValueChanged.AddListener(v=>change(v));return slider;
    }
    /// <summary>
    /// The ON/OFF state lives in the captured local on. Each click flips it, updates the text and
    /// colour, and then passes the new value to change.
    /// </summary>
    void SettingToggle(Transform p,string name,string desc,float x,float y,float w,bool current,System.Action<bool> change)
    {
        Label(p,name,x,y,w-112,34,18);Label(p,desc,x,y+42,w-115,31,12,Muted);bool on=current;
        var b=Button(p,on?"ON":"OFF",x+w-91,y+7,91,45,null,on?Teal:new Color(.1f,.16f,.2f),15,false,false);var txt=b.GetComponentInChildren<Text>();
        b.onClick.AddListener(()=>{on=!on;txt.text=on?"ON":"OFF";b.targetGraphic.color=on?Teal:new Color(.1f,.16f,.2f);change(on);});
    }
}
}
