/*
 * Runs an in-player check of the stage-failed overlay, but only when the game is launched with a
 * specific command-line flag under isolated storage. Start drives Run and FailureSequence as one
 * coroutine stack, and turns any thrown exception into a failed check. Run waits for a song to be
 * prepared and overrides the app's settings. At four window sizes it then measures the title's
 * font, glyph centring and bounds, and saves screenshots. FailureSequence triggers the app's
 * non-public fail coroutine and samples the title's alpha and scale each frame. Every result goes
 * to a report file at once, settings are restored at the end, and the exit code is 1 if any check
 * failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class StageFailedVerification : MonoBehaviour
    {
        /// <summary>
        /// These flags also reach non-public instance members of HopSlashApp, which is how
        /// FailureSequence gets at FailSequence.
        /// </summary>
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Set in Start. Check rewrites the whole file on every call, so a crash still leaves the
        /// results recorded so far.
        /// </summary>
        string report;
        readonly List<string> checks=new();
        /// <summary>
        /// A JSON snapshot of the settings taken before they are overridden. It stays null if Run
        /// never reached that point, and then Start skips the restore.
        /// </summary>
        string savedSettings;
        /// <summary>
        /// Sticky: once any check fails this stays true, and it decides the exit code.
        /// </summary>
        bool failed;
        HopSlashApp app;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Nothing is created in the editor, without isolated storage, or without the flag.
            if(Application.isEditor||!GameStorage.Isolated||!Environment.GetCommandLineArgs().Contains("--verify-stage-failed"))return;
            VerificationRunner.Active=true;
            new GameObject("Isolated stage failure verification").AddComponent<StageFailedVerification>();
        }

        void Check(bool ok,string message)
        {
            failed|=!ok;
            checks.Add((ok?"PASS ":"FAIL ")+message);
            File.WriteAllLines(report,checks);
        }

        void Log(string message,string stack,LogType type)
        {
            // While subscribed, any error, exception or assert logged by any code counts as a
            // failure. Warnings and plain logs are ignored.
            if(type==LogType.Exception||type==LogType.Error||type==LogType.Assert)Check(false,"runtime: "+message);
        }

        void Set(string name,object value)
        {
            var field=typeof(HopSlashApp).GetField(name,Members);
            if(field!=null){field.SetValue(app,value);return;}
            var property=typeof(HopSlashApp).GetProperty(name,Members);
            if(property!=null){property.SetValue(app,value);return;}
            throw new MissingMemberException(nameof(HopSlashApp),name);
        }

        Text Title()
        {
            // Returns null when no active title exists. The final check in FailureSequence relies
            // on that to confirm the overlay is gone.
            return app.UI.GetComponentsInChildren<Text>()
                .FirstOrDefault(t=>t.name=="Stage failed title"&&t.gameObject.activeInHierarchy);
        }

        static Rect GlyphBounds(Text title)
        {
            // Reads the geometry the canvas renderer actually holds, so the bounds reflect drawn
            // glyphs rather than the RectTransform. It throws if the mesh is absent or empty.
            Mesh mesh=title.canvasRenderer.GetMesh();
            if(!mesh||mesh.vertexCount==0)throw new InvalidOperationException("No visible title mesh");
            var vertices=mesh.vertices;var triangles=mesh.triangles;
            Vector2 min=new(float.PositiveInfinity,float.PositiveInfinity);
            Vector2 max=new(float.NegativeInfinity,float.NegativeInfinity);
            bool drawn=false;
            for(int i=0;i+2<triangles.Length;i+=3)
            {
                Vector3 a=vertices[triangles[i]],b=vertices[triangles[i+1]],c=vertices[triangles[i+2]];
                // Skips near-zero-area triangles, so collapsed or empty glyph quads don't stretch
                // the bounds.
                if(Vector3.Cross(b-a,c-a).sqrMagnitude<1e-5f)continue;
                foreach(Vector3 w in new[]{a,b,c})
                {
                    // A null camera gives the screen-space overlay mapping: the vertex goes from
                    // local space to world space, then to screen pixels.
                    Vector2 p=RectTransformUtility.WorldToScreenPoint(null,title.transform.TransformPoint(w));
                    min=Vector2.Min(min,p);max=Vector2.Max(max,p);drawn=true;
                }
            }
            if(!drawn)throw new InvalidOperationException("Title contains no rendered glyph triangles");
            return Rect.MinMaxRect(min.x,min.y,max.x,max.y);
        }

        IEnumerator Start()
        {
            report=Path.Combine(GameStorage.Root,"stage-failed-checks.txt");
            Application.logMessageReceived+=Log;
            // Nested enumerators are flattened on this stack, so an exception from any depth is
            // caught by the single try below.
            var routines=new Stack<IEnumerator>();
            routines.Push(Run());
            while(routines.Count>0)
            {
                bool advanced=false;object value=null;Exception error=null;
                try
                {
                    // Only the top enumerator is stepped. Its parent resumes once it is popped.
                    advanced=routines.Peek().MoveNext();
                    if(advanced)value=routines.Peek().Current;
                }
                catch(Exception e)
                {
                    error=e;
                }
                if(error!=null)
                {
                    // The first exception ends the whole run with one failure, recorded along with
                    // its base exception.
                    Check(false,"guarded stage-failure fixture / "+error.GetBaseException());
                    break;
                }
                if(!advanced)
                {
                    var finished=routines.Pop() as IDisposable;
                    // Disposing a finished iterator runs any pending finally blocks.
                    if(finished!=null) finished.Dispose();
                }
                else if(value is IEnumerator child)routines.Push(child);
                else yield return value;
            }
            // After a break, the iterators still on the stack are disposed so their cleanup runs.
            // Disposal errors are recorded instead of thrown.
            while(routines.Count>0)
            {
                try
                {
                    var iterator=routines.Pop() as IDisposable;
                    if(iterator!=null) iterator.Dispose();
                }
                catch(Exception e)
                {
                    Check(false,"fixture disposal / "+e.Message);
                }
            }
            if(app)
            {
                // Stops the app's coroutines and music, puts back the snapshot settings, and
                // re-enables the component disabled in Run.
                app.StopAllCoroutines();app.Music.Stop();app.MenuMusic.Stop();
                if(savedSettings!=null)app.Settings=JsonUtility.FromJson<GameSettings>(savedSettings);
                app.enabled=true;
            }
            Application.logMessageReceived-=Log;
            // The summary line passes only if no earlier check failed.
            Check(!failed,"isolated STAGE FAILED verification complete");
            if(!Application.isEditor)Application.Quit(failed?1:0);
            Destroy(this);
        }

        IEnumerator Run()
        {
            // Waits up to 120 real seconds for the app to exist, be idle, and have a selected song
            // with both a clip and an analysis.
            float deadline=Time.realtimeSinceStartup+120;
            while((!HopSlashApp.Instance||HopSlashApp.Instance.Busy||
                HopSlashApp.Instance.SelectionLoading||
                !HopSlashApp.Instance.Selected?.clip||HopSlashApp.Instance.Selected.analysis==null)
                &&Time.realtimeSinceStartup<deadline)yield return null;
            app=HopSlashApp.Instance;
            if(!app||app.Selected?.clip==null||app.Selected.analysis==null)
            {
                // On timeout, one failure is recorded and the run stops before any settings are
                // touched.
                Check(false,"prepared native song ready");yield break;
            }
            savedSettings=JsonUtility.ToJson(app.Settings);
            // The app component is disabled and the music silenced before the settings are
            // swapped.
            app.enabled=false;app.Music.Stop();app.MenuMusic.Stop();
            // Reduced motion shows the title static at full size, which is what the layout
            // measurements need.
            app.Settings=new GameSettings{master=0,fullscreen=false,noFail=false,reducedMotion=true,fps=60};
            app.ApplySettings(false);
            app.Difficulty=app.Selected.FirstDifficulty;

            // The aspect ratios are 16:9, 16:10, 21:9 and 5:4.
            foreach(var size in new[]{new Vector2Int(1920,1080),new Vector2Int(1600,1000),
                new Vector2Int(2560,1080),new Vector2Int(1280,1024)})
            {
                Screen.SetResolution(size.x,size.y,FullScreenMode.Windowed);
                // Real-time waits keep working whatever the game's time scale is.
                yield return new WaitForSecondsRealtime(.3f);
                Check(Screen.width==size.x&&Screen.height==size.y,
                    "native backbuffer matches the requested aspect ratio / requested="+size+", actual="+Screen.width+"x"+Screen.height);
                app.ScreenState=GameScreen.Failing;
                app.UI.Hud();app.UI.Failure();
                // The canvas rebuild, one frame and end of frame let the title mesh and the
                // screenshot reflect the new layout.
                Canvas.ForceUpdateCanvases();yield return null;yield return new WaitForEndOfFrame();
                var title=Title();
                Check(title&&title.text=="STAGE FAILED"&&title.font==Resources.Load<Font>("Fonts/RoundedMplus1c-Bold")&&title.fontStyle==FontStyle.Bold,
                    "large title uses the existing bundled bold typeface / "+size);
                Rect b=GlyphBounds(title);
                Vector2 centre=new(Screen.width*.5f,Screen.height*.5f);
                Check(Vector2.Distance(b.center,centre)<1.1f,
                    "actual visible glyphs are centred within 1.1 screen pixels / "+size+", bounds="+b);
                // At 1920x1080, for example, the glyphs must be taller than 48.6 px and wider than
                // 540 px, and lie fully on screen.
                Check(b.height>Screen.height*.045f&&b.width>Mathf.Min(Screen.width,Screen.height)*.5f
                    &&b.xMin>=0&&b.xMax<=Screen.width&&b.yMin>=0&&b.yMax<=Screen.height,
                    "large readable one-line title stays entirely inside the screen / "+size);
                Check(title.GetComponent<CanvasGroup>().alpha==1&&title.rectTransform.localScale==Vector3.one,
                    "reduced motion shows the complete centred title without a scale/fade animation / "+size);
                Texture2D shot=ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(GameStorage.Root,
                    "stage-failed-"+size.x+"x"+size.y+".png"),shot.EncodeToPNG());
                Destroy(shot);
            }
            // The window goes back to 1920x1080 before the animation is timed.
            Screen.SetResolution(1920,1080,FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.3f);

            yield return FailureSequence(false);
            yield return FailureSequence(true);
        }

        IEnumerator FailureSequence(bool reduced)
        {
            app.Settings.reducedMotion=reduced;
            // StartRun comes first, so the fail coroutine starts from a live run whose health is
            // already zero.
            app.StartRun();
            app.Health=0;
            app.Music.Stop();

            var method=typeof(HopSlashApp).GetMethod("FailSequence",Members);
            var sequence=(IEnumerator)method.Invoke(app,null);
            // Unity runs a started coroutine up to its first yield at once, so the title and start
            // time can be read straight away.
            app.StartCoroutine(sequence);
            double started=app.FailurePresentationStartedAt;
            var title=Title();
            var group=title.GetComponent<CanvasGroup>();
            Check(app.ScreenState==GameScreen.Failing&&!app.Music.isPlaying,
                "actual failure coroutine stops gameplay and music / reduced="+reduced);
            // Without reduced motion, the title must start at alpha below 0.04 and scale within
            // 0.008 of 0.8. With reduced motion, it must appear at full alpha and full size at
            // once.
            Check(reduced?
                group.alpha==1&&title.rectTransform.localScale==Vector3.one:
                group.alpha<.04f&&Mathf.Abs(title.rectTransform.localScale.x-.8f)<.008f,
                "title begins fully transparent at 80 percent scale, or immediate in reduced motion / reduced="+reduced);

            bool monotonic=true,sameEase=true,fastEase=false;float lastAlpha=group.alpha;int intermediate=0;
            double fullAt=started;
            if(!reduced)
            {
                while(group&&(group.alpha<1||title.rectTransform.localScale!=Vector3.one)
                    &&Time.realtimeSinceStartupAsDouble-started<.6)
                {
                    yield return null;
                    float alpha=group.alpha,scale=title.rectTransform.localScale.x;
                    double elapsed=Time.realtimeSinceStartupAsDouble-started;
                    // Alpha may not fall by more than 0.0001 between frames, and must stay in 0 to
                    // 1 while scale stays in 0.8 to 1.
                    monotonic&=alpha>=lastAlpha-.0001f&&alpha>=0&&alpha<=1&&scale>=.8f&&scale<=1;
                    // Scale must track 0.8 + 0.2 × alpha; for example, alpha 0.5 requires scale
                    // 0.9.
                    sameEase&=Mathf.Abs(scale-(.8f+.2f*alpha))<.0001f;
                    if(alpha>.02f&&alpha<.99f)
                    {
                        intermediate++;
                        // Between 20 and 130 ms, some frame must run ahead of a linear 180 ms ramp
                        // plus 0.08. At 90 ms that threshold is 0.5 + 0.08 = 0.58.
                        if(elapsed>.02&&elapsed<.13&&alpha>elapsed/.18+.08)fastEase=true;
                    }
                    lastAlpha=alpha;
                }
                // The entrance is only sampled for 0.6 s, so a stalled animation still ends the
                // loop and fails the next checks.
                fullAt=Time.realtimeSinceStartupAsDouble;
                Check(intermediate>=2&monotonic&sameEase&fastEase,
                    "native frames ease out quickly, alpha and scale advance together without overshoot");
                // Full opacity must arrive between 150 ms and 290 ms after the start.
                Check(fullAt-started>=.15&&fullAt-started<.29&&group.alpha==1&&title.rectTransform.localScale==Vector3.one,
                    "entrance reaches full opacity and full size in about 180 ms / actual="+((fullAt-started).ToString("F3")));
                app.UI.Hud();app.UI.Failure();
                title=Title();group=title.GetComponent<CanvasGroup>();
                Check(group.alpha==1&&title.rectTransform.localScale==Vector3.one,
                    "redrawing a settled failure HUD keeps the fully visible title");
            }

            // The wait of 0.85 s falls short of the one-second hold, so the title must still be
            // showing.
            yield return new WaitForSecondsRealtime(.85f);
            Check(app.ScreenState==GameScreen.Failing&&Title()&&Title().GetComponent<CanvasGroup>().alpha==1,
                "full-size title remains visible through the one-second hold / reduced="+reduced);
            float deadline=Time.realtimeSinceStartup+2;
            while(app.ScreenState==GameScreen.Failing&&Time.realtimeSinceStartup<deadline)yield return null;
            // With reduced motion, fullAt stays equal to the start time, because the title is full
            // at once.
            double held=Time.realtimeSinceStartupAsDouble-fullAt;
            Check(app.ScreenState==GameScreen.Results&&app.Failed&&app.Rank=="F"&&!Title(),
                "real failure exits to the failed result instead of leaving a stale overlay / reduced="+reduced);
            // Allows about one second, from 0.92 s up to 1.16 s, measured from full size.
            Check(held>=.92&&held<1.16,
                "result transition occurs after about one complete second at full size / reduced="+reduced+", held="+held.ToString("F3"));
            yield return null;
        }
    }
}
