/*
 * Small handler objects that hold what one UI callback needs (the owning GameUI, related controls
 * and a shared parent scope) and turn Unity UI events into state changes. The usual path is that a
 * control fires, the handler writes into a settings or model object, then calls
 * app.ApplySettings(true) or an awaited app.Multi request, and finally refreshes selection
 * highlights, text or the whole panel. Child scopes such as ChoiceOptionScope, LevelOptionScope
 * and StartModeOptionScope each store their own index and point to a group scope that owns the
 * button array they highlight. The practice range handlers edit draft start and end values stored
 * on the owner, clamp them with PracticeRange.Clamp, and then redraw through
 * UpdateLocationFeedback.
 */
using System; using System.Globalization; using System.Text.RegularExpressions; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI;
namespace HopSlash
{
public partial class GameUI : MonoBehaviour
{
private sealed partial class SettingsScope
{
/// <summary>
/// The slider works in hundredths and the value is rounded to a whole step first, so a slider value
/// of 137.4 becomes 137 and stores 1.37.
/// </summary>
internal void SetSensitivity(float v){s.sensitivity=Mathf.Round(v)/100f;}
internal void SetTrail(float v){s.trail=v;}
internal void SetApproach(float v){s.approach=v;}
internal void SetHud(float v){s.hud=v;}
internal void SetBloom(float v){s.bloom=v;}
internal void SetEnvironment(float v){s.environment=v;}
internal void SetBackgroundDim(float v){s.backgroundDim=v;}
internal void SetStage(int i){s.stage=i;}
internal void SetParticles(float v){s.particles=v;}
internal void SetReducedMotion(bool v){s.reducedMotion=v;}
internal void SetFov(float v){s.fov=v;}
internal void SetFullscreen(bool v){s.fullscreen=v;}
internal void SetVSync(bool v){s.vSync=v;}
/// <summary>
/// The index selects an entry in rates, and a negative entry also forces vSync off.
/// </summary>
internal void SetFrameRate(int i)
{
s.fps=rates[i];
if(s.fps<0) s.vSync=false;
}
internal void SetQuality(int i){s.quality=i;}
}
private sealed class SliderScope
{
public Text number;
public Func<float,string> format;
public Action<float> set;
public SettingsScope settings;
/// <summary>
/// The label is updated from the raw slider value before the setter runs, and the settings are
/// applied after each move.
/// </summary>
internal void OnSliderChanged(float v)
{
number.text=format(v);
set(v);
settings.owner.app.ApplySettings(true);
}
}
private sealed class ToggleScope
{
public Action<bool> set;
public bool rebuild;
public SettingsScope settings;
/// <summary>
/// When rebuild is set, RebuildSettings runs only after the new value has been stored and applied.
/// </summary>
internal void OnToggled(bool on)
{
set(on);
settings.owner.app.ApplySettings(true);
if(rebuild) settings.owner.RebuildSettings();
}
}
private sealed class ChoiceScope
{
public Action<int> set;
public Button[] choices;
public string name;
public SettingsScope settings;
}
private sealed class ChoiceOptionScope
{
public int index;
public ChoiceScope group;
internal void OnChosen()
{
group.set(index);
group.settings.owner.app.ApplySettings(true);
// Exactly one button in the group is marked selected: the one whose index matches.
for(int i=0;i<group.choices.Length;i++) group.choices[i].GetComponent<ButtonPressMotion>().selected=i==index;
// Only these two groups rebuild the panel, and the match is on the exact display name, so renaming
// either group label stops the rebuild.
if(group.name=="ソードのプリセット"||group.name=="フレームレート上限") group.settings.owner.RebuildSettings();
}
}
private sealed class SensitivityScope
{
public InputField exact;
public Slider sensitivitySlider;
public SettingsScope settings;
internal void OnSliderMoved(float v)
{
// Only the text box is updated, without notification, so OnExactEntered does not fire. For
// example, 137 shows "1.37".
exact.SetTextWithoutNotify((v/100f).ToString("0.00",CultureInfo.InvariantCulture));
}
internal void OnExactEntered(string v)
{
float parsed;
// Parsing uses the invariant culture, so "1.5" parses in every locale. If parsing fails, nothing
// changes and the typed text stays in the box.
if(float.TryParse(v,NumberStyles.Float,CultureInfo.InvariantCulture,out parsed))
{
settings.s.sensitivity=parsed;
settings.owner.app.ApplySettings(true);
// Assigning Slider.value, rather than calling SetValueWithoutNotify, raises the slider's
// onValueChanged, so its listeners run as well.
sensitivitySlider.value=settings.s.sensitivity*100f;
// The box is reformatted from the stored value, so an input of "1.5" is shown as "1.50".
exact.SetTextWithoutNotify(settings.s.sensitivity.ToString("0.00",CultureInfo.InvariantCulture));
}
}
internal void ResetSensitivity()
{
settings.s.sensitivity=1f;
settings.owner.app.ApplySettings(true);
sensitivitySlider.value=100f;
exact.SetTextWithoutNotify("1.00");
}
}
private sealed class ChangeScope
{
public Action<float> change;
internal void OnChanged(float v){change(v);}
}
private sealed class ActionScope
{
public string text;
public GameUI owner;
public Action action;
internal bool ContainsWord(string word)
{
// Null text is treated as empty. The word is placed into the pattern as is between \b boundaries,
// so any regex characters in it keep their regex meaning.
return Regex.IsMatch(text??"","\\b"+word+"\\b");
}
internal void OnClicked()
{
owner.app.Click(false);
// The action may be null. Click(false) still runs first.
action?.Invoke();
}
}
private sealed class GuideScope
{
public GameUI owner;
public RectTransform list;
public float y;
internal void CloseFromBackdrop(){owner.Drop(owner.popup);}
/// <summary>
/// Each call stacks a section at the running y: the title sits at y and the body at y+44.
/// </summary>
internal void AddSection(string title,string body,float height)
{
owner.Label(list,title,4f,y,614f,33f,20,new Color(.25f,.88f,1f),TextAnchor.MiddleLeft);
Text text=owner.Label(list,body,4f,y+44f,606f,height,16,White,TextAnchor.UpperLeft);
text.lineSpacing=1.3f;
// The body grows to fit its text but never shrinks below the requested height. For example, height
// 100 with a preferred height of 150 gives h=156, and y advances by 232.
float h=Mathf.Max(height,text.preferredHeight+6f);
text.rectTransform.sizeDelta=new Vector2(606f,h);
y+=h+76f;
}
internal void CloseFromButton(){owner.Drop(owner.popup);}
}
private sealed class HistoryScope
{
public GameUI owner;
public HistoryCarousel motion;
}
private sealed class HistoryCardScope
{
public int index;
public RectTransform rect;
public float unit;
public Font statFont;
public HistoryScope history;
internal void OnCardClicked()
{
history.owner.app.Click(false);
history.motion.Select(index);
}
/// <summary>
/// The label's font size is shrunk so that the single-line text fits within w.
/// </summary>
internal Text FittedLabel(string text,float x,float y,float w,float h,int size,Font font,Color color,TextAnchor align=TextAnchor.MiddleLeft)
{
Text label=history.owner.Label(rect,text,x,y,w,h,size,color,align);
label.font=font;
label.fontStyle=FontStyle.Normal;
label.verticalOverflow=VerticalWrapMode.Overflow;
label.horizontalOverflow=HorizontalWrapMode.Overflow;
label.resizeTextForBestFit=false;
// Glyphs must be requested into the font texture before GetCharacterInfo can return their
// advances. A character that is not found adds no width.
font.RequestCharactersInTexture(text,size,FontStyle.Normal);
float width=0f;
foreach(char c in text)
{
CharacterInfo info;
if(font.GetCharacterInfo(c,out info,size,FontStyle.Normal)) width+=info.advance;
}
// The size is scaled by the ratio of available to measured width, with a floor of 8. For example,
// size 40, w 200 and width 300 give floor(40*200/300)=26.
if(width>w) label.fontSize=Mathf.Max(8,Mathf.FloorToInt(size*w/width));
label.gameObject.AddComponent<GlyphCenter>();
return label;
}
/// <summary>
/// The heading is placed above the value, and the pair is centred vertically in a 70-unit-high slot
/// at column x.
/// </summary>
internal void AddStat(string heading,string value,float x,float w)
{
Text head=FittedLabel(heading,x,0f,w,70f,Mathf.Max(8,Mathf.RoundToInt(25f*unit)),statFont,new Color(.68f,.68f,.7f),TextAnchor.MiddleCenter);
Text val=FittedLabel(value,x,0f,w,70f,Mathf.RoundToInt(67f*unit),history.owner.numberFont,White,TextAnchor.MiddleCenter);
float headHeight=MeasureCapitalHeight(head);
float valueHeight=MeasureCapitalHeight(val);
float gap=Mathf.Max(3f,10f*unit);
// The stacked block is centred on 35. For example, a heading height of 14, a gap of 6 and a value
// height of 30 total 50, so top=10 and the value starts at 30. The y positions are negated because
// they count downward.
float top=35f-(headHeight+gap+valueHeight)*.5f;
head.rectTransform.anchoredPosition=new Vector2(x,-top);
head.rectTransform.sizeDelta=new Vector2(w,headHeight);
val.rectTransform.anchoredPosition=new Vector2(x,-(top+headHeight+gap));
val.rectTransform.sizeDelta=new Vector2(w,valueHeight);
}
}
private sealed class LobbyMapEditScope
{
public RoomMap map;
public GameUI owner;
public GameObject previous;
public int difficulty;
public Button[] levels;
public PlayMods mods;
public Button[] choices;
public Text multiplier;
public Button skip;
public Button save;
/// <summary>
/// If map is null, m.id is compared with null.
/// </summary>
internal bool IsSameMap(RoomMap m){return m.id==map?.id;}
internal void Close()
{
owner.Drop(owner.popup);
// Focus returns to the element that opened the dialog if it still exists and an EventSystem is
// present. Otherwise the first element in lobbyAdd is focused.
if(previous&&EventSystem.current){EventSystem.current.SetSelectedGameObject(previous);return;}
owner.FocusFirst(owner.lobbyAdd);
}
internal async void Skip()
{
// The button stays disabled during the request. Success is detected by an empty Multi.Error, and
// the button check afterwards uses Unity's test for destroyed objects, since the popup may be gone
// after the await.
skip.interactable=false;
await owner.app.Multi.SkipLobbyMap(map.id);
if(owner.app.Multi.Error.Length==0) Close();
else{owner.Toast(owner.app.Multi.Error);if(skip) skip.interactable=true;}
}
internal async void Save()
{
save.interactable=false;
await owner.app.Multi.EditLobbyMap(map.id,difficulty,mods);
if(owner.app.Multi.Error.Length==0) Close();
else{owner.Toast(owner.app.Multi.Error);if(save) save.interactable=true;}
}
}
private sealed class LevelOptionScope
{
public int index;
public LobbyMapEditScope edit;
internal void OnChosen()
{
// The difficulty is only recorded here and is sent when Save runs.
edit.difficulty=index;
for(int i=0;i<edit.levels.Length;i++) edit.levels[i].GetComponent<ButtonPressMotion>().selected=i==index;
}
}
private sealed class ModOptionScope
{
public int index;
public LobbyMapEditScope edit;
internal void OnToggled()
{
// The mod flags are expanded into a GameSettings object so that ModRules.Toggle applies its rules,
// then converted back. Because of this, toggling one mod can change others, which is why every
// button is rehighlighted.
GameSettings settings=new GameSettings{noFail=ModRules.Has(edit.mods,PlayMods.NoFail),freeDirection=ModRules.Has(edit.mods,PlayMods.FreeCut),nightcore=ModRules.Has(edit.mods,PlayMods.Nightcore),halfTime=ModRules.Has(edit.mods,PlayMods.HalfTime),hardcore=ModRules.Has(edit.mods,PlayMods.Hardcore),mirror=ModRules.Has(edit.mods,PlayMods.Mirror),autoPlay=ModRules.Has(edit.mods,PlayMods.AutoPlay),hidden=ModRules.Has(edit.mods,PlayMods.Hidden)};
ModRules.Toggle(settings,ModRules.All[index]);
edit.mods=ModRules.From(settings);
// Button positions in choices are assumed to follow the order of ModRules.All.
for(int i=0;i<edit.choices.Length;i++) edit.choices[i].GetComponent<ButtonPressMotion>().selected=ModRules.Has(edit.mods,ModRules.All[i]);
edit.multiplier.text=ModRules.Multiplier(edit.mods).ToString("0.00")+"×";
}
}
private sealed class LobbyExitScope
{
public GameUI owner;
public GameObject previous;
public bool confirmNow;
public Action after;
public Button leave;
public Button cancel;
internal void Close()
{
// Closing is ignored while a multiplayer request is in flight.
if(owner.app.Multi.Busy) return;
owner.Drop(owner.popup);
if(previous&&EventSystem.current) EventSystem.current.SetSelectedGameObject(previous);
else owner.FocusFirst(owner.lobbyAdd);
owner.lobbyExitPrevious=null;
}
internal async void Leave()
{
// Leaving is a two-step process. An instance without confirmNow reopens the dialog in confirm
// mode, passing after along, and only that confirm instance actually leaves.
if(!confirmNow){owner.LobbyExitDialog(true,after);return;}
leave.interactable=cancel.interactable=false;
await owner.app.Multi.Leave();
if(owner.app.Multi.Error.Length==0)
{
owner.Drop(owner.popup);
owner.lobbyExitPrevious=null;
// after runs only on success, once the popup has been dropped.
after?.Invoke();
}
else
{
owner.Toast(owner.app.Multi.Error);
if(leave) leave.interactable=true;
if(cancel) cancel.interactable=true;
}
}
}
private sealed class HostSettingsScope
{
public Text description;
public LobbySettingsUpdate draft;
public Button[] buttons;
public bool passwordEnabled;
public Button toggle;
public InputField password;
public GameUI owner;
public GameObject previous;
public string room;
public InputField name;
public InputField limit;
public LobbySnapshot lobby;
public Text error;
public Button save;
public Button cancel;
public RectTransform panel;
internal void UpdateDescription()
{
// There are three texts. Any mode other than HostOnly or ReadyCheck gets the automatic-start text.
description.text=draft.startMode==RoomStartMode.HostOnly?"ホストが開始すると全員のプレイが始まります":draft.startMode==RoomStartMode.ReadyCheck?"参加者全員の準備が揃うとホストが開始できます":"参加者全員の準備が揃うと自動で開始します";
}
internal void TogglePassword()
{
passwordEnabled=!passwordEnabled;
toggle.GetComponentInChildren<Text>().text=passwordEnabled?"ON":"OFF";
toggle.GetComponent<ButtonPressMotion>().selected=passwordEnabled;
password.interactable=passwordEnabled;
}
internal void Close()
{
if(owner.app.Multi.Busy) return;
owner.Drop(owner.popup);
if(previous&&EventSystem.current){EventSystem.current.SetSelectedGameObject(previous);return;}
owner.FocusFirst(owner.lobbyAdd);
}
internal async void Save()
{
if(owner.app.Multi.Busy) return;
// If the lobby's room changed since the dialog opened, the dialog just closes without saving.
if(owner.app.Multi.Lobby?.roomId!=room){Close();return;}
draft.name=name.text;
int parsed;
// An empty field gives 0, non-numeric text gives -1, and otherwise the parsed number is used. For
// example, "8" gives 8 and "abc" gives -1.
draft.playerLimit=limit.text.Length==0?0:int.TryParse(limit.text,out parsed)?parsed:-1;
// The password is left unchanged only when the lobby is already locked, the password stays on and
// the field is empty. Turning it off, setting a first password or typing a new one all count as a
// change.
draft.changePassword=!passwordEnabled||!lobby.locked||password.text.Length>0;
draft.password=passwordEnabled?password.text:"";
// Enabling a password on an unlocked lobby requires some text.
if(passwordEnabled&&!lobby.locked&&password.text.Length==0)
{
error.text="パスワードを入力してください";
error.color=new Color(1f,.45f,.5f);
return;
}
save.interactable=cancel.interactable=false;
await owner.app.Multi.UpdateHostSettings(draft);
// If the panel was destroyed while the request was awaited, nothing further is touched.
if(!panel) return;
if(owner.app.Multi.Error.Length==0)
{
password.SetTextWithoutNotify("");
Close();
}
else
{
error.text=owner.app.Multi.Error;
error.color=new Color(1f,.45f,.5f);
save.interactable=cancel.interactable=true;
}
}
}
private sealed class StartModeOptionScope
{
public int index;
public HostSettingsScope settings;
internal void OnChosen()
{
settings.draft.startMode=(RoomStartMode)index;
// This assumes exactly three buttons, and each button's index doubles as the RoomStartMode value.
for(int i=0;i<3;i++) settings.buttons[i].GetComponent<ButtonPressMotion>().selected=i==index;
settings.UpdateDescription();
}
}
private sealed class HostRoomScope
{
public HostRoomSettings model;
public GameUI owner;
public Text desc;
public Button[] modeButtons;
internal void OnNameChanged(string v)
{
model.name=v;
owner.UpdateHostValidation();
}
internal string DescribeStartMode()
{
switch(model.startMode)
{
case RoomStartMode.HostOnly: return "ホストが開始すると全員のプレイが始まります";
case RoomStartMode.ReadyCheck: return "参加者全員が準備完了になるとホストが開始できます";
default: return "参加者全員が準備完了になると自動で開始します";
}
}
internal void OnLimitChanged(string v)
{
int parsed;
// Same parsing rule as the host settings dialog: empty gives 0, unparsable gives -1.
model.playerLimit=v.Length==0?0:int.TryParse(v,out parsed)?parsed:-1;
owner.UpdateHostValidation();
}
internal void OnPasswordChanged(string v)
{
model.password=v;
owner.UpdateHostValidation();
}
internal void OpenMapPicker()
{
owner.app.Multi.Navigate(MultiPage.MapPicker);
owner.app.GoLibrary();
}
internal void Publish(){owner.app.Multi.Publish();}
}
private sealed class HostStartModeOptionScope
{
public int mode;
public HostRoomScope room;
internal void OnChosen()
{
room.model.startMode=(RoomStartMode)mode;
room.desc.text=room.DescribeStartMode();
for(int i=0;i<3;i++) room.modeButtons[i].GetComponent<ButtonPressMotion>().selected=i==mode;
}
}
private sealed class QueueRemoveScope
{
public int index;
public HostRoomScope room;
internal void Remove()
{
// The index is the queue position captured when this handler was created. Multiplayer() is called
// after the removal.
room.model.queue.RemoveAt(index);
room.owner.Multiplayer();
}
}
private sealed partial class PracticeRangeScope
{
public Text range;
public GameUI owner;
public Slider startSlider;
public Slider endSlider;
public InputField startTime;
public InputField endTime;
public PracticeRangeSelector graph;
public Button loop;
public Text speed;
internal void UpdateLocationFeedback(bool updateGraph=true)
{
// The label has three states: no selection, only point A chosen, and a complete range with its
// length in seconds.
if(range) range.text = !owner.practiceGraphHasSelection ? "グラフで開始点Aと終了点Bを選んでください" : owner.practiceGraphComplete ? PracticeTime(owner.practiceDraftStart)+"  →  "+PracticeTime(owner.practiceDraftEnd)+"   /   "+(owner.practiceDraftEnd-owner.practiceDraftStart).ToString("0.0")+" s" : "A "+PracticeTime(owner.practiceDraftStart)+"  /  終了点Bを選んでください";
if(startSlider) startSlider.SetValueWithoutNotify(owner.practiceDraftStart);
if(endSlider) endSlider.SetValueWithoutNotify(owner.practiceDraftEnd);
if(startTime) startTime.SetTextWithoutNotify(owner.practiceGraphHasSelection?PracticeTime(owner.practiceDraftStart):"");
if(endTime) endTime.SetTextWithoutNotify(owner.practiceGraphComplete?PracticeTime(owner.practiceDraftEnd):"");
// updateGraph is false when the change came from the graph itself, as in CompletePracticeRange, so
// the range is not pushed back into the graph.
if(updateGraph && graph) graph.SetRange(owner.practiceDraftStart,owner.practiceDraftEnd,owner.practiceGraphComplete,owner.practiceGraphHasSelection,false);
}
internal void CompletePracticeRange(float a,float b,bool complete)
{
owner.practiceDraftStart=a;owner.practiceDraftEnd=b;owner.practiceGraphComplete=complete;owner.practiceGraphHasSelection=true;UpdateLocationFeedback(false);
}
internal void SetPracticeStart(float v)
{
// The start is rounded to 0.1 s, so 12.34 becomes 12.3. Every edit path then clamps against
// PlaybackEnd and marks the selection complete.
owner.practiceDraftStart=Mathf.Round(v*10)/10f; PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void PracticeStartEarlier()
{
owner.practiceDraftStart-=1f; PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void PracticeStartLater()
{
owner.practiceDraftStart+=1f; PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void SetPracticeEnd(float v)
{
// Before clamping, the end is kept at least one second after the start.
owner.practiceDraftEnd=Mathf.Max(owner.practiceDraftStart+1,Mathf.Round(v*10)/10f); PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void PracticeEndEarlier()
{
owner.practiceDraftEnd=Mathf.Max(owner.practiceDraftStart+1,owner.practiceDraftEnd-1f); PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void PracticeEndLater()
{
owner.practiceDraftEnd=Mathf.Min(owner.app.PlaybackEnd,owner.practiceDraftEnd+1f); PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void ApplyPracticeTime(string text,bool isEnd)
{
float seconds;
// Invalid text shows a toast and restores the fields from the current draft.
if(!TryPracticeTime(text,out seconds))
{
owner.Toast("時刻は 1:23.4 または秒数で入力してください");
UpdateLocationFeedback();
return;
}
// The minimum gap is one second, or the whole playback if that is shorter. For example, with
// PlaybackEnd 0.5 the end is at least start+0.5.
if(isEnd) owner.practiceDraftEnd=Mathf.Max(owner.practiceDraftStart+Mathf.Min(1f,owner.app.PlaybackEnd),seconds);
else owner.practiceDraftStart=seconds;
PracticeRange.Clamp(owner.app.PlaybackEnd,ref owner.practiceDraftStart,ref owner.practiceDraftEnd);owner.practiceGraphComplete=owner.practiceGraphHasSelection=true;UpdateLocationFeedback();
}
internal void OnStartTimeEntered(string v)=>ApplyPracticeTime(v,false);
internal void OnEndTimeEntered(string v)=>ApplyPracticeTime(v,true);
}
}
}
