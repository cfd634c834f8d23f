/*
 * Runs an automated check of library song selection, but only with isolated storage and
 * --verify-library-loading on the command line. It waits until the app has a selected song with a
 * clip, then copies that audio into cold entries. It selects those entries in solo and map-picker
 * modes and checks that difficulties work before analysis ends. It then tests
 * LibraryPreparationCache reads against a BPM change, a changed file time and corrupted content.
 * It also tests rapid reselection and an installed lobby map manifest. Logged errors count as
 * failures, and Finish quits with exit code 1 on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace HopSlash
{
// Never enters a normal profile. With isolated storage, exercises cold
// library selection, the preparation cache and the map-picker flow on the real UI.
public sealed class LibraryLoadingVerification:MonoBehaviour
{
 /// <summary>
 /// checks keeps PASS/FAIL lines in order; failed turns true on the first failure and never resets.
 /// </summary>
 readonly List<string> checks=new List<string>();bool failed;string report;
 HopSlashApp app;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Begin()
  {
  if(!GameStorage.Isolated||!Environment.GetCommandLineArgs().Contains("--verify-library-loading"))return;
  VerificationRunner.Active=true;new GameObject("Isolated library loading verification").AddComponent<LibraryLoadingVerification>();
  }
 /// <summary>
 /// Rewrites the whole report after every check, so the file stays current even if the run stops
 /// partway.
 /// </summary>
 void Check(bool ok,string description){failed|=!ok;checks.Add((ok?"PASS ":"FAIL ")+description);File.WriteAllLines(report,checks);}
 /// <summary>
 /// This handler is hooked in Start and removed in Finish, so an error logged by any code during
 /// the run becomes a failure.
 /// </summary>
 void Log(string text,string stack,LogType type){if(type==LogType.Error||type==LogType.Exception)Check(false,"runtime: "+text);}
 IEnumerator Settled()
  {
  // Waits at most 40 seconds of real time for the three loading flags to clear, then records
  // whether they did.
  float end=Time.realtimeSinceStartup+40f;while((app.Busy||app.SelectionLoading||app.LibraryPreloading)&&Time.realtimeSinceStartup<end)yield return null;
  Check(!app.Busy&&!app.SelectionLoading&&!app.LibraryPreloading,"selection and preload settle");
  }
 /// <summary>
 /// Only active difficulty buttons under the container named after the current library song are
 /// counted.
 /// </summary>
 UnityEngine.UI.Button[] Levels()=>app.UI.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b=>b.gameObject.activeInHierarchy&&b.name.StartsWith("Difficulty ")&&b.transform.parent.name=="Difficulties "+app.LibrarySong.id).ToArray();
 IEnumerator Start()
  {
  report=Path.Combine(GameStorage.Root,"library-loading-checks.txt");Application.logMessageReceived+=Log;
  // Waits at most 40 seconds for the instance to exist, stop preloading and hold a selected song
  // with a clip.
  float start=Time.realtimeSinceStartup+40f;while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||HopSlashApp.Instance.LibraryPreloading||!HopSlashApp.Instance.Selected?.clip)&&Time.realtimeSinceStartup<start)yield return null;
  app=HopSlashApp.Instance;
  if(!app||!app.Selected?.clip){Check(false,"demo prepared");Finish();yield break;}
  var source=app.Selected;string songsFolder=Path.Combine(GameStorage.Root,"Songs");Directory.CreateDirectory(songsFolder);
  var timings=new List<string>();
  foreach(bool multiplayer in new[]{false,true})
    {
    string path=Path.Combine(songsFolder,multiplayer?"multi-cold.wav":"solo-cold.wav");File.Copy(source.path,path,true);
    // Removes any cache file for the source content hash, so nothing already prepared can be
    // reused.
    string cache=Path.Combine(GameStorage.Root,"Cache",source.contentHash+"-v5.json");
    if(File.Exists(cache))File.Delete(cache);
    // A mask of 129 sets bits 0 and 7 (1+128), which matches the two buttons expected below,
    // Difficulty 0 and Difficulty 7.
    var cold=new SongEntry{id=multiplayer?"multi-cold":"solo-cold",title="Cold selection",artist="QA",path=path,difficultyMask=129};
    app.Songs.Add(cold);
    app.Multi.Page=multiplayer?MultiPage.MapPicker:MultiPage.Profile;
    app.GoLibrary();
    float cardStarted=Time.realtimeSinceStartup;app.ChooseSong(cold);
    // Two frames let the library build its buttons; levelMs includes them.
    yield return null;yield return null;
    var available=Levels();float levelMs=(Time.realtimeSinceStartup-cardStarted)*1000f;
    Check(available.Length==2&&available.Any(b=>b.name=="Difficulty 0")&&available.Any(b=>b.name=="Difficulty 7"),(multiplayer?"multiplayer":"solo")+" saved difficulties visible before audio/analysis finishes ("+levelMs.ToString("F1")+" ms)");
    Check(app.SelectionLoading&&!cold.clip&&cold.analysis==null,"difficulty interaction does not wait for cold audio analysis");
    available.FirstOrDefault(b=>b.name=="Difficulty 7")?.onClick.Invoke();
    Check(app.Difficulty==7,"difficulty selection works during audio preparation");
    if(multiplayer)
      {
      var doubleClick=available.First(b=>b.name=="Difficulty 7").GetComponent<DifficultyDoubleClick>();
      // A click with clickCount 1 followed by one with clickCount 2 simulates a double-click while
      // the audio is still loading.
      doubleClick.OnPointerClick(new PointerEventData(EventSystem.current){button=PointerEventData.InputButton.Left,clickCount=1});
      doubleClick.OnPointerClick(new PointerEventData(EventSystem.current){button=PointerEventData.InputButton.Left,clickCount=2});
      }
    yield return Settled();
    Check(app.Selected==cold&&cold.clip&&cold.HasCurrentCharts&&app.Difficulty==7,"selected map and difficulty survive completed background load");
    if(multiplayer)
      {
      float until=Time.realtimeSinceStartup+3f;
      while(app.Multi.Page==MultiPage.MapPicker&&Time.realtimeSinceStartup<until)yield return null;
      Check(app.Multi.Host.queue.Count==1&&app.Multi.Host.queue[0].difficulty==7&&app.Multi.Host.queue[0].songId==cold.id,"double-click during cold loading adds the chosen chart exactly once after readiness");
      }
    timings.Add((multiplayer?"multiplayer":"solo")+" difficultyMs="+levelMs.ToString("F1")+" audioMs="+((Time.realtimeSinceStartup-cardStarted)*1000f).ToString("F1"));
    var snapshot=LibraryPreparationCache.Read(cold);
    while(!snapshot.IsCompleted)yield return null;
    Check(snapshot.IsCompletedSuccessfully&&snapshot.Result!=null,"generated chart snapshot persisted losslessly");
    if(snapshot.Result!=null)
     {
     Check(snapshot.Result.charts[7].notes.Length==cold.GetChart(7).Count&&snapshot.Result.analysis.duration==cold.analysis.duration,"cached chart counts and exact duration retained");
     var reused=new SongEntry{path=path,difficultyMask=129};
     LibraryPreparationCache.Apply(reused,snapshot.Result);
     Check(!reused.clip&&reused.HasCurrentCharts&&reused.GetChart(7).Count==cold.GetChart(7).Count,"chart metadata restores independently of audio clip decoding");
     // A temporary BPM override of 180 must make Read reject the snapshot; the old value is
     // restored afterwards.
     float bpm=cold.bpmOverride;cold.bpmOverride=180f;
     var stale=LibraryPreparationCache.Read(cold);
     while(!stale.IsCompleted)yield return null;
     Check(stale.Result==null,"BPM change rejects stale chart snapshot");
     cold.bpmOverride=bpm;
     // Moving the audio file's write time forward 2 seconds must also make Read reject the
     // snapshot; the original time is put back.
     DateTime written=File.GetLastWriteTimeUtc(path);File.SetLastWriteTimeUtc(path,written.AddSeconds(2));
     stale=LibraryPreparationCache.Read(cold);
     while(!stale.IsCompleted)yield return null;
     Check(stale.Result==null,"audio replacement rejects stale snapshot");
     File.SetLastWriteTimeUtc(path,written);
     // Non-JSON content must make Read return null, and Save then writes the cache again from the
     // entry.
     File.WriteAllText(LibraryPreparationCache.PathFor(cold),"damaged cache");
     stale=LibraryPreparationCache.Read(cold);
     while(!stale.IsCompleted)yield return null;
     Check(stale.Result==null,"damaged optional cache falls back safely");
     Task save=LibraryPreparationCache.Save(cold);
     while(!save.IsCompleted)yield return null;
     }
    app.Multi.Page=MultiPage.Profile;
    }
  var rapid=new List<SongEntry>();
  for(int i=0;i<2;i++)
   {
   string path=Path.Combine(songsFolder,"rapid-"+i+".wav");File.Copy(source.path,path,true);
   // Masks 1 and 128 give each entry a single difficulty. Both entries reuse the source's
   // analysis, hash and charts.
   rapid.Add(new SongEntry{id="rapid-"+i,title="Rapid "+i,artist="QA",path=path,difficultyMask=i==0?1:128,analysis=source.analysis,contentHash=source.contentHash,charts=source.charts,chartBpm=0,chartWideJumps=true});
   }
  app.Songs.AddRange(rapid);app.GoLibrary();
  // Both choices and the difficulty are set before anything settles, so the last choice must be
  // the one kept.
  app.ChooseSong(rapid[0]);app.ChooseSong(rapid[1]);app.Difficulty=7;yield return Settled();
  Check(app.Selected==rapid[1]&&app.Difficulty==7,"rapid A to B selection keeps latest map and HELL difficulty");
  // A JSON round-trip copies each note, so the edit below changes only the manifest and leaves
  // source.charts untouched.
  var manifest=new LobbyMapTransfer.Manifest{title="Authored chart",artist="QA",mapper="QA",audioName="audio.wav",audioHash=source.contentHash,difficultyMask=255,analysis=source.analysis,charts=source.charts.Select(c=>new LobbyMapTransfer.ChartData{notes=c.Select(n=>JsonUtility.FromJson<SlashNote>(JsonUtility.ToJson(n))).ToArray()}).ToArray()};
  // A distinctive x value on the first note shows whether the loaded chart came from this
  // manifest.
  manifest.charts[0].notes[0].x=1.234f;
  // A 64-character folder name under Online/InstalledMaps holds map.json, and generationProfile
  // below refers to the same name.
  string host=new string('a',64),root=Path.Combine(GameStorage.Root,"Online","InstalledMaps",host);Directory.CreateDirectory(root);File.WriteAllText(Path.Combine(root,"map.json"),JsonUtility.ToJson(manifest));
  SongEntry authored=new SongEntry{id="authored",title=manifest.title,artist="QA",path=source.path,generationProfile="lobby-package-v1:"+host};
  // Reflection calls the app's non-public ReadAnalysisCache, and the returned enumerator runs
  // inside this coroutine.
  var read=(IEnumerator)typeof(HopSlashApp).GetMethod("ReadAnalysisCache",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).Invoke(app,new object[]{authored});
  yield return read;
  Check(authored.analysis!=null&&authored.charts[0][0].x==1.234f,"authored custom chart sharing cached ordinary audio remains exact");
  File.WriteAllLines(Path.Combine(GameStorage.Root,"selection-timings.txt"),timings);
  Finish();
  }
 /// <summary>
 /// In the editor only this component is removed; elsewhere the process quits with exit code 1 on
 /// any failure and 0 otherwise.
 /// </summary>
 void Finish(){Check(!failed,"isolated library loading verification complete");Application.logMessageReceived-=Log;if(!Application.isEditor)Application.Quit(failed?1:0);Destroy(this);}
 }
}
