/*
 * Builds the multiplayer screens and dialogs on the game's canvas: the leave-lobby confirmation,
 * the host's lobby settings modal, scrollable lobby lists, mod badges with hover tooltips, random
 * song picking with a back history, and the multiplayer page shell. Multiplayer rebuilds the page
 * for app.Multi.Page, and MultiChanged either calls it again when the page differs from
 * renderedMultiPage or updates the status line, cancel button, host validation, room list and
 * lobby in place. Dialogs share the single popup field, so each drops the previous popup before
 * building its own, and several remember the selected control so focus can return on close.
 * Tooltip state lives in modTooltip and tooltipOwner, which the show, move and hide methods check
 * against their caller.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HopSlash {
public partial class GameUI:MonoBehaviour{
    /// <summary>
    /// Shows the leave-lobby dialog, or leaves at once when there is no open lobby. With no lobby
    /// yet but a current service connection it only shows a wait toast and returns. A missing or
    /// closed lobby instead drops any popup, clears the remembered focus, calls Back and then the
    /// after callback.
    /// </summary>
    void LobbyExitDialog(bool final,Action after){
        if(app.Multi.Lobby==null||app.Multi.Lobby.closed){if(app.Multi.Lobby==null&&app.Multi.Service.Current!=null){Toast("接続が完了するまでお待ちください");return;}
            Drop(popup);lobbyExitPrevious=null;app.Multi.Back();after?.Invoke();return;}
        // Only the first, non-final dialog records the focused control. The final dialog reuses
        // lobbyExitPrevious, so Cancel returns focus to where the user was before the first
        // dialog.
        if(!final)lobbyExitPrevious=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
        bool host=app.Multi.IsHost,confirmNow=final||!host;GameObject previous=lobbyExitPrevious;
        Drop(popup);popup=Frame("Leave lobby confirmation");
        // The shield starts 58 units down and covers the rest of the canvas, leaving the top strip
        // uncovered. Its raycastTarget makes it catch clicks meant for the page behind.
        Image shield=Box(popup,0,58,W,H-58,new Color(0,0,0,.6f));shield.raycastTarget=true;
        float width=562f,height=270f;
        // Centers the panel, e.g. with W 1920 its left edge is (1920-562)/2 = 679.
        RectTransform panel=Box(popup,(W-width)/2f,(H-height)/2f,width,height,Panel).rectTransform;panel.name="Lobby exit panel";
        panel.GetComponent<Graphic>().raycastTarget=true;panel.gameObject.AddComponent<RoomDialogMotion>();
        // Clicking the dimmed backdrop or Cancel closes the dialog and returns focus to the
        // remembered control.
        LobbyExitScope scope=new LobbyExitScope{owner=this,previous=previous,confirmNow=confirmNow,after=after};
        shield.gameObject.AddComponent<Button>().onClick.AddListener(scope.Close);
        // confirmNow picks the title wording, and the host flag picks the body: for a host it says
        // the lobby ends, for a guest that the ready state is cleared and the connection closes.
        Label(panel,confirmNow?"ロビーから退出しますか？":"ロビーを退出",25,18,width-50f,50f,26,White,TextAnchor.MiddleCenter);
        Label(panel,host?"ホストがロビーから退出すると自動的にロビーが終了します":"退出すると準備状態が解除され、ロビーとの接続を終了します",27f,89f,width-54f,67f,17,Muted,TextAnchor.MiddleCenter);
        Button cancel=Button(panel,"CANCEL",25f,height-76f,238f,49f,scope.Close,Panel,17);cancel.name="Lobby exit cancel";
        Button leave=Button(panel,confirmNow?"退出する":"続ける",width-263f,height-76f,238f,49f,null,Panel,17);leave.name="Lobby exit confirm";
        // The accent red is given in gamma space and converted with Color.linear.
        leave.GetComponent<NeonSurface>().accent=new Color(1f,.075f,.16f).linear;
        // Non-hosts open straight to the confirm step. A host first sees a "continue" button that
        // only shows the consequences, and only a later dialog built with confirmNow set calls
        // Leave.
        scope.leave=leave;scope.cancel=cancel;leave.onClick.AddListener(scope.Leave);
        // The focus trap closes through the same scope.Close as the backdrop and Cancel, and
        // initial focus lands on Cancel rather than on the leave button.
        panel.gameObject.AddComponent<ModalFocusTrap>().close=scope.Close;FocusFirst(cancel);
    }

    /// <summary>
    /// Wraps ScrollArea with a rounded vertical scrollbar and returns the content rect for the
    /// caller to fill. The content starts as tall as the viewport and 15 units narrower, leaving
    /// room for the 8-wide track placed 9 units from the right edge. AutoHide hides the bar while
    /// the content fits. Child objects are named after name.
    /// </summary>
    RectTransform LobbyScroll(Transform parent,float x,float y,float width,float height,string name){
        RectTransform content=ScrollArea(parent,x,y,width,height,height);content.name=name+" content";
        ScrollRect scroll=content.GetComponentInParent<ScrollRect>();scroll.name=name+" scroll";
        content.sizeDelta=new Vector2(width-15f,height);
        RectTransform track=Rect(name+" scrollbar",scroll.transform,width-9f,0,8,height);
        LobbyRoundedGraphic trackShape=track.gameObject.AddComponent<LobbyRoundedGraphic>();trackShape.radius=4f;
        trackShape.color=new Color(.04f,.07f,.10f,.50f);
        RectTransform handle=Rect("Handle",track,0,0,8,45);
        LobbyRoundedGraphic handleShape=handle.gameObject.AddComponent<LobbyRoundedGraphic>();handleShape.radius=4f;
        handleShape.color=new Color(.38f,.59f,.65f,.72f);
        Scrollbar bar=track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect=handle;bar.targetGraphic=handleShape;bar.direction=Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar=bar;scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;
        return content;
    }
    /// <summary>
    /// Sets a toggle-style button's caption and selected highlight and ignores a null or destroyed
    /// button. It expects a Text child and a ButtonPressMotion on the button.
    /// </summary>
    static void SetLobbyButton(Button button,string caption,bool selected){
        if(!button)return;button.GetComponentInChildren<Text>(true).text=caption;button.GetComponent<ButtonPressMotion>().selected=selected;
    }

    /// <summary>
    /// Opens the host's settings modal. It returns without doing anything unless a lobby exists,
    /// this client hosts it, no start was requested, no match exists and no request is in flight.
    /// The room id is captured so that closing restores focus only while that same lobby is still
    /// open.
    /// </summary>
    void OpenLobbySettings(){
        LobbySnapshot lobby=app.Multi.Lobby;if(lobby==null||!app.Multi.IsHost||lobby.startRequested||lobby.match!=null||app.Multi.Busy)return;
        string capturedRoom=lobby.roomId;GameObject previous=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
        // Only draft.startMode changes while the modal is open; name and limit are read back from
        // the inputs on save.
        LobbySettingsUpdate draft=new LobbySettingsUpdate{name=lobby.name,playerLimit=lobby.playerLimit,startMode=lobby.startMode};
        bool passwordEnabled=lobby.locked;
        Modal("Lobby settings",out RectTransform panel);panel.name="Lobby settings panel";
        Label(panel,"ロビー設定",32f,21f,660f,45f,28,White,TextAnchor.MiddleLeft);
        Label(panel,"部屋の名前",32f,78f,660f,26,15,Muted,TextAnchor.MiddleLeft);
        InputField name=Input(panel,"Lobby room name",32f,111f,660f,43f);name.text=draft.name;name.characterLimit=128;
        Label(panel,"開始方法",32f,177f,660f,27f,15,Muted,TextAnchor.MiddleLeft);
        // The labels map by index to RoomStartMode values 0, 1 and 2, so the cast in the click
        // handler depends on that enum order.
        string[] starts={"ホストのみ","レディチェック","オールチェック"};Button[] starters=new Button[3];
        Text startDescription=Label(panel,"",32f,257f,660f,39f,13,Muted,TextAnchor.MiddleLeft);
        // Each button captures its own copy, index; a lambda capturing i itself would see 3 once
        // the loop ended. The buttons sit at x 32, 256 and 480.
        for(int i=0;i<3;i++){int index=i;starters[i]=Button(panel,starts[i],32+i*224,211f,212f,39f,()=>{
            draft.startMode=(RoomStartMode)index;for(int j=0;j<3;j++)SetLobbyButton(starters[j],starts[j],j==index);
            startDescription.text=draft.startMode==RoomStartMode.HostOnly?"ホストが開始すると全員を待たずに曲を始めます":
                draft.startMode==RoomStartMode.ReadyCheck?"ホストを除く全員が「準備完了」になると開始できます":
                "ホストと全員が「準備完了」になると開始できます";
        },Panel,14);starters[i].name="Lobby settings mode "+i;SetLobbyButton(starters[i],starts[i],i==(int)draft.startMode);}
        // Sets the description once for the initial mode, because the click handler runs only on a
        // press.
        startDescription.text=draft.startMode==RoomStartMode.HostOnly?"ホストが開始すると全員を待たずに曲を始めます":
            draft.startMode==RoomStartMode.ReadyCheck?"ホストを除く全員が「準備完了」になると開始できます":"ホストと全員が「準備完了」になると開始できます";
        Label(panel,"プレイヤー数（ホストを含む / 空欄で無制限）",32,308,660,26,14,Muted,TextAnchor.MiddleLeft);
        InputField limit=Input(panel,"Lobby player limit",32,341,250,41);limit.contentType=InputField.ContentType.IntegerNumber;limit.characterLimit=2;
        // A limit of 0 means unlimited and shows as an empty field.
        limit.text=draft.playerLimit==0?"":draft.playerLimit.ToString();
        Label(panel,"参加者 "+lobby.members.Count+"人",300,344,392f,34,14,White,TextAnchor.MiddleLeft);
        Label(panel,"パスワード",32,404,460f,26,15,Muted,TextAnchor.MiddleLeft);
        Button toggle=Button(panel,passwordEnabled?"ON":"OFF",582f,398f,110f,39f,null,Panel,15);toggle.name="Lobby settings password toggle";
        toggle.GetComponent<ButtonPressMotion>().selected=passwordEnabled;
        // On a locked lobby an empty field keeps the existing password, because save then sends
        // changePassword false.
        InputField password=Input(panel,lobby.locked?"空欄で現在のパスワードを保持":"数字と小文字の英字",32,445,660,41f);password.name="Lobby settings password";
        password.characterLimit=64;password.contentType=InputField.ContentType.Standard;password.interactable=passwordEnabled;
        // Turning the password on enables the field and focuses it; turning it off only disables
        // the field, whose text is then ignored on save.
        toggle.onClick.AddListener(()=>{passwordEnabled=!passwordEnabled;toggle.GetComponentInChildren<Text>().text=passwordEnabled?"ON":"OFF";
            toggle.GetComponent<ButtonPressMotion>().selected=passwordEnabled;password.interactable=passwordEnabled;if(passwordEnabled)FocusFirst(password);});
        // The same label shows this note and, after a failed save, the validation message in Teal.
        Text error=Label(panel,"設定を変更しても参加者の準備状態は維持されます",32,495,660,35,12,Muted,TextAnchor.MiddleLeft);
        error.name="Lobby settings validation";
        // Focus goes back only if the captured room is still the open lobby, since otherwise the
        // previous control may belong to a page that was torn down.
        Button cancel=Button(panel,"CANCEL",32f,552f,220f,46f,()=>{Drop(popup);if(app.Multi.Lobby!=null&&!app.Multi.Lobby.closed&&app.Multi.Lobby.roomId==capturedRoom)RestoreFocus(previous);},Panel,16);
        cancel.name="Lobby settings cancel";
        Button save=Button(panel,"SAVE",472f,552f,220f,46f,null,Teal,16);save.name="Lobby settings save";
        // Empty limit text leaves players at 0, meaning unlimited. With 5 members, "12" passes and
        // "3" fails the member-count check. A disabled password sends changePassword true with
        // empty text, which clears it. Enabled with text sends that text. Enabled and empty on a
        // locked lobby sends changePassword false, so the old password stays, and on an unlocked
        // lobby it is rejected.
        save.onClick.AddListener(()=>{
            string limitText=limit.text.Trim();int players=0;
            if(limitText.Length>0&&(!int.TryParse(limitText,out players)||players<1||players>256)){error.text="現在のメンバー数以上で255人までにしてください";error.color=Teal;return;}
            if(players>0&&players<lobby.members.Count){error.text="部屋の定員を下げられません";error.color=Teal;return;}
            string passwordText=passwordEnabled?password.text.Trim():"";
            if(passwordEnabled&&passwordText.Length==0&&!lobby.locked){error.text="パスワードを入力してください";error.color=Teal;return;}
            // Accepts only lowercase ASCII letters and digits, 1 to 64 characters.
            if(passwordText.Length>0&&!Regex.IsMatch(passwordText,"^[a-z0-9]{1,64}$")){error.text="パスワードは小文字の英字と数字だけにしてください";error.color=Teal;return;}
            app.Click(true);app.Multi.UpdateHostSettings(new LobbySettingsUpdate{name=name.text.Trim(),playerLimit=players,
                changePassword=!passwordEnabled||passwordText.Length>0,password=passwordText,startMode=draft.startMode});
        });
        // Escape-style closing through the trap behaves the same as Cancel.
        popup.gameObject.AddComponent<ModalFocusTrap>().close=()=>{Drop(popup);if(app.Multi.Lobby!=null&&!app.Multi.Lobby.closed&&app.Multi.Lobby.roomId==capturedRoom)RestoreFocus(previous);};
        ConfigureTrainingFocus(panel);FocusFirst(name);
    }

    /// <summary>
    /// Replaces any open tooltip: passing tooltipOwner makes HideModTooltip's owner check succeed.
    /// Blank text leaves no tooltip and no owner. Width is the label's preferred width plus 24
    /// units of padding, capped at W-16; e.g. a preferred width of 180.3 gives 205. Best-fit
    /// shrinking turns on only when the text still overflows after the cap.
    /// </summary>
    public void ShowModTooltip(ModTooltip owner,string text){
        HideModTooltip(tooltipOwner);tooltipOwner=owner;
        if(string.IsNullOrWhiteSpace(text)){tooltipOwner=null;return;}
        modTooltip=Box(toastRoot,0,0,24,34,new Color(.045f,.055f,.085f)).rectTransform;modTooltip.name="MOD tooltip";
        modTooltip.GetComponent<Graphic>().raycastTarget=false;
        Text label=Label(modTooltip,text,12,0,0,34,13,White,TextAnchor.MiddleLeft);label.resizeTextForBestFit=false;
        label.horizontalOverflow=HorizontalWrapMode.Overflow;
        float width=Mathf.Min(Mathf.Ceil(label.preferredWidth)+24f,W-16f);
        modTooltip.sizeDelta=new Vector2(width,34f);label.rectTransform.sizeDelta=new Vector2(width-24f,34f);
        label.resizeTextForBestFit=label.preferredWidth>width-24f;MoveModTooltip(owner);
    }
    public void MoveModTooltip(ModTooltip owner){
        // Ignores stale owners. It uses the app's pointer while running, otherwise the mouse, or
        // zero with no mouse, and divides by scaleFactor to turn screen pixels into canvas units.
        if(owner!=tooltipOwner||!modTooltip)return;Vector2 position=(app.Running?app.PointerPosition:Mouse.current?.position.ReadValue()??Vector2.zero)/canvas.scaleFactor;
        // X sits 14 units right of the pointer and at least 8 units from either edge. Y turns the
        // bottom-up screen coordinate into a top-down offset 18 units below the pointer, clamped
        // to 65..H-42; e.g. H 1080 with pointer y 1000 gives -98.
        modTooltip.anchoredPosition=new Vector2(Mathf.Clamp(position.x+14f,8,W-modTooltip.rect.width-8f),-Mathf.Clamp(H-position.y+18f,65,H-42f));
        // Moves the tooltip last among its siblings so it draws above them.
        modTooltip.SetAsLastSibling();
    }
    /// <summary>
    /// Only the current owner can hide the tooltip, so a late hide from an old owner does not
    /// remove a newer one.
    /// </summary>
    public void HideModTooltip(ModTooltip owner){if(owner!=tooltipOwner)return;Drop(modTooltip);modTooltip=null;tooltipOwner=null;}

    /// <summary>
    /// With previous set it walks back through randomHistory; otherwise it picks a random song from
    /// the visible library rows, excluding the current one. randomIndex points at the history entry
    /// of the current pick, and -1 means no history.
    /// </summary>
    void RandomMap(bool previous) {
        SongEntry current = app.LibrarySong;
        if (previous) {
            if (randomIndex <= 0) return;
            SongEntry target = null;
            // Decrements before reading and skips ids no longer in app.Songs. From index 3 it
            // tries entries 2, 1, then 0; if all are gone nothing is chosen and randomIndex is
            // left at 0.
            while (randomIndex > 0 && target == null) {
                string id = randomHistory[--randomIndex];
                target = app.Songs.Find(s => s.id == id);
            }
            if (target == null) return;
            // A target hidden by the filters resets search, collection and the 1–8 star range, and
            // Library rebuilds the rows so the song is listed.
            if (!libraryRows.Any(r => r.song == target)) { search = ""; collectionId = ""; minimumStars = 1; maximumStars = 8; Library(); }
            app.ChooseSong(target);
            return;
        }
        SongEntry[] candidates = libraryRows.Select(r => r.song).Where(s => s != current).ToArray();
        if (candidates.Length == 0) { Toast("別の曲がありません。検索や絞り込みを変更してください"); return; }
        // When the current song is not the entry at randomIndex, for example after a manual
        // choice, the current song is appended so Back returns to it. History [a,b,c] at index 2
        // with d chosen by hand becomes [a,b,c,d] at index 3.
        if (randomIndex < 0 || randomHistory[randomIndex] != current?.id) {
            if (randomIndex + 1 < randomHistory.Count) randomHistory.RemoveRange(randomIndex + 1, randomHistory.Count - randomIndex - 1);
            if (current != null) randomHistory.Add(current.id);
            randomIndex = randomHistory.Count - 1;
        }
        // Drops forward entries left by earlier Back steps: [a,b,c] at index 0 becomes [a], then
        // the new pick x makes it [a,x] at index 1.
        if (randomIndex + 1 < randomHistory.Count) randomHistory.RemoveRange(randomIndex + 1, randomHistory.Count - randomIndex - 1);
        // The integer Random.Range excludes its upper bound, so every candidate index is valid.
        SongEntry selected = candidates[UnityEngine.Random.Range(0, candidates.Length)];
        randomHistory.Add(selected.id);
        randomIndex = randomHistory.Count - 1;
        app.ChooseSong(selected);
    }

    /// <summary>
    /// Draws one icon per active mod, in ModRules.All order. The side is the widest square that
    /// fits after reserving 72 units for the multiplier label and the gaps, at least 15 (9 with
    /// scoreColors) and never taller than height. Example: width 200, height 30, three mods, gap 5
    /// gives (200-10)/3 = 63.3, capped to 30.
    /// </summary>
    void ModBadges(Transform parent,PlayMods mods,float x,float y,float width,float height,bool showMultiplier=false,bool scoreColors=false){
        PlayMods[] active=ModRules.All.Where(m=>ModRules.Has(mods,m)).ToArray();
        float gap=scoreColors?3:5,side=Mathf.Min(height,Mathf.Max(scoreColors?9:15,(width-(showMultiplier?72:0)-gap*Mathf.Max(0,active.Length-1))/Mathf.Max(1,active.Length)));
        for(int i=0;i<active.Length;i++){int modIndex=Array.IndexOf(ModRules.All,active[i]);SymbolGraphic icon=Symbol(parent,ModRules.Icons[modIndex],x+i*(side+gap),y+(height-side)*.5f,side);
            icon.raycastTarget=true;
            // Mods that raise the score multiplier turn red, those that lower it green, and
            // neutral ones white.
            if(scoreColors){float multiplier=ModRules.Multiplier(active[i]);icon.color=multiplier>1?new Color(.92f,.28f,.23f):multiplier<1?new Color(.53f,1,.07f):Color.white;}
            icon.gameObject.AddComponent<ModTooltip>().text=ModRules.Names[modIndex]+"  "+ModRules.Multiplier(active[i]).ToString("0.00")+"×";}
        // Shows the combined multiplier for all mods 6 units after the last icon.
        if(showMultiplier)Label(parent,ModRules.Multiplier(mods).ToString("0.00")+"×",x+active.Length*(side+gap)+6,y,70,height,13,Muted,TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Tells the EOS service which listings are on screen, with rows 106 units tall. The scroll
    /// offset divided by 106 and floored gives the rows to skip. The viewport height H-368 over
    /// 106, rounded up, plus one partial row gives the count; e.g. H 1080 scrolled 250 skips 2 and
    /// takes 8.
    /// </summary>
    void ObserveVisibleRooms(){if(roomsBody&&app.Multi.Service is EosRoomService connector)connector.ObserveRooms(filteredRooms.Skip(Mathf.Max(0,Mathf.FloorToInt(roomsBody.anchoredPosition.y/106f))).Take(Mathf.CeilToInt((H-368)/106f)+1));}

    /// <summary>
    /// Runs only on the multiplayer screen. A page change triggers a full rebuild; otherwise only
    /// the live parts are refreshed, each guarded by a null check on its control.
    /// </summary>
    void MultiChanged(){
        if(app.ScreenState!=GameScreen.Multiplayer)return;
        if(renderedMultiPage!=app.Multi.Page)Multiplayer();else{
        if(multiStatus)multiStatus.text=app.Multi.Error.Length>0?app.Multi.Error:app.Multi.Busy?"接続しています":"";
        if(connectionCancel)connectionCancel.gameObject.SetActive(app.Multi.ConnectionPending);
        if(publishRoom)UpdateHostValidation();
        if(app.Multi.Page==MultiPage.Rooms&&roomsBody)FillRooms();
        if(app.Multi.Page==MultiPage.Lobby)RefreshLobby();}
    }

    /// <summary>
    /// Reuses the current Multiplayer page when it is active at the same size with settings closed.
    /// In that case it clears room observation off the rooms page, drops settings and popup, and
    /// destroys every child except the blurred background. Otherwise Page builds a fresh page.
    /// </summary>
    public void Multiplayer(){
        app.Multi.ResetEndedLobbyNavigation();
        if(renderedMultiPage!=app.Multi.Page)app.SettingsOpen=false;
        GameObject selected=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
        bool compatible=root&&root.gameObject.activeInHierarchy&&root.name=="Multiplayer"&&toolbar&&toolbar.gameObject.activeInHierarchy&&
            Mathf.Abs(multiplayerWidth-W)<.01f&&Mathf.Abs(multiplayerHeight-H)<.01f&&!app.SettingsOpen;
        bool selectedWasShell=compatible&&selected&&selected.transform.IsChildOf(toolbar);
        if(compatible){
            if(app.Multi.Page!=MultiPage.Rooms&&app.Multi.Service is EosRoomService connector)connector.ObserveRooms(Array.Empty<RoomListing>());
            Drop(settingsRoot);Drop(popup);
            // SetActive(false) hides each child at once, because Destroy only takes effect at the
            // end of the frame.
            foreach(Transform child in root){if(child.name!="Blurred stage background"){child.gameObject.SetActive(false);Destroy(child.gameObject);}}
        } else Page("Multiplayer",true);
        // Clearing these references keeps MultiChanged and ObserveVisibleRooms off the old page's
        // controls until the new page recreates them.
        multiplayerWidth=W;multiplayerHeight=H;renderedMultiPage=app.Multi.Page;roomsBody=null;publishRoom=null;roomFilterButton=null;
        // Back asks to confirm when in a lobby, goes home from the profile page and otherwise
        // steps back within multiplayer.
        Footer(()=>{if(app.Multi.Page==MultiPage.Lobby){ConfirmLobbyExit(null);return;}if(app.Multi.Page==MultiPage.Profile){app.GoHome();return;}app.Multi.Back();});
        connectionCancel=Button(root,"接続をキャンセル",Mathf.Max(240,(W-244)/2f),H-68,244,50,app.Multi.CancelConnection,Panel,17);connectionCancel.name="Multiplayer connection cancel";
        connectionCancel.gameObject.SetActive(app.Multi.ConnectionPending);
        multiStatus=Label(root,app.Multi.Error.Length>0?app.Multi.Error:app.Multi.Busy?"接続しています":"",36,H-116,W-72f,30,14,new Color(1f,.55f,.58f),TextAnchor.MiddleLeft);
        multiStatus.name="Multiplayer connection status";ConnectionLoading.Attach(multiStatus,app.Multi);
        switch(app.Multi.Page){case MultiPage.Host:DrawHostRoom();break;case MultiPage.Rooms:DrawRoomBrowser();break;case MultiPage.Lobby:DrawLobby();break;default:DrawMultiProfile();break;}
        // Focus is restored only if it was on a toolbar control that is still active after the
        // rebuild.
        if(selectedWasShell&&selected&&selected.activeInHierarchy&&EventSystem.current)EventSystem.current.SetSelectedGameObject(selected);
    }

    void FocusFirst(Selectable control){if(control&&EventSystem.current)EventSystem.current.SetSelectedGameObject(control.gameObject);}

    /// <summary>
    /// Centers a column at most 900 wide whose top is at least 108. Example: W 1280, H 720 gives w
    /// 900, x 190 and y max(108,105) = 108.
    /// </summary>
    void DrawMultiProfile(){
        float w=Mathf.Min(900f,W-100f),x=(W-w)/2f,y=Mathf.Max(108f,(H-510f)/2f);
        Label(root,"MULTIPLAY",x,y,w,62f,42,White,TextAnchor.MiddleLeft);
        Label(root,"あなたの名前とアイコン",x,y+75f,w,35f,19,Muted,TextAnchor.MiddleLeft);
        RectTransform profile=Box(root,x,y+131f,w,190f,Panel).rectTransform;profile.name="Multiplayer profile";
        Avatar(profile,app.Multi.Profile.avatarPath,28f,28f,88f);
        Button avatar=Button(profile,"画像を選ぶ",20f,131f,104f,35f,ChoosePlayerAvatar,Panel,13);avatar.name="Choose player avatar";
        Label(profile,"プレイヤー名（必須・1〜20文字）",154,24f,w-180,29,16,Muted,TextAnchor.MiddleLeft);
        InputField field=Input(profile,"名前を入力",152f,64f,w-181,53f);
        field.characterLimit=80;field.text=app.Multi.Profile.name;
        Text validation=Label(profile,MultiplayerProfile.NameError(field.text),154f,130f,w-188f,30f,13,new Color(1,.55f,.58f),TextAnchor.MiddleLeft);
        // Checks the name again, saves the profile, names a blank host room after the player,
        // navigates, and refreshes the list when joining.
        Action<MultiPage> open=page=>{string error=MultiplayerProfile.NameError(field.text);if(error.Length>0){validation.text=error;return;}
            app.Multi.SaveProfile(field.text);if(string.IsNullOrWhiteSpace(app.Multi.Host.name))app.Multi.Host.name=app.Multi.Profile.name+"'s room";
            app.Multi.Navigate(page);if(page==MultiPage.Rooms)app.Multi.Refresh();};
        Button host=Button(root,"HOST",x,y+351f,(w-20f)/2,78,()=>open(MultiPage.Host),Teal,29);
        Button join=Button(root,"JOIN",x+(w+20f)/2,y+351f,(w-20f)/2,78,()=>open(MultiPage.Rooms),Teal,29);
        // HOST and JOIN start enabled only with a valid name, and onValueChanged keeps them in
        // step with each edit.
        host.interactable=join.interactable=MultiplayerProfile.NameError(field.text).Length==0;
        field.onValueChanged.AddListener(value=>{string error=MultiplayerProfile.NameError(value);validation.text=error;host.interactable=join.interactable=error.Length==0;});
        // A valid name is also saved when editing ends, without pressing HOST or JOIN.
        field.onEndEdit.AddListener(value=>{if(MultiplayerProfile.NameError(value).Length==0)app.Multi.SaveProfile(value);});
        Label(root,"ロビーをつくる",x,y+440f,(w-20f)/2,30f,15,Muted,TextAnchor.MiddleCenter);Label(root,"公開中のロビーを探す",x+(w+20f)/2,y+440f,(w-20f)/2,30f,15,Muted,TextAnchor.MiddleCenter);
        FocusFirst(field);
    }
}
}
