/*
 * Builds and updates the multiplayer HUD pieces (a live match leaderboard, a spectator overlay and
 * a results standings panel), plus a game-update dialog and two small screen helpers.
 * DrawMatchLeaderboard first draws the spectator HUD, then measures the screen's safe area and
 * subscribes RefreshMatchLeaderboard to MatchChanged. Each refresh ranks the lobby's players,
 * reuses rows keyed by member id, and stores every player's rank so the next refresh can animate
 * climbers. ClearMatchLeaderboard undoes both subscriptions and drops the rows. The update
 * dialog's labels and buttons are filled by RefreshUpdateUI, which BindUpdateUI attaches to the
 * updater's Changed event.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace HopSlash {
public partial class GameUI : MonoBehaviour {
    /// <summary>
    /// Upper bound on leaderboard rows; RefreshMatchLeaderboard clamps the count that fits into
    /// 1..8.
    /// </summary>
    const int MaxMatchLeaderboardRows = 8;
    const float MatchLeaderboardRowGap = 5f;
    /// <summary>
    /// Featured rows (rank 1 or the local player) use the 44 height, all others 38; both are
    /// separated by the 5 gap.
    /// </summary>
    const float DefaultMatchLeaderboardRowHeight = 38f;
    const float FeaturedMatchLeaderboardRowHeight = 44f;
    /// <summary>
    /// Left edge of the name and score text in compact rows; LayoutMatchLeaderboardRow moves it to
    /// 68 for featured rows.
    /// </summary>
    const float NameX = 64f;
    const float MetricColumnWidth = 60f;
    /// <summary>
    /// The accuracy and combo column starts at CompactRowWidth - 7 - 60 = 157 in a freshly created
    /// row.
    /// </summary>
    const float MetricColumnRight = 7f;
    const float CompactRowWidth = 224f;
    /// <summary>
    /// The panel is sized to the featured width so wider featured rows fit inside it.
    /// </summary>
    const float FeaturedRowWidth = 238f;

    /// <summary>
    /// Coroutine that waits for the selected song to finish loading and then runs the library's
    /// primary action, but only if nothing changed meanwhile; root and page are captured so a
    /// rebuilt screen or changed page cancels it.
    /// </summary>
    IEnumerator CompleteLibraryAction(SongEntry song,int difficulty){
        RectTransform owner=root; MultiPage page=app.Multi.Page;
        while(app.SelectionLoading&&root==owner&&app.LibrarySong==song&&app.Difficulty==difficulty)yield return null;
        // Cleared whether or not the action runs, so a new request can be queued.
        pendingLibraryAction=null;
        // Every condition is re-tested because the loop can exit for any of them; the action needs
        // a clip, an analysis and current charts.
        if(root==owner&&app.Multi.Page==page&&app.LibrarySong==song&&app.Selected==song&&app.Difficulty==difficulty&&!app.SelectionLoading&&!app.Busy&&song.clip&&song.analysis!=null&&song.HasCurrentCharts)LibraryPrimaryAction();
    }
    /// <summary>
    /// Saves the Create screen's unsaved title, artist, difficulty mask and image into createEntry
    /// and hands it to app.PendingMap; does nothing unless the Create screen is open and the entry
    /// is not already in the song list.
    /// </summary>
    internal void PreserveDisconnectedDraft(){
        if(!root||root.name!="Create"||createEntry==null||app.Songs.Contains(createEntry))return;
        // Each input field is tested first because it may be missing or destroyed.
        if(titleField)createEntry.title=titleField.text;
        if(artistField)createEntry.artist=artistField.text;
        createEntry.difficultyMask=draftDifficulties;createEntry.imagePath=draftImage;
        app.PendingMap=createEntry;
    }
    /// <summary>
    /// Adds an empty hint label whose text is driven by a LobbyCreateHintState component, which is
    /// given the app and the label.
    /// </summary>
    void ConfigureLobbyCreateHint(RectTransform parent){
        if(!app.LobbyCreateActive)return;
        Text hint=Label(parent,"",43,159,W-86,24,12,Mint,TextAnchor.MiddleLeft);
        hint.name="Lobby CREATE connection hint";
        hint.gameObject.AddComponent<LobbyCreateHintState>().app=app;
        hint.GetComponent<LobbyCreateHintState>().label=hint;
    }
    void DrawMatchLeaderboard(RectTransform hud){
        // The spectator HUD is drawn even when no match is active, so it comes before the early
        // return.
        DrawSpectatorHud(hud);
        if(!app.Multi.MatchActive)return;
        matchLeaderboard=Rect("Match leaderboard",hud,0,0,FeaturedRowWidth,384);
        matchLeaderboard.anchorMin=matchLeaderboard.anchorMax=new Vector2(0,.5f);
        CanvasGroup group=matchLeaderboard.gameObject.AddComponent<CanvasGroup>();
        // A non-interactive, non-raycasting CanvasGroup keeps the leaderboard from swallowing
        // clicks meant for the game.
        group.interactable=group.blocksRaycasts=false;
        Rect safe=Screen.safeArea;
        // Safe-area pixels are divided by the canvas scale to get canvas units; e.g. an xMin of 88
        // px at scale 2 gives 44 + 12 = 56, and never less than 20.
        matchLeaderboardLeft=Mathf.Max(20,safe.xMin/canvas.scaleFactor+12);
        // The gap between the safe area's top and the screen top, plus 12, floored at 170, becomes
        // the highest allowed panel top.
        matchLeaderboardTopLimit=Mathf.Max(170,(Screen.height-safe.yMax)/canvas.scaleFactor+12);
        // With no bottom inset the limit is H - 145; with one it is H minus the inset minus 12,
        // still capped at H - 145.
        matchLeaderboardBottomLimit=Mathf.Min(H-145,safe.yMin/canvas.scaleFactor>0?H-safe.yMin/canvas.scaleFactor-12:H-145);
        // The flag tells ClearMatchLeaderboard to unsubscribe; the immediate refresh fills the
        // panel before the first change event.
        app.Multi.MatchChanged+=RefreshMatchLeaderboard;matchLeaderboardSubscribed=true;RefreshMatchLeaderboard();
    }
    void ClearMatchLeaderboard(){
        ClearSpectatorHud();
        // Unsubscribes only while app and Multi still exist; the flag is reset whether or not that
        // ran.
        if(matchLeaderboardSubscribed&&app&&app.Multi)app.Multi.MatchChanged-=RefreshMatchLeaderboard;matchLeaderboardSubscribed=false;
        // Forgetting previous ranks keeps the next match from starting with overtaking animations.
        if(matchLeaderboard)Drop(matchLeaderboard);matchLeaderboard=null;matchLeaderboardRows.Clear();previousMatchRanks.Clear();
    }
    void RefreshMatchLeaderboard(){
        if(!matchLeaderboard)return;
        // A match ending while the panel is shown tears the panel down.
        if(!app.Multi.MatchActive){ClearMatchLeaderboard();return;}
        MatchPlayerScore[] ranked=MatchRules.RankedPlayers(app.Multi.Lobby).ToArray();
        // Height budget is the smallest of 384, 46% of the canvas height and the space between the
        // limits; e.g. H = 1080 with limits 170 and 935 gives 384.
        float available=Mathf.Min(384,H*.46f,Mathf.Max(0,matchLeaderboardBottomLimit-matchLeaderboardTopLimit));
        // Each row costs 43 units; with 384 available, (384 + 5 - 12) / 43 = 8.77, so 8 rows fit.
        int rowsThatFit=Mathf.FloorToInt((available+MatchLeaderboardRowGap-12)/(DefaultMatchLeaderboardRowHeight+MatchLeaderboardRowGap));
        int maxRows=Mathf.Clamp(rowsThatFit,1,MaxMatchLeaderboardRows);
        // Pairs each player with a 1-based rank before cutting to the rows that fit.
        var displayed=ranked.Select((player,index)=>(player,rank:index+1)).Take(maxRows).ToList();
        int localIndex=Array.FindIndex(ranked,p=>p.memberId==app.Multi.LocalUserId);
        // A local player ranked below the cut replaces the last row while keeping their true rank;
        // with 8 rows and the local player 12th, ranks 1–7 and #12 are shown.
        if(localIndex>=maxRows&&localIndex>=0){displayed.RemoveAt(displayed.Count-1);displayed.Add((ranked[localIndex],localIndex+1));}
        HashSet<string> displayedIds=new HashSet<string>(displayed.Select(p=>p.player.memberId),StringComparer.Ordinal);
        // Rows for players no longer displayed are destroyed; the keys are copied first so the
        // dictionary can be changed inside the loop.
        foreach(string id in matchLeaderboardRows.Keys.Where(id=>!displayedIds.Contains(id)).ToArray()){
            Drop(matchLeaderboardRows[id].rect);
            matchLeaderboardRows.Remove(id);
        }
        // Panel height sums 44 for featured and 38 for other rows plus 5 per gap; rank 1, the
        // local player and one other give 44 + 44 + 38 + 10 = 136.
        float height=displayed.Sum(p=>p.rank==1||p.player.memberId==app.Multi.LocalUserId?FeaturedMatchLeaderboardRowHeight:DefaultMatchLeaderboardRowHeight)+Mathf.Max(0,displayed.Count-1)*MatchLeaderboardRowGap;
        matchLeaderboard.sizeDelta=new Vector2(FeaturedRowWidth,height);
        // The centring height counts every row at the default 43 plus 7, e.g. 3 rows give 136.
        float panelHeight=displayed.Count*(DefaultMatchLeaderboardRowHeight+MatchLeaderboardRowGap)+7;
        // Centres the panel around 55% of the height, clamped between the limits; the Max makes
        // the top limit win when the panel cannot fit below it.
        float topY=Mathf.Clamp(H*.55f-panelHeight*.5f,matchLeaderboardTopLimit,Mathf.Max(matchLeaderboardTopLimit,matchLeaderboardBottomLimit-panelHeight));
        // The anchor sits at the left middle, so H/2 - topY turns the distance from the top into
        // an offset from the centre.
        matchLeaderboard.anchoredPosition=new Vector2(matchLeaderboardLeft,H*.5f-topY);
        float offset=0;
        foreach(var displayedPlayer in displayed){
            var player=displayedPlayer.player;
            int rank=displayedPlayer.rank;
            string id=player.memberId;bool local=id==app.Multi.LocalUserId;bool featured=rank==1||local;
            // A member missing from the lobby falls back to showing the id and a null avatar path.
            LobbyMember member=app.Multi.Lobby.members.FirstOrDefault(m=>m.id==id);
            if(!matchLeaderboardRows.TryGetValue(id,out var row)){
                row=CreateMatchLeaderboardRow(id);matchLeaderboardRows.Add(id,row);
                // A new row for a player whose previous rank number was larger starts at the
                // panel's bottom so it visibly climbs; with height 136 and a featured row it
                // starts at y = -92.
                if(previousMatchRanks.TryGetValue(id,out int previousRank)&&previousRank>rank){
                    float targetHeight=featured?FeaturedMatchLeaderboardRowHeight:DefaultMatchLeaderboardRowHeight;
                    row.state.Prime(new Vector2(0,-Mathf.Max(0,height-targetHeight)),previousRank,local);
                }
            }
            // Sibling order follows display order, so rows drawn later sit on top.
            row.rect.SetAsLastSibling();
            // New rows are created with zero height, so they are laid out here on first use as
            // well as when their featured state flips.
            if(row.featured!=featured||row.rect.rect.height<1)LayoutMatchLeaderboardRow(row,featured);
            row.state.Featured=featured;
            row.state.SetTarget(new Vector2(0,-offset),rank,local,rank==1,app.Settings.reducedMotion);
            // Invariant culture keeps the rank text as plain digits, e.g. "#12".
            row.rank.text="#"+rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string displayName=member?.name??id;
            // The name is re-fitted only when it changes; a relayout clears fullName to force a
            // refit at the new width.
            if(row.fullName!=displayName){LobbySingleLine(row.name,displayName,"");row.fullName=displayName;}
            // Invariant "N0" groups thousands with commas, e.g. 1234567 becomes "1,234,567".
            SetMatchText(row.score,player.score.ToString("N0",System.Globalization.CultureInfo.InvariantCulture));
            // Accuracy is clamped to 0–100 and shown with two decimals, e.g. 98.456 becomes
            // "98.46%".
            SetMatchText(row.accuracy,Mathf.Clamp(player.accuracy,0,100).ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+"%");
            // Negative combos display as "0x".
            SetMatchText(row.combo,Mathf.Max(0,player.combo).ToString("N0",System.Globalization.CultureInfo.InvariantCulture)+"x");
            string picture=member?.avatarPath;
            // The avatar is rebuilt when absent or when its path changed; Avatar appends the new
            // image as the row's last child, which is then picked up.
            if(!row.avatar||row.avatarPath!=picture){
                if(row.avatar)Drop(row.avatar);row.avatarPath=picture;
                float avatarSize=featured?30:26,rowHeight=featured?FeaturedMatchLeaderboardRowHeight:DefaultMatchLeaderboardRowHeight;
                // Avatar is vertically centred, e.g. (44 - 30) / 2 = 7 for a featured row.
                Avatar(row.rect,picture,32,(rowHeight-avatarSize)*.5f,avatarSize);
                row.avatar=(RectTransform)row.rect.GetChild(row.rect.childCount-1);
                row.avatar.name="Match leaderboard avatar "+id;
                foreach(Graphic graphic in row.avatar.GetComponentsInChildren<Graphic>())graphic.raycastTarget=false;
            }
            // Advances by row height plus gap: 49 for featured rows, 43 for others.
            offset+=featured?49:43;
        }
        // Overtaking rows are moved to the end after the loop so they draw above the rows they
        // pass.
        foreach(LeaderboardRow row in matchLeaderboardRows.Values)if(row.state.IsOvertaking)row.rect.SetAsLastSibling();
        previousMatchRanks.Clear();
        // Ranks are stored for the full ranking, not just displayed rows, so a player climbing in
        // from outside the cut is also primed.
        for(int index=0;index<ranked.Length;index++)previousMatchRanks[ranked[index].memberId]=index+1;
    }
    /// <summary>
    /// Creates a row at compact positions with zero height; LayoutMatchLeaderboardRow later sets
    /// the real size and text positions.
    /// </summary>
    LeaderboardRow CreateMatchLeaderboardRow(string id){
        LeaderboardRow row=new LeaderboardRow{rect=Rect("Match leaderboard row "+id,matchLeaderboard,0,0,CompactRowWidth,0)};
        row.glass=row.rect.gameObject.AddComponent<LeaderboardGlassGraphic>();
        row.glass.raycastTarget=false;row.state=row.rect.gameObject.AddComponent<MatchLeaderboardRowState>();row.state.MemberId=id;
        row.rank=Label(row.rect,"",5,0,24,DefaultMatchLeaderboardRowHeight,12,White,TextAnchor.MiddleCenter);
        row.name=Label(row.rect,"",NameX,1,MapHeight,20,13,White,TextAnchor.MiddleLeft);row.name.font=bodyFont;
        row.score=Label(row.rect,"",NameX,20,MapHeight,16,11,White,TextAnchor.MiddleLeft);
        row.accuracy=Label(row.rect,"",CompactRowWidth-MetricColumnRight-MetricColumnWidth,1,MetricColumnWidth,20,13,White,TextAnchor.MiddleRight);
        row.combo=Label(row.rect,"",CompactRowWidth-MetricColumnRight-MetricColumnWidth,20,MetricColumnWidth,16,11,White,TextAnchor.MiddleRight);
        row.rank.name="Match leaderboard rank "+id;row.name.name="Match leaderboard name "+id;row.score.name="Match leaderboard score "+id;
        row.accuracy.name="Match leaderboard accuracy "+id;row.combo.name="Match leaderboard combo "+id;
        // The row state receives the glass background and the rank label.
        row.state.Bind(row.glass,row.rank);
        foreach(Text text in new[]{row.rank,row.name,row.score,row.accuracy,row.combo}){
            // Text never catches raycasts and overflows freely; LayoutMatchLeaderboardRow later
            // switches the score to wrap and best fit.
            text.raycastTarget=false;text.verticalOverflow=VerticalWrapMode.Overflow;text.horizontalOverflow=HorizontalWrapMode.Overflow;
            text.resizeTextForBestFit=false;Shadow shadow=text.gameObject.AddComponent<Shadow>();
            shadow.effectColor=new Color(.008f,.018f,.025f,.65f);shadow.effectDistance=new Vector2(0,-1);
        }
        return row;
    }
    void LayoutMatchLeaderboardRow(LeaderboardRow row,bool featured){
        row.featured=featured;
        // Clearing the cached name makes the next refresh re-fit it to the new width.
        row.fullName=null;
        // Featured rows are 238 × 44, compact rows 224 × 38.
        float rowWidth=featured?FeaturedRowWidth:CompactRowWidth,rowHeight=featured?FeaturedMatchLeaderboardRowHeight:DefaultMatchLeaderboardRowHeight;
        float metricWidth=61,rankSize=featured?30:26,nameX=featured?68:NameX,right=rowWidth-metricWidth-MetricColumnRight;
        // Name width is the space before the metrics: featured 238 - 61 - 7 - 68 - 5 = 97, compact
        // 224 - 61 - 7 - 64 - 5 = 87.
        float nameWidth=right-nameX-5;
        row.rect.sizeDelta=new Vector2(rowWidth,rowHeight);
        row.rank.rectTransform.anchoredPosition=new Vector2(5,0);
        row.rank.rectTransform.sizeDelta=new Vector2(24,rowHeight);row.rank.fontSize=featured?13:12;
        row.name.rectTransform.anchoredPosition=new Vector2(nameX,featured?-2:-2);row.name.rectTransform.sizeDelta=new Vector2(nameWidth,featured?23:20);row.name.fontSize=featured?14:13;
        row.score.rectTransform.anchoredPosition=new Vector2(nameX,featured?-24:-21);row.score.rectTransform.sizeDelta=new Vector2(nameWidth,featured?18:16);row.score.fontSize=featured?12:11;
        // Best fit lets long scores shrink down to size 7 instead of spilling past the name
        // column.
        row.score.resizeTextForBestFit=true;row.score.resizeTextMinSize=7;row.score.resizeTextMaxSize=featured?12:11;
        row.score.horizontalOverflow=HorizontalWrapMode.Wrap;row.score.verticalOverflow=VerticalWrapMode.Truncate;
        row.accuracy.rectTransform.anchoredPosition=new Vector2(right,featured?-2:-2);row.accuracy.rectTransform.sizeDelta=new Vector2(metricWidth,featured?23:20);row.accuracy.fontSize=featured?14:13;
        row.combo.rectTransform.anchoredPosition=new Vector2(right,featured?-24:-21);row.combo.rectTransform.sizeDelta=new Vector2(metricWidth,featured?18:16);row.combo.fontSize=featured?12:11;
        // Resizes an existing avatar to 30 or 26 and centres it, e.g. (38 - 26) / 2 = 6 for a
        // compact row.
        if(row.avatar){row.avatar.anchoredPosition=new Vector2(32,-(rowHeight-rankSize)*.5f);row.avatar.sizeDelta=new Vector2(rankSize,rankSize);}
    }
    /// <summary>
    /// Skips assigning identical text so unchanged values do not cause the label to rebuild.
    /// </summary>
    static void SetMatchText(Text label,string value){if(label.text!=value)label.text=value;}

    void DrawMultiplayerResults(RectTransform panel,float width,float height){
        panel.name="Multiplayer result standings";
        // Columns sit at fractions of rw: score from 46%, max combo from 68%, accuracy from 82%,
        // each shifted right by 14.
        float rw=width-39;
        Label(panel,"参加者のスコア",20,8,rw*.44f-20,29,16,White);
        Label(panel,"SCORE",14+rw*.46f,8,rw*.2f,29,11,Muted,TextAnchor.MiddleRight);
        Label(panel,"MAX COMBO",14+rw*.68f,8,rw*.12f,29,11,Muted,TextAnchor.MiddleRight).name="Participant maximum combo heading";
        Label(panel,"ACCURACY",14+rw*.82f,8,rw*.18f-10,29,11,Muted,TextAnchor.MiddleRight);
        // 47 units are reserved for the header; the scroll viewport is never shorter than 30.
        float viewport=Mathf.Max(30,height-47);
        Transform body=ScrollArea(panel,14,43,width-28,viewport,viewport);
        body.name="Participant score rows";
        // Placeholder shown while there are no participant rows.
        Text empty=Label(body,"参加者のスコアを待っています",12,3,width-62,28,14,Muted);
        var rows=new Dictionary<string,(RectTransform rect,Text name,Text score,Text accuracy,Text combo,Text status,Text rank)>();
        Action refresh=()=>{
            if(!empty)return;
            MatchPlayerScore[] ordered=MatchRules.RankedPlayers(app.Multi.Lobby).ToArray();
            bool any=ordered.Length>0;
            empty.gameObject.SetActive(!any);
            HashSet<string> ids=new HashSet<string>(ordered.Select(p=>p.memberId),StringComparer.Ordinal);
            foreach(string removed in rows.Keys.Where(id=>!ids.Contains(id)).ToArray()){
                Drop(rows[removed].rect);rows.Remove(removed);
            }
            for(int index=0;index<ordered.Length;index++){
                MatchPlayerScore player=ordered[index];
                string id=player.memberId;LobbyMember member=app.Multi.Lobby.members.FirstOrDefault(m=>m.id==id);
                if(!rows.TryGetValue(id,out var row)){
                    RectTransform rect=Rect("Participant row "+id,body,0,0,width-62,39);
                    var image=rect.gameObject.AddComponent<Image>();image.color=new Color(.017f,.032f,.045f,.78f);image.raycastTarget=false;
                    Outline(rect.gameObject,new Color(.13f,.25f,.31f));
                    Text rankText=Label(rect,"",8,0,24,39,13,White,TextAnchor.MiddleCenter);
                    Avatar(rect,null,38,5,29);
                    RectTransform avatar=(RectTransform)rect.GetChild(rect.childCount-1);
                    avatar.name="Participant avatar";
                    Text nameText=Label(rect,"",74,1,Mathf.Max(200,width-468),21,13,White);
                    nameText.font=bodyFont;
                    Text statusText=Label(rect,"",74,21,Mathf.Max(200,width-468),16,11,Mint);
                    statusText.font=bodyFont;
                    Text scoreText=Label(rect,"",14+rw*.46f,0,rw*.2f,39,15,White,TextAnchor.MiddleRight);
                    Text comboText=Label(rect,"",14+rw*.68f,0,rw*.12f,39,15,White,TextAnchor.MiddleRight);
                    comboText.name="Participant maximum combo value";
                    Text accuracyText=Label(rect,"",14+rw*.82f,0,rw*.18f-10,39,15,White,TextAnchor.MiddleRight);
                    statusText.raycastTarget=nameText.raycastTarget=scoreText.raycastTarget=comboText.raycastTarget=accuracyText.raycastTarget=rankText.raycastTarget=avatar.gameObject.GetComponentInChildren<Graphic>().raycastTarget=false;
                    row=(rect,nameText,scoreText,accuracyText,comboText,statusText,rankText);rows.Add(id,row);
                }
                bool understanding=player.standing==ResultStanding.PendingConfirmation,reconnecting=player.standing==ResultStanding.Reconnecting;
                row.rect.SetAsLastSibling();
                row.rank.text="#"+(index+1);
                LobbySingleLine(row.name,member?.name??id,"");
                LobbySingleLine(row.score,player.score.ToString("N0",System.Globalization.CultureInfo.InvariantCulture),"");
                LobbySingleLine(row.combo,player.maxCombo.ToString("N0",System.Globalization.CultureInfo.InvariantCulture)+"x","");
                row.status.gameObject.SetActive(understanding||!player.finished);
                LobbySingleLine(row.status,understanding?"理解済みを確認中":reconnecting?"再接続中":"プレイ中",understanding?"理解済みを確認中":reconnecting?"再接続中":"");
                LobbySingleLine(row.accuracy,understanding?"確認中":reconnecting?"待機中":Mathf.Clamp(player.accuracy,0,100).ToString("F2",System.Globalization.CultureInfo.InvariantCulture)+"%",understanding?"確認中":reconnecting?"待機中":"");
                string picture=member?.avatarPath;
                if(!row.rect.Find("Participant avatar")?.GetComponent<RuntimeAvatar>()||row.rect.Find("Participant avatar").GetComponent<RuntimeAvatar>().path!=picture){
                    Transform previous=row.rect.Find("Participant avatar");
                    if(previous)Destroy(previous.gameObject);
                    Avatar(row.rect,picture,38,5,29);
                    RectTransform rect=(RectTransform)row.rect.GetChild(row.rect.childCount-1);
                    rect.name="Participant avatar";
                    foreach(Graphic graphic in rect.GetComponentsInChildren<Graphic>())graphic.raycastTarget=false;
                }
            }
        };
        // The rows come from the controller's captured results, which outlast the round the
        // host returns the lobby from; the live ranking above empties with the match.
        var board=new ResultsBoard{body=(RectTransform)body,ui=this,empty=empty,viewport=viewport,rw=rw,rows=new Dictionary<string,(RectTransform,Text,Text,Text,Text,Text,Text)>()};
        // The binding is handed the multiplayer controller and the board's Refresh; Refresh runs
        // once immediately so the panel is filled before any change arrives.
        panel.gameObject.AddComponent<MultiplayerResultsBinding>().Initialize(app.Multi,board.Refresh);
        board.Refresh();
    }

    void DrawSpectatorHud(RectTransform hud){
        // Draws nothing unless the player is spectating, leaving the spectator fields null.
        if(!app.MultiplayerSpectating)return;
        spectatorName=Label(hud,"",W*.25f,18,W*.5f,34,22,Color.white,TextAnchor.MiddleCenter);
        spectatorName.name="Spectator target name";spectatorName.fontStyle=FontStyle.Bold;
        AnchorAt(spectatorName.rectTransform,new Vector2(.5f,1),new Vector2(-W*.25f,-18));
        Shadow nameShadow=spectatorName.gameObject.AddComponent<Shadow>();
        nameShadow.effectColor=new Color(.01f,.02f,.04f,.8f);nameShadow.effectDistance=new Vector2(0,-1);
        spectatorStatus=Label(hud,"観戦中",W*.25f,53,W*.5f,22,12,new Color(.78f,.85f,.92f,.76f),TextAnchor.MiddleCenter);
        spectatorStatus.name="Spectator viewing status";
        AnchorAt(spectatorStatus.rectTransform,new Vector2(.5f,1),new Vector2(-W*.25f,-53));
        Shadow statusShadow=spectatorStatus.gameObject.AddComponent<Shadow>();
        statusShadow.effectColor=new Color(.01f,.02f,.04f,.65f);statusShadow.effectDistance=new Vector2(0,-1);
        spectatorControls=Rect("Spectator mouse controls",hud,W-281,H-76,253,56);
        AnchorAt(spectatorControls,new Vector2(1,0),new Vector2(-281,76));
        spectatorControlsLabel=Label(spectatorControls,"",34,0,219,56,12,White);
        spectatorControlsLabel.name="Spectator mouse control explanation";
        // The icon is vertically centred in the 56-high panel, (56 - 39.8) / 2 ≈ 8.1 from the top.
        const float iconHeight=39.80247f;
        Graphic icon=Rect("Spectator left right mouse icon",spectatorControls,0,(56-iconHeight)*.5f,26,
            iconHeight).gameObject.AddComponent<SpectatorMouseGraphic>();
        icon.color=Color.white;icon.raycastTarget=false;
        // The flag lets ClearSpectatorHud unsubscribe; the first refresh fills the name and
        // control text.
        app.Multi.SpectatorTargetChanged+=RefreshSpectatorHud;spectatorHudSubscribed=true;RefreshSpectatorHud();
    }
    public void RefreshSpectatorHud(){
        // The null name label marks a HUD that was never drawn or was already cleared.
        if(!spectatorName)return;
        spectatorName.text=app.Multi.SpectatorTargetName;
        if(spectatorControls&&spectatorControlsLabel){
            // In solo preview or solo fallback there is nobody to cycle through, so the click
            // instructions are replaced.
            spectatorControlsLabel.text=app.SoloSpectatorPreview||
                app.Multi.SpectatorSoloFallback?"自分だけのため AUTO PLAY":
                "左クリック：前の人\n右クリック：次の人";
            // Label width follows its preferred width within 96–219; e.g. 150 gives a 184-wide
            // panel placed at x = -212 from the right anchor.
            float labelWidth=Mathf.Clamp(spectatorControlsLabel.preferredWidth,96,219);
            spectatorControlsLabel.rectTransform.sizeDelta=new Vector2(labelWidth,56);
            float panelWidth=34+labelWidth;
            spectatorControls.sizeDelta=new Vector2(panelWidth,56);
            spectatorControls.anchoredPosition=new Vector2(-panelWidth-28,76);
        }
    }
    void ClearSpectatorHud(){
        // Unsubscribes only while app and Multi still exist; the references are nulled so later
        // refreshes return early.
        if(spectatorHudSubscribed&&app&&app.Multi)app.Multi.SpectatorTargetChanged-=RefreshSpectatorHud;
        spectatorHudSubscribed=false;spectatorName=spectatorStatus=spectatorControlsLabel=null;spectatorControls=null;
    }
    void BindUpdateUI(){
        if(app.Updater)app.Updater.Changed+=RefreshUpdateUI;
    }
    void UnbindUpdateUI(){
        // Also checks app, because unbinding can happen while objects are being torn down.
        if(app&&app.Updater)app.Updater.Changed-=RefreshUpdateUI;
    }
    void DrawUpdateEntry(){
        // A bottom-right button on the home root; its Text is kept so RefreshUpdateUI can change
        // its caption.
        updateEntry=Button(root,"",W-322,H-57,298,37,()=>OpenUpdateDialog(),Panel,13,false,false);
        updateEntry.name="Home update entry";updateEntryText=updateEntry.GetComponentInChildren<Text>();
        updateEntryText.font=bodyFont;RefreshUpdateUI();
    }
    public void OpenUpdateDialog(){
        // Refused during any multiplayer run, active play, pause, failing or loading, with a toast
        // instead of the dialog.
        if(!app.Updater)return;
        if(app.IsMultiplayerRun||app.Running||app.ScreenState==GameScreen.Paused||
            app.ScreenState==GameScreen.Failing||app.ScreenState==GameScreen.Loading){
            Toast("更新の操作はプレイを終了してから行えます");return;
        }
        // The current selection is remembered so closing the dialog can return focus to it.
        updatePreviousFocus=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
        Modal("Game updates",out RectTransform panel);panel.name="Game update panel";
        Label(panel,"GAME UPDATE",32,24,660,49,30,White);
        Label(panel,"現在のバージョン  "+app.Updater.CurrentVersion,32,82,660,29,15,Muted).name="Update current version";
        updateRelease=Label(panel,"更新を確認",32,134,660,46,25,White);updateRelease.font=bodyFont;updateRelease.name="Update release version";
        updateDetails=Label(panel,"",32,186,660,54,15,Muted);updateDetails.font=bodyFont;
        updateStatus=Label(panel,"",32,258,660,64,17,White);updateStatus.font=bodyFont;updateStatus.name="Update status";
        Box(panel,32,340,660,6,new Color(.12f,.2f,.24f));
        // The progress fill starts at zero width over a 660-wide track drawn at the same spot.
        RectTransform fill=Box(panel,32,340,0,6,Mint).rectTransform;updateProgressFill=fill;fill.name="Update progress fill";
        updateProgressText=Label(panel,"",32,354,660,26,13,Muted);updateProgressText.font=bodyFont;updateProgressText.name="Update progress";
        updateInstallNote=Label(panel,"",32,396,660,85,14,Muted);updateInstallNote.font=bodyFont;
        updateCheck=Button(panel,"更新を確認",32,500,200,48,()=>app.Updater.CheckNow(),Panel,17,false,false);updateCheck.name="Update check";
        // Download, install and open-folder buttons share one rectangle at (250, 500).
        updateDownload=Button(panel,"ダウンロード",250,500,442,48,()=>app.Updater.StartDownload(),Teal,17,false,false);updateDownload.name="Update download";
        updateInstall=Button(panel,"ゲームを終了して更新",250,500,442,48,()=>app.Updater.LaunchInstaller(),Teal,17,false,false);updateInstall.name="Update install";
        updateOpenFolder=Button(panel,"保存先を開く",250,500,442,48,()=>app.Updater.OpenDownloadFolder(),Teal,17,false,false);updateOpenFolder.name="Update open folder";
        updateCancel=Button(panel,"ダウンロードを中止",32,568,260,42,()=>app.Updater.CancelDownload(),Panel,15,false,false);updateCancel.name="Update cancel";
        Button close=Button(panel,"CLOSE",472,568,220,42,CloseUpdateDialog,Panel,16,false,false);close.name="Update close";
        // The focus trap's close callback lets the dialog close through the same path as the CLOSE
        // button.
        popup.gameObject.AddComponent<ModalFocusTrap>().close=CloseUpdateDialog;ConfigureTrainingFocus(panel);
        // Labels and buttons are filled from the updater's current state before focus moves to
        // CLOSE.
        RefreshUpdateUI();FocusFirst(close);
    }
    void CloseUpdateDialog(){
        // The popup is dropped only if it is still the update dialog, so a different modal opened
        // meanwhile stays.
        if(popup&&popup.name=="Game updates")Drop(popup);
        // Focus returns to the remembered selection when it still exists, otherwise to the home
        // update entry.
        if(updatePreviousFocus&&EventSystem.current)EventSystem.current.SetSelectedGameObject(updatePreviousFocus);
        else if(updateEntry)FocusFirst(updateEntry);
    }
}
}
