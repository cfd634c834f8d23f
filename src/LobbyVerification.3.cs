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
      directory=GameStorage.Root;Directory.CreateDirectory(directory);report=Path.Combine(directory,"lobby-checks.txt");Application.logMessageReceived+=Log;Rules();
      float deadline=Time.realtimeSinceStartup+180;
      while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||!HopSlashApp.Instance.UI||!HopSlashApp.Instance.Selected?.clip||HopSlashApp.Instance.Selected.analysis==null||!HopSlashApp.Instance.Selected.HasCurrentCharts||HopSlashApp.Instance.SelectionLoading)&&Time.realtimeSinceStartup<deadline)yield return null;
      app=HopSlashApp.Instance;if(!app||!app.UI||app.Busy||!app.Selected?.clip||app.Selected.analysis==null){Check(false,"game startup ready");Finish();yield break;}
      // Two extra frames pass so any loading started by the ready state can show before the check.
      yield return null;yield return null;Check(!app.Busy&&!app.SelectionLoading&&app.Selected.HasCurrentCharts,"initial song loading has settled before lobby navigation");
      app.Settings.master=0;app.Settings.fullscreen=false;app.Settings.fps=60;app.Settings.muteWhenUnfocused=false;app.ApplySettings(false);Check(Application.version=="0.16.0","local game version remains 0.16.0");
      yield return VerifyHostPublishHover();
      yield return ExerciseUI();Finish();
    }
    /// <summary>
    /// Unhooks logging before the final check; outside the editor the exit code is 1 if any check
    /// failed, otherwise 0.
    /// </summary>
    void Finish(){Application.logMessageReceived-=Log;Check(!failed,"isolated lobby regression complete; EOS network is tested separately");if(!Application.isEditor)Application.Quit(failed?1:0);Destroy(this);}
    Button Control(string name)=>app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b=>b.gameObject.activeInHierarchy&&b.name==name);
    InputField Field(string name)=>app.UI.GetComponentsInChildren<InputField>().FirstOrDefault(b=>b.gameObject.activeInHierarchy&&b.name==name);
    RectTransform Rect(string name)=>app.UI.GetComponentsInChildren<RectTransform>().FirstOrDefault(r=>r.gameObject.activeInHierarchy&&r.name==name);
    IEnumerator Wait(System.Threading.Tasks.Task work,string description,bool shouldSucceed=true){float deadline=Time.realtimeSinceStartup+60;while(!work.IsCompleted&&Time.realtimeSinceStartup<deadline)yield return null;Check(work.IsCompleted&&(!shouldSucceed||!work.IsFaulted),description+(work.IsFaulted?" / "+work.Exception.GetBaseException().Message:""));yield return null;}
    /// <summary>
    /// Waits up to 60 s for multiplayer work that the click started.
    /// </summary>
    IEnumerator Click(string name){var b=Control(name);Check(b!=null,"control exists: "+name);if(!b)yield break;b.onClick.Invoke();float deadline=Time.realtimeSinceStartup+60;while(app.Multi.Busy&&Time.realtimeSinceStartup<deadline)yield return null;yield return null;}
    IEnumerator Shot(string name)
    {
      // The 0.7 s realtime wait lets the UI settle, and end of frame ensures the capture includes
      // the fully rendered frame.
      yield return new WaitForSecondsRealtime(.7f);yield return new WaitForEndOfFrame();var tex=ScreenCapture.CaptureScreenshotAsTexture();File.WriteAllBytes(Path.Combine(directory,name+".png"),tex.EncodeToPNG());
      // Samples just inside the bottom-right corner of the host information panel (8 px left, 4 px
      // up) and requires white text to reach 5:1 against it, using
      // (Lum(text)+0.05)/(Lum(bg)+0.05).
      if(name.Contains("long-names")){var rect=Rect("Lobby host information");var c=new Vector3[4];rect.GetWorldCorners(c);var color=tex.GetPixel(Mathf.Clamp(Mathf.RoundToInt(c[3].x)-8,0,tex.width-1),Mathf.Clamp(Mathf.RoundToInt(c[3].y)+4,0,tex.height-1));Check((Lum(GameUI.White)+.05f)/(Lum(color)+.05f)>=5,"rendered host information retains at least 5:1 text contrast on white cover art");}
      // Checks every 601st pixel for any channel above 24, so a capture that is black or nearly
      // black fails.
      bool full=tex.width==1920&&tex.height==1080;Check(tex.GetPixels32().Where((p,i)=>i%601==0).Any(p=>p.r>24||p.g>24||p.b>24),name+" renders visible game UI");Object.Destroy(tex);
      var corners=new Vector3[4];bool visible=true;
      // Controls inside a ScrollRect are skipped because they may scroll off screen legitimately;
      // the rest must lie within the screen, allowing 2 px of slack on each edge.
      foreach(var s in app.UI.GetComponentsInChildren<Selectable>()){if(!s.gameObject.activeInHierarchy||s.GetComponentInParent<ScrollRect>())continue;((RectTransform)s.transform).GetWorldCorners(corners);visible&=corners.All(x=>x.x>=-2&&x.y>=-2&&x.x<=Screen.width+2&&x.y<=Screen.height+2);}
      // Create previews must be exactly 1920x1080; every other screen must show a thumbnail whose
      // width/height is within 0.015 of 4/3, and a missing thumbnail fails.
      Check(visible,name+" non-scrolling controls fit screen");var thumbnail=app.UI.GetComponentsInChildren<RectTransform>().FirstOrDefault(t=>t.name.StartsWith("Lobby map thumbnail "));if(name.StartsWith("lobby-create-"))Check(full,name+" saved CREATE return preview renders at native Full HD");else Check(thumbnail&&Mathf.Abs(thumbnail.rect.width/thumbnail.rect.height-4f/3)<.015f,name+" queue thumbnail is 4:3");
      if(name.StartsWith("lobby-host-")||name.StartsWith("lobby-member-"))VerifySlimLayout(name);
    }
  }
}
