/*
 * Builds the toolbar navigation buttons, the practice A–B setup dialog and the results page. A
 * practice dialog opens through OpenPractice or OpenPracticeSelection, which fill the
 * practiceDraft* fields; DrawPractice then builds the dialog from those fields, and PracticeSetup
 * commits them. The results page keeps its graph selection in the resultPractice* fields across
 * redraws, and its "practice the miss range" button hands that selection to OpenPracticeSelection.
 * The static PracticeTime and TryPracticeTime convert seconds to and from the text shown in the
 * time boxes.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash {
public partial class GameUI:MonoBehaviour {
 /// <summary>
 /// The text label is made fully transparent and paired with an icon in a NavMorph registered on
 /// navStrip. HOME and OPTION get fixed object names and every other title gets "Nav " plus the
 /// title.
 /// </summary>
 void NavigationButton(string title,UiSymbol symbol,float x,Action action,bool selected){var button=Button(toolbar,title,x,13,62,39,action,Panel,18,false,false);button.name=title=="HOME"?"Button Home":"Nav "+title;if(title=="OPTION")button.name="Button OPTION";
  var label=button.GetComponentInChildren<Text>();label.fontStyle=FontStyle.Normal;var icon=Symbol(button.transform,symbol,19,7,25);var morph=button.gameObject.AddComponent<NavMorph>();morph.icon=icon;morph.label=label;label.color=new Color(1,1,1,0);button.GetComponent<ButtonPressMotion>().selected=selected;navStrip.items.Add(morph);}
 /// <summary>
 /// Does nothing without chart analysis or during a multiplayer run or match. A given position is
 /// rounded to 0.1 s and opens a window from 5 s before it to 10 s after it, with the loop forced
 /// on. For example, 42.37 becomes 42.4, giving 37.4–52.4 before clamping to the song. Without a
 /// position, the app's stored practice range and loop setting are used.
 /// </summary>
 public void OpenPractice(float? position=null){if(app.Selected?.analysis==null||app.IsMultiplayerRun||app.Multi.Match!=null)return;
  if(position.HasValue)position=Mathf.Round(position.Value*10)/10;
  // Remembered so that DrawPractice shows the miss graph only when the dialog was opened from the
  // results page.
  practiceFromResults=app.ScreenState==GameScreen.Results;
  practiceDraftStart=position.HasValue?Mathf.Max(0,position.Value-5):app.PracticeStart;practiceDraftEnd=position.HasValue?position.Value+10:app.PracticeEnd;PracticeRange.Clamp(app.PlaybackEnd,ref practiceDraftStart,ref practiceDraftEnd);practiceGraphComplete=practiceGraphHasSelection=true;practiceDraftSpeed=app.PlaybackSpeed;practiceDraftLoop=position.HasValue||app.PracticeLoop;practiceDraftBpm=app.Selected.bpmOverride.ToString("0.##",CultureInfo.InvariantCulture);
  DrawPractice();}
 public void OpenPracticeSelection(float start,float end,bool complete=true,bool hasSelection=true){
  if(app.Selected?.analysis==null||app.IsMultiplayerRun||app.Multi.Match!=null)return;
  practiceFromResults=app.ScreenState==GameScreen.Results;
  // A finished selection, or no selection at all, is normalised as a range. A half-made selection,
  // where only point A is set, collapses both ends onto that single point clamped to
  // 0..PlaybackEnd.
  if(complete||!hasSelection)PracticeRangeSelector.Normalize(app.PlaybackEnd,ref start,ref end);else start=end=Mathf.Clamp(start,0,app.PlaybackEnd);
  practiceDraftStart=start;practiceDraftEnd=end;practiceGraphComplete=complete;practiceGraphHasSelection=hasSelection;practiceDraftLoop=true;practiceDraftSpeed=app.PlaybackSpeed;practiceDraftBpm=app.Selected.bpmOverride.ToString("0.##",CultureInfo.InvariantCulture);
  DrawPractice();}
 /// <summary>
 /// Rebuilds the whole modal from the draft fields on every call. The loop toggle relies on this,
 /// so all state must live in fields and not in the controls.
 /// </summary>
 void DrawPractice(){RectTransform panel;Modal("Practice",out panel);Label(panel,"PRACTICE",32,21,660,49,30,White,TextAnchor.MiddleLeft);Label(panel,app.Selected.title,34,75,650,29,16,Muted,TextAnchor.MiddleLeft);
  // These are declared before any control exists because the lambdas below capture them. The graph
  // callback uses the time boxes, and each slider callback uses the other slider.
  Text range=null;Slider startSlider=null,endSlider=null;InputField startTime=null,endTime=null;PracticeRangeSelector graph=null;
  if(practiceFromResults){
   var graphPanel=Box(panel,32,112,660,100,new Color(.046f,.086f,.12f));Label(graphPanel.transform,"MISS TIMELINE",12,3,636,20,10,Muted,TextAnchor.MiddleLeft);
   var graphImage=Rect("Practice miss graph",graphPanel.transform,12,25,636,60).gameObject.AddComponent<ResultPrecisionGraphic>();graphImage.samples=app.CutSamples.ToArray();graphImage.duration=app.PlaybackEnd;
   // Dragging on the graph writes the drafts and the two time boxes and marks the selection as
   // present.
   graph=graphImage.gameObject.AddComponent<PracticeRangeSelector>();graph.Initialize(app.PlaybackEnd,practiceDraftStart,practiceDraftEnd,practiceGraphComplete,displayFont,practiceGraphHasSelection);graph.changed=(start,end,complete)=>{practiceDraftStart=start;practiceDraftEnd=end;practiceGraphComplete=complete;practiceGraphHasSelection=true;startTime.text=PracticeTime(start);endTime.text=PracticeTime(end);};
   Label(graphPanel.transform,"0:00",12,82,100,18,10,Muted,TextAnchor.MiddleLeft);Label(graphPanel.transform,PracticeTime(app.PlaybackEnd),548,82,100,18,10,Muted,TextAnchor.MiddleRight);
   Label(panel,"2点を選択 / 端をドラッグ   ·   ← →：1秒   Enter：A/B切替",32,216,660,22,12,Muted,TextAnchor.MiddleLeft);}
  // With the graph shown, every row below it moves down; the start row moves from 173 to 274.
  float startY=practiceFromResults?274:173,endY=startY+46;
  range=Label(panel,"",32,practiceFromResults?240:118,660,32,practiceFromResults?19:21,Mint,TextAnchor.MiddleLeft);
  // The length is end minus start to one decimal place. For example, 37.4 to 52.4 shows 15.0秒.
  Action updateRange=()=>range.text="A "+PracticeTime(practiceDraftStart)+"   →   B "+PracticeTime(practiceDraftEnd)+"   ·   "+(practiceDraftEnd-practiceDraftStart).ToString("0.0")+"秒";updateRange();
  // A stays between 0 and PlaybackEnd−1 and always at least 1 s before B. Moving A to 19.5 while B
  // is at 20 pushes B to 20.5, capped at the song end. The +1 s button stops at B−1.
  Label(panel,"開始 A",32,startY,112,31,15,Mint,TextAnchor.MiddleLeft);startTime=Input(panel,"Practice A time",149,startY-2,100,35);startTime.characterLimit=12;startTime.textComponent.fontSize=14;((Text)startTime.placeholder).text="0:00.0";startSlider=SliderControl(panel,"Practice start",264,startY+2,285,27,0,Mathf.Max(0,app.PlaybackEnd-1),practiceDraftStart,v=>{practiceDraftStart=v;updateRange();startTime.text=PracticeTime(v);if(practiceDraftEnd<v+1){practiceDraftEnd=Mathf.Min(app.PlaybackEnd,v+1);endSlider.value=practiceDraftEnd;endTime.text=PracticeTime(practiceDraftEnd);}});Button(panel,"−1 s",563,startY-2,59,35,()=>startSlider.value=Mathf.Max(0,startSlider.value-1),Panel,12);Button(panel,"+1 s",631,startY-2,59,35,()=>startSlider.value=Mathf.Min(startSlider.value+1,practiceDraftEnd-1),Panel,12);
  // This mirrors the start row: B stays at least 1 s after A. Dropping B below A+1 pulls A down to
  // B−1, but never below 0.
  Label(panel,"終了 B",32,endY,112,31,15,Gold,TextAnchor.MiddleLeft);endTime=Input(panel,"Practice B time",149,endY-2,100,35);endTime.characterLimit=12;endTime.textComponent.fontSize=14;((Text)endTime.placeholder).text="0:00.0";endSlider=SliderControl(panel,"Practice end",264,endY+2,285,27,Mathf.Min(1,app.PlaybackEnd),app.PlaybackEnd,practiceDraftEnd,v=>{practiceDraftEnd=v;updateRange();endTime.text=PracticeTime(v);if(practiceDraftStart>v-1){practiceDraftStart=Mathf.Max(0,v-1);startSlider.value=practiceDraftStart;startTime.text=PracticeTime(practiceDraftStart);}});Button(panel,"−1 s",563,endY-2,59,35,()=>endSlider.value=Mathf.Max(endSlider.value-1,practiceDraftStart+1),Panel,12);Button(panel,"+1 s",631,endY-2,59,35,()=>endSlider.value=Mathf.Min(app.PlaybackEnd,endSlider.value+1),Panel,12);
  // Text that cannot be parsed falls back to the current A. The value is clamped to B−1 and goes
  // through the slider, so its callback updates the drafts and labels.
  startTime.onEndEdit.AddListener(t=>{if(!TryPracticeTime(t,out float value))value=practiceDraftStart;startSlider.value=Mathf.Clamp(value,startSlider.minValue,practiceDraftEnd-1);});
  endTime.onEndEdit.AddListener(t=>{if(!TryPracticeTime(t,out float value))value=practiceDraftEnd;endSlider.value=Mathf.Clamp(value,practiceDraftStart+1,endSlider.maxValue);});
  updateRange();
  float loopY=practiceFromResults?367:279;float speedY=practiceFromResults?428:355,bpmY=practiceFromResults?467:401;float footerY=practiceFromResults?558:543,footerH=practiceFromResults?47:53;
  Label(panel,"区間ループ",32,loopY,300,32,17,White,TextAnchor.MiddleLeft);
  // Toggling flips the draft and redraws the dialog, so the button text and highlight come from
  // the new build.
  var loop=Button(panel,practiceDraftLoop?"ON":"OFF",580,loopY-3,110,39,null,Panel,15);loop.name="Practice loop toggle";loop.GetComponent<ButtonPressMotion>().selected=practiceDraftLoop;loop.onClick.AddListener(()=>{practiceDraftLoop=!practiceDraftLoop;DrawPractice();});
  Label(panel,"ON：Bで曲を止め、カウントダウン後にAへ戻ります",32,practiceFromResults?401:317,660,25,13,Muted);
  Label(panel,"再生速度",32,speedY,130,31,16,White,TextAnchor.MiddleLeft);var speedLabel=Label(panel,practiceDraftSpeed.ToString("0.00")+"×",588,speedY-2,101,32,18,Teal,TextAnchor.MiddleRight);
  // Playback speed is limited to 0.6×–1.2× and shown to two decimals.
  SliderControl(panel,"Practice speed",175,speedY+2,391,27,.6f,1.2f,practiceDraftSpeed,v=>{practiceDraftSpeed=v;speedLabel.text=v.ToString("0.00")+"×";});
  // The BPM text is kept raw as typed. It is checked only when the dialog is confirmed.
  Label(panel,"BPM  /  0 = AUTO",32,bpmY+7,213,29,12,Muted,TextAnchor.MiddleLeft);var bpm=Input(panel,"BPM",259,bpmY,153,42);bpm.contentType=InputField.ContentType.DecimalNumber;bpm.text=practiceDraftBpm;bpm.onValueChanged.AddListener(text=>practiceDraftBpm=text);
  // PracticeSetup carries the dialog's commands. Resetting also turns off the loop and returns to
  // normal speed, but the BPM draft is kept.
  var setup=new PracticeSetup{ui=this,loop=loop,speed=speedLabel};
  Button(panel,"全曲に戻す",467,bpmY,223,42,setup.ResetDraft,Panel,15);
  Label(panel,"ループ・途中開始・速度変更はスコア／履歴の記録対象外です",32,practiceFromResults?515:467,660,29,13,Muted);
  var cancel=Button(panel,"CANCEL",32,footerY,164,footerH,setup.Cancel,Panel,17);
  // Apply and start both commit the drafts through PracticeSetup.Confirm, which refuses an
  // unfinished A–B selection or a bad BPM and keeps the dialog open for them; the run is started
  // only after the dialog closes.
  Button(panel,"適用",209,footerY,166,footerH,setup.Save,Panel,17);
  Button(panel,"練習を開始",389,footerY,301,footerH,setup.Play,Teal,19);
  // Escape or a close through the focus trap acts like CANCEL. Initial keyboard focus goes to
  // CANCEL.
  popup.gameObject.AddComponent<ModalFocusTrap>().close=setup.Cancel;ConfigureTrainingFocus(panel);EventSystem.current?.SetSelectedGameObject(cancel.gameObject);}
 /// <summary>
 /// The tenths digit is the fractional part times ten, floored. The +.001 absorbs float error: 12.3
 /// stored as 12.2999997 gives 2.999997+.001, which floors to 3, not 2.
 /// </summary>
 public static string PracticeTime(float seconds)=>FormatTime(seconds)+"."+Mathf.FloorToInt(Mathf.Repeat(seconds,1)*10+.001f);
 /// <summary>
 /// Accepts plain seconds ("75.5") or minutes:seconds ("1:15.5" → 75.5). Blank text fails with 0.
 /// Negative, NaN and infinite values are rejected.
 /// </summary>
 public static bool TryPracticeTime(string text,out float seconds){seconds=0;if(string.IsNullOrWhiteSpace(text))return false;var parts=text.Trim().Split(':');if(parts.Length==1)return float.TryParse(parts[0],NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite|NumberStyles.Float,CultureInfo.InvariantCulture,out seconds)&&seconds>=0&&!float.IsNaN(seconds)&&!float.IsInfinity(seconds);
  // Minutes must be bare digits, since NumberStyles.None allows no sign or inner spaces, and
  // seconds must lie in [0, 60). A third field such as "1:02:03" is rejected.
  if(parts.Length!=2||!int.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out int minutes)||minutes<0||!float.TryParse(parts[1],NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite|NumberStyles.Float,CultureInfo.InvariantCulture,out float rest)||rest<0||rest>=60||float.IsNaN(rest)||float.IsInfinity(rest))return false;
  seconds=minutes*60f+rest;return !float.IsInfinity(seconds);}
 /// <summary>
 /// Links every interactable control in hierarchy order into a ring, so the last one wraps back to
 /// the first. With 3 controls, index 0's previous is (0+3−1)%3 = 2.
 /// </summary>
 void ConfigureTrainingFocus(RectTransform panel){var selectables=panel.GetComponentsInChildren<Selectable>().Where(s=>s.interactable).ToArray();for(int i=0;i<selectables.Length;i++){var previous=selectables[(i+selectables.Length-1)%selectables.Length];var next=selectables[(i+1)%selectables.Length];
    // Only buttons get left/right neighbours. Sliders, which have none, keep Unity's behaviour of
    // using the left and right keys to change their value.
    selectables[i].navigation=new Navigation{mode=Navigation.Mode.Explicit,selectOnUp=previous,selectOnDown=next,selectOnLeft=selectables[i] is Button?previous:null,selectOnRight=selectables[i] is Button?next:null};}}
 string LoopCaption()=>"LOOP  "+PracticeTime(app.LoopStart)+" – "+PracticeTime(app.LoopEnd)+"   /   "+app.PracticeIteration+"回目";
 /// <summary>
 /// The implicit bool checks skip HUD texts that are missing or already destroyed.
 /// </summary>
 public void ResetPracticeHud(){if(judgement)judgement.text="";if(practiceLoopStatus)practiceLoopStatus.text=LoopCaption();}
 /// <summary>
 /// Uses the graph selection kept on the results page if there is one. Otherwise it opens with the
 /// whole song and no selection, which makes OpenPracticeSelection normalise 0..PlaybackEnd.
 /// </summary>
 void PracticeNearMiss(){if(resultPracticeHasSelection)OpenPracticeSelection(resultPracticeStart,resultPracticeEnd,resultPracticeComplete);else OpenPracticeSelection(0,app.PlaybackEnd,false,false);}
 /// <summary>
 /// Works only while the results page is up and its retry button is active and clickable. It then
 /// acts exactly like a click.
 /// </summary>
 internal bool TryRetryResults(){if(!root||root.name!="Results"||!resultsRetry||!resultsRetry.IsActive()||!resultsRetry.IsInteractable())return false;resultsRetry.onClick.Invoke();return true;}
 void DrawResults(){
  // True on the first draw of the results page and false on redraws. The selection reset and the
  // score count-up happen only on entry, so a redraw keeps the user's graph range.
  bool entered=!root||root.name!="Results";
  Page("Results",true);Footer(app.GoLibrary);
  if(entered){resultPracticeHasSelection=false;resultPracticeComplete=false;}
  // A failed run overrides the rank colour. Any rank not listed, below C, is orange.
  Color outcome=app.Failed?new Color(1,.27f,.38f):app.Rank=="SS"?Gold:app.Rank=="S"?new Color(.76f,.5f,1):app.Rank=="A"?new Color(.16f,.94f,.92f):app.Rank=="B"?new Color(.25f,.7f,1):app.Rank=="C"?new Color(.42f,1,.56f):new Color(1,.58f,.25f);
  var banner=ResultBox(root,36,86,W-72,146,new Color(.075f,.14f,.18f)).rectTransform;
  if(CoverArt.Get(app.Selected.imagePath))AddCover(banner,app.Selected.imagePath).overlayRim=true;
  // The cover banner and its title are one finished object. The corner status is secondary
  // and sits above the cover rather than forming a second panel floating in the SPLIT.
  Label(banner,app.Failed?"STAGE FAILED":ModRules.Has(app.RunMods,PlayMods.AutoPlay)?"AUTO PLAY":app.IsPractice?"PRACTICE SESSION":"STAGE COMPLETE",25,14,W-132,24,12,outcome,TextAnchor.MiddleRight).name="Result stage status";
  Label(banner,app.Selected.title,23,47,W-380,54,33,White);Label(banner,app.Selected.artist,26,105,W-390,27,15,Muted);
  var badge=Box(banner,W-330,48,232,53,Color.Lerp(Panel,DifficultyColors[app.Difficulty],.4f));if(badge is NeonSurface badgeSurface){badgeSurface.passive=false;badgeSurface.accent=DifficultyColors[app.Difficulty].linear;badgeSurface.emphasis=.3f;badgeSurface.hover=1;}Label(badge.transform,ChartGenerator.Names[app.Difficulty],15,0,202,53,18,White,TextAnchor.MiddleCenter);
  // The rank card takes 28.5% of the width, clamped to 288–455, and the score column fills the
  // rest. With W=1280, rankW is 364.8, scoreX is 420.8 and scoreW is 823.2.
  float top=252,rankW=Mathf.Clamp(W*.285f,288,455),stackH=H-351,scoreX=36+rankW+20,scoreW=W-scoreX-36;
  var rank=ResultBox(root,36,top,rankW,stackH,new Color(.068f,.145f,.175f)).rectTransform;
  // A fixed backplate prevents large SS glyphs from influencing the title block layout.
  float badgeW=Mathf.Min(rankW-24,stackH*.66f);var crest=Rect("Rank insignia",rank,12,46,rankW-24,badgeW).gameObject.AddComponent<ResultCrest>();crest.color=outcome;crest.raycastTarget=false;
  Label(rank,app.Failed?"RESULT":"PERFORMANCE RANK",20,15,rankW-40,30,14,Muted,TextAnchor.MiddleCenter);
  // The font size follows the crest size: 39% of badgeW for a rank letter and 12% for the longer
  // "FAILED". A badgeW of 200 gives 78.
  var letter=Label(rank,app.Failed?"FAILED":app.Rank,20,46,rankW-40,badgeW,Mathf.RoundToInt(badgeW*(app.Failed?.12f:.39f)),White,TextAnchor.MiddleCenter);letter.name="Result outcome";letter.font=Resources.Load<Font>("Fonts/Manrope");letter.fontStyle=FontStyle.Bold;letter.gameObject.AddComponent<GlyphCenter>();letter.gameObject.AddComponent<RankLetterTint>().accent=outcome;
  // Priority is failed, then auto play, then practice. A full combo also needs at least one hit,
  // so a chart with zero notes reads CLEAR.
  string outcomeText=app.Failed?"TRY AGAIN":ModRules.Has(app.RunMods,PlayMods.AutoPlay)?"AUTO PLAY":app.IsPractice?"PRACTICE":(app.Misses==0&&app.Hits>0?"FULL COMBO":"CLEAR");
  Label(rank,outcomeText,24,stackH-142,rankW-48,49,27,outcome,TextAnchor.MiddleCenter);
  Label(rank,app.NewBest?"NEW PERSONAL BEST":app.Failed?"次の一振りへ。":app.Misses==0?"すべてのノーツを切断":"おつかれさまでした",24,stackH-86,rankW-48,LevelHeight,14,White,TextAnchor.MiddleCenter);
  var score=ResultBox(root,scoreX,top,scoreW,177,new Color(.1f,.18f,.225f)).rectTransform;
  Label(score,"TOTAL SCORE",28,16,scoreW-56,26,16,new Color(.57f,.83f,.9f));var value=Label(score,app.Score.ToString("N0"),27,32,scoreW-54,113,76);
  value.resizeTextForBestFit=true;value.resizeTextMinSize=30;value.resizeTextMaxSize=76;value.horizontalOverflow=HorizontalWrapMode.Wrap;value.verticalOverflow=VerticalWrapMode.Truncate;
  // The count-up is skipped on redraws and when reduced motion is on.
  if(entered&&!app.Settings.reducedMotion)value.gameObject.AddComponent<ResultCountUp>().Begin(app.Score);
  // Failed, practice and auto-play runs are marked as not recorded. Otherwise the signed
  // difference from the previous best is shown, for example +12,345 or ±0. "FIRST RECORD" appears
  // only when there is no previous best and the run is a new best.
  string outcomeScoreText=app.Failed||app.IsPractice||ModRules.Has(app.RunMods,PlayMods.AutoPlay)?"記録対象外":app.PreviousBest!=null?(app.Score-app.PreviousBest.Value).ToString("+0,0;-0,0;±0")+"  PERSONAL BEST":app.NewBest?"FIRST RECORD":"";Label(score,outcomeScoreText,28,134,scoreW-56,28,17,app.NewBest?outcome:Muted,TextAnchor.MiddleRight);
  // Three metric boxes share the score column with 12 px gaps, so each one is (scoreW−24)/3 wide.
  float metricY=top+191,metricW=(scoreW-24)/3;ResultMetric(scoreX,metricY,metricW,"ACCURACY",app.Accuracy.ToString("F2")+"%",outcome,UiSymbol.Accuracy);ResultMetric(scoreX+metricW+12,metricY,metricW,"MAX COMBO",app.MaxCombo.ToString("N0")+"×",White,UiSymbol.Chain);ResultMetric(scoreX+(metricW+12)*2,metricY,metricW,"NOTES CUT",app.Hits.ToString("N0")+" / "+app.Chart.Count.ToString("N0"),White,UiSymbol.Sword);
  // The judgement ribbon keeps one common top edge. Hit detail below stretches to the same
  // lower edge as the left card, giving the SPLIT grid a calm bottom boundary as well.
  float breakdownY=metricY+LevelStart,hitTop=top+stackH,hitY=metricY+176,hitH=hitTop-hitY;
  var breakdown=ResultBox(root,scoreX,breakdownY,scoreW,64,new Color(.063f,.12f,.165f)).rectTransform;
  var results=new[]{"PERFECT","GOOD","MISS"};var counts=new[]{app.Perfects,app.Good,app.Misses};var colours=new[]{White,GoodColor,new Color(1,.42f,.53f)};
  // Each judgement takes a third of the width, with a thin divider before the second and third.
  // The name fills the left 48% and the count is right-aligned in the rest. Only PERFECT gets the
  // rainbow effect.
  for(int i=0;i<3;i++){float width=scoreW/3,offsetBreakdown=i*width;if(i>0)Box(breakdown,offsetBreakdown,16,1,32,new Color(.4f,.72f,.8f,.65f));var label=Label(breakdown,results[i],offsetBreakdown+20,0,width*.48f-20,64,24,colours[i],TextAnchor.MiddleLeft);if(i==0)label.gameObject.AddComponent<JudgementTextEffect>().rainbow=true;Label(breakdown,counts[i].ToString("N0"),offsetBreakdown+width*.48f,0,width*.52f-16,64,27,White,TextAnchor.MiddleRight);}
  // The height runs from 176 below the metrics down to the bottom of the rank card.
  var result=ResultBox(root,scoreX,hitY,scoreW,hitH,new Color(.065f,.115f,.15f)).rectTransform;
  // Multiplayer has one result panel: server placement and the same score figures. A second
  // miss-graph/metadata panel competes with Retry and serves the single-player recovery flow.
  if(app.IsMultiplayerRun)DrawMultiplayerResults(result,scoreW,hitH);else{
   Label(result,"CUT PRECISION",20,10,scoreW-40,24,11,Muted);
   var graph=Rect("Cut position distribution",result,21,43,scoreW-42,Mathf.Max(LevelPitch,hitH-82)).gameObject.AddComponent<ResultPrecisionGraphic>();
   graph.samples=app.CutSamples.ToArray();graph.duration=app.PlaybackEnd;graph.raycastTarget=false;
   // Range practice is offered only with no active match, which matches the guard in OpenPractice.
   bool canPractice=!app.IsMultiplayerRun&&app.Multi.Match==null;
   var graphHint=Label(result,canPractice?"グラフの2点を選択 / ドラッグで範囲指定":"CENTRE  ↓     ↑  CORNER",21,hitH-29,scoreW-42,22,9,Muted,TextAnchor.MiddleRight);
   if(canPractice){var practiceButton=Button(result,"ミス区間を練習",scoreW-185,6,165,31,PracticeNearMiss,Panel,12);
    // Restores the kept selection on a redraw. Without one, the selector starts as the whole song
    // with no selection shown.
    resultPracticeSelector=graph.gameObject.AddComponent<PracticeRangeSelector>();resultPracticeSelector.Initialize(app.PlaybackEnd,resultPracticeHasSelection?resultPracticeStart:0,resultPracticeHasSelection?resultPracticeEnd:app.PlaybackEnd,resultPracticeHasSelection?resultPracticeComplete:true,displayFont,resultPracticeHasSelection);
    // The kept selection is fed once through the callback so the hint text and practice button
    // reflect it straight away.
    resultPracticeSelector.changed=new ResultRangeHint{graphHint=graphHint,practiceButton=practiceButton,ui=this}.OnRangeChanged;if(resultPracticeHasSelection)resultPracticeSelector.changed(resultPracticeStart,resultPracticeEnd,resultPracticeComplete);}
  }
  ModBadges(root,app.RunMods,218,H-63,W-510,34);
  // In multiplayer the same button returns to the lobby instead of restarting the run.
  var retry=Button(root,app.IsMultiplayerRun?"LOBBY":"RETRY",W-247,H-68,225,50,()=>{if(app.IsMultiplayerRun)app.Multi.ReturnToLobby();else app.StartRun();},Teal,21);
  // The caption is moved 12 px left to make room for the icon at x=157. The button is stored so
  // TryRetryResults can trigger it.
  retry.GetComponentInChildren<Text>().rectTransform.anchoredPosition+=Vector2.left*12;Symbol(retry.transform,app.IsMultiplayerRun?UiSymbol.Room:UiSymbol.Retry,157,14,22);resultsRetry=retry;}
 /// <summary>
 /// Result panels get the rim overlay when Box returns a NeonSurface.
 /// </summary>
 Image ResultBox(Transform parent,float x,float y,float width,float height,Color tint){var image=Box(parent,x,y,width,height,tint);if(image is NeonSurface surface)surface.overlayRim=true;return image;}
 /// <summary>
 /// Metric boxes are always placed directly on the page root at a fixed height of 84.
 /// </summary>
 void ResultMetric(float x,float y,float width,string title,string value,Color tint,UiSymbol icon){
  var box=ResultBox(root,x,y,width,84,new Color(.075f,.14f,.185f)).rectTransform;
  Label(box,title,19,9,width-74,24,14,new Color(.57f,.83f,.9f));Label(box,value,18,31,width-85,42,33,tint).horizontalOverflow=HorizontalWrapMode.Wrap;
  Symbol(box,icon,width-55,28,27).color=new Color(.54f,.81f,.91f);}
}
}
