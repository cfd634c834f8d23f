/*
 * Runs a one-shot render check, only when isolated storage is active and the launch arguments
 * include the verification flag, that cloud lighting shows no large single-frame jump where sun
 * and moon trade strength. A stack-driven coroutine waits for the app to finish loading, then
 * forces fixed settings and a 1920x1080 window. For each of two phases it renders three frames
 * through the production camera into an offscreen target and reads them back, plus one extra frame
 * with the cloud sea hidden. Pixel differences inside fixed regions become PASS/FAIL lines and
 * JSON metrics, and camera, settings and screen state are restored before a standalone player
 * quits with the result code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HopSlash
{
    /// <summary>Isolated native raster/readback proof without architecture or post effects.</summary>
    public sealed class SkyCloudHandoverVerification : MonoBehaviour
    {
        /// <summary>
        /// Ordered result lines; each Check appends one and, once the report path exists, the whole
        /// list is rewritten to disk.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        private readonly Metrics metrics = new Metrics();
        /// <summary>
        /// Width and Height size both the render target and the region maths; FramePhase is the
        /// day-phase step between consecutive captures.
        /// </summary>
        private const int Width=1920,Height=1080; private const float FramePhase=2.7777778e-05f;
        private const float SunsetCrossing=0.54404366f,SunriseCrossing=0.95595634f;
        /// <summary>
        /// State shared by Start, Run and Crossing; originalSettings stays null until Run has
        /// snapshotted the settings, which tells Start whether anything needs restoring.
        /// </summary>
        private HopSlashApp app; private SkyRuinsStage ruins; private string folder,report,originalSettings; private bool failed,wasActive,previousAppEnabled;
        private int previousWidth,previousHeight; private FullScreenMode previousMode;
        /// <summary>
        /// Invoked after the first scene loads; both conditions must hold, otherwise nothing is
        /// created, and the new component's Start drives the whole run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]private static void Begin(){
            if(!GameStorage.Isolated||!Environment.GetCommandLineArgs().Contains("--verify-cloud-handover"))return;
            new GameObject("Explicit isolated cloud handover verification").AddComponent<SkyCloudHandoverVerification>();
        }
        /// <summary>
        /// A failure is sticky through failed; rewriting the report and metrics on every call
        /// leaves the latest state on disk even if the process later stops.
        /// </summary>
        private void Check(bool ok,string description){failed|=!ok;checks.Add((ok?"PASS ":"FAIL ")+description);if(report==null)return;File.WriteAllLines(report,checks);File.WriteAllText(Path.Combine(folder,"cloud-handover-metrics.json"),JsonUtility.ToJson(metrics,true));}
        /// <summary>
        /// Subscribed only while Start runs, so errors, asserts and exceptions logged during
        /// verification count as failures.
        /// </summary>
        private void Log(string message,string stack,LogType type){if(type==LogType.Exception||type==LogType.Error||type==LogType.Assert)Check(false,"runtime: "+message);}

        /// <summary>
        /// Renders the camera into target, then reads it back, because ReadPixels copies from
        /// RenderTexture.active; the previous active texture is restored in every case, and the
        /// caller owns and must destroy the returned texture.
        /// </summary>
        private static Texture2D Capture(Camera camera,RenderTexture target) {
            RenderPipeline.SubmitRenderRequest(camera,new UniversalRenderPipeline.SingleCameraRequest{destination=target});
            var previous=RenderTexture.active; var result=new Texture2D(target.width,target.height,TextureFormat.RGBA32,false);
            try{RenderTexture.active=target;result.ReadPixels(new Rect(0,0,target.width,target.height),0,0,false);result.Apply(false,false);return result;}
            catch{Destroy(result);throw;}
            finally{RenderTexture.active=previous;}
        }

        // Keep ROIs away from horizon line ghosts and large camera-dependent parallax.
        private static bool CloudROI(int x,int y,bool seaOnly=false) {
            // Samples pixel centres: x=100 gives u=100.5/1920, about 0.052, inside the left band;
            // y=540 gives v about 0.5, outside both bands.
            float u=(x+.5f)/Width,v=(y+.5f)/Height;
            // Accepts left or right side bands crossed with a lower band and an upper band;
            // seaOnly drops the upper band.
            return (((u>.03f&&u<.34f)||(u>.66f&&u<.97f))&&((v>.08f&&v<.42f)||(!seaOnly&&v>.67f&&v<.94f)));
        }
        /// <summary>
        /// Compares RGB per channel inside the cloud regions, ignoring alpha; both arrays are read
        /// as row-major Width*Height images.
        /// </summary>
        private static void Difference(Color32[] a,Color32[] b,out int count,out float mean,out int maximum) {
            long total=0;count=0;maximum=0;
            for(int y=0;y<Height;++y)for(int x=0;x<Width;++x)if(CloudROI(x,y)){
                int i=y*Width+x;int dr=Mathf.Abs(a[i].r-b[i].r);int dg=Mathf.Abs(a[i].g-b[i].g);int db=Mathf.Abs(a[i].b-b[i].b);
                total+=dr+dg+db;maximum=Mathf.Max(maximum,Mathf.Max(dr,Mathf.Max(dg,db)));++count;
            }
            // Mean is per channel: one pixel differing by 3, 0 and 3 gives total 6 and mean 6/3 =
            // 2; with no region pixels it is NaN.
            mean=count>0?total/(count*3f):float.NaN;
        }

        /// <summary>
        /// Renders one crossing: saves camera, material and scene state, takes three phase-stepped
        /// captures plus a no-sea capture, records metrics and checks, and restores everything in
        /// finally.
        /// </summary>
        private void Crossing(string label,float phase) {
            var camera=app.Stage.Camera;var additional=camera.GetUniversalAdditionalCameraData();var sea=ruins.GetComponentsInChildren<Renderer>(true).First(r=>r.name=="Cloud sea beneath ruins");
            var canvases=app.UI.GetComponentsInChildren<Canvas>(true).Where(c=>c.enabled).ToArray();
            // Captured before the try so the finally block can put them back even when a capture
            // throws.
            int previousMask=camera.cullingMask;var previousPost=additional.renderPostProcessing;bool previousSea=sea.enabled;var previousAA=additional.antialiasing;
            float previousPhase=ruins.DayPhase;
            // Textures and target are declared outside the try so finally can destroy whatever was
            // created before a failure.
            var cloudMaterial=ruins.CloudRendering; bool previousTemporal=cloudMaterial&&cloudMaterial.TemporalEnabled; var captures=new Texture2D[3];Texture2D absentCapture=null;RenderTexture target=null;
            var row=new CrossingMetric{name=label,phase=phase,width=Width,height=Height,seaOffsetBefore=ruins.CloudSeaOffset,skyOffsetBefore=ruins.SkyCloudOffset};
            try{
                // Force fresh references for both integrals; an older full-frame result may be one phase stale.
                if(cloudMaterial){cloudMaterial.TemporalEnabled=false;cloudMaterial.InvalidateHistory();}
                // Hides enabled canvases, removes layers 29 and 30 from the culling mask, and
                // turns off post-processing and anti-aliasing so only scene lighting affects the
                // pixels.
                foreach(var c in canvases)c.enabled=false;camera.cullingMask=previousMask&~((1<<29)|(1<<30));additional.renderPostProcessing=false;additional.antialiasing=AntialiasingMode.None;sea.enabled=true;
                target=new RenderTexture(Width,Height,24,RenderTextureFormat.ARGB32){name="Native cloud key handover",antiAliasing=1};target.Create();
                // Recorded as a result only; the captures still proceed if it fails.
                Check(RenderPipeline.SupportsRenderRequest(camera,new UniversalRenderPipeline.SingleCameraRequest{destination=target}),label+" actual production camera supports native URP render requests");
                for(int frame=0;frame<3;++frame){
                    // Frames 0, 1 and 2 sit at phase - FramePhase, phase and phase + FramePhase.
                    ruins.SetDayPhaseForVerification(phase+(frame-1)*FramePhase);
                    // Globals are read after setting the phase, so the sun/moon powers match the
                    // captured frames for the opposite-side check.
                    if(frame==0){row.sunPowerBefore=Shader.GetGlobalFloat("_SkyRuinsSunIntensity");row.moonPowerBefore=Shader.GetGlobalFloat("_SkyRuinsMoonIntensity");}
                    if(frame==2){row.sunPowerAfter=Shader.GetGlobalFloat("_SkyRuinsSunIntensity");row.moonPowerAfter=Shader.GetGlobalFloat("_SkyRuinsMoonIntensity");}
                    // Writes files such as cloud-sunset-center.png.
                    captures[frame]=Capture(camera,target);File.WriteAllBytes(Path.Combine(folder,"cloud-"+label+"-"+new[]{"before","center","after"}[frame]+".png"),captures[frame].EncodeToPNG());
                    if(frame==1){
                        // Keep other subsystems at their center-phase point while changing only sea presence.
                        row.rasterDivisor=cloudMaterial?Mathf.Clamp(cloudMaterial.RasterDivisor,2,4):0;row.cloudWidth=cloudMaterial?cloudMaterial.LastLowWidth:0;row.cloudHeight=cloudMaterial?cloudMaterial.LastLowHeight:0;
                        // Expected low-resolution size is a ceiling division: divisor 2 gives
                        // 960x540, divisor 3 gives (1920+2)/3 = 640 by (1080+2)/3 = 360; both
                        // buffers must also be from this frame and not temporally eligible.
                        Check(cloudMaterial&&!cloudMaterial.LastUpperTemporalEligible&&!cloudMaterial.LastSeaTemporalEligible&&cloudMaterial.LastUpperFrame==Time.frameCount&&cloudMaterial.LastSeaFrame==Time.frameCount&&row.cloudWidth==(Width+row.rasterDivisor-1)/row.rasterDivisor&&row.cloudHeight==(Height+row.rasterDivisor-1)/row.rasterDivisor,label+" current atmospheric raster buffers render fresh integrals at their configured divisor");
                        // The sea is hidden only for this extra capture and shown again before
                        // frame 2.
                        sea.enabled=false;absentCapture=Capture(camera,target);sea.enabled=true;
                    }
                }
                var before=captures[0].GetPixels32();var center=captures[1].GetPixels32();var after=captures[2].GetPixels32();var absent=absentCapture.GetPixels32();
                // Only the first call stores the region pixel count; the second uses the same
                // regions and discards it.
                Difference(before,center,out row.roiPixels,out row.beforeToCenterMeanDifference,out row.beforeToCenterMaximumDifference);
                Difference(center,after,out _,out row.centerToAfterMeanDifference,out row.centerToAfterMaximumDifference);
                int visibleSea=0;
                // Counts sea-region pixels where removing the sea changes any channel by more than
                // 2 of 255; the check below needs over 3% of that region, so the zero-jump result is not
                // explained by clouds being invisible.
                for(int y=0;y<Height;++y)for(int x=0;x<Width;++x)if(CloudROI(x,y,true)){++visibleSea;int i=y*Width+x;if(Mathf.Max(Mathf.Abs(center[i].r-absent[i].r),Mathf.Max(Mathf.Abs(center[i].g-absent[i].g),Mathf.Abs(center[i].b-absent[i].b)))>2)++row.visibleSeaDifferencePixels;}
                row.seaOffsetAfter=ruins.CloudSeaOffset;row.skyOffsetAfter=ruins.SkyCloudOffset;metrics.crossings.Add(row);
                // The sun-minus-moon differences must change sign: 0.2 before and -0.2 after give
                // a product of -0.04, which passes; equal powers at either end give 0 and fail.
                bool opposite=(row.sunPowerBefore-row.moonPowerBefore)*(row.sunPowerAfter-row.moonPowerAfter)<0f;
                Check(opposite,label+" captured phases lie on opposite sides of the real sun/moon equal-power handover");
                Check(row.seaOffsetBefore==row.seaOffsetAfter&&row.skyOffsetBefore==row.skyOffsetAfter,label+" cloud sea and upper weather offsets remain exactly fixed across lighting changes");
                Check(row.visibleSeaDifferencePixels>visibleSea*.03f,label+" real visible cloud sea prevents a vacuous absent-cloud comparison ("+row.visibleSeaDifferencePixels+" pixels)");
                // Passes only with over 100000 region pixels, mean differences under 2 of 255 and
                // per-channel maxima of at most 12 for both steps.
                Check(row.roiPixels>100000&&row.beforeToCenterMeanDifference<2f&&row.centerToAfterMeanDifference<2f&&row.beforeToCenterMaximumDifference<=12&&row.centerToAfterMaximumDifference<=12,
                    label+" native cloud lighting has no large single-frame jump (mean8bit "+row.beforeToCenterMeanDifference.ToString("F4")+" / "+row.centerToAfterMeanDifference.ToString("F4")+", max "+row.beforeToCenterMaximumDifference+" / "+row.centerToAfterMaximumDifference+")");
            } finally {
                // History is invalidated again so later frames do not reuse buffers rendered under
                // verification settings.
                if(cloudMaterial){cloudMaterial.TemporalEnabled=previousTemporal;cloudMaterial.InvalidateHistory();}
                camera.cullingMask=previousMask;additional.renderPostProcessing=previousPost;additional.antialiasing=previousAA;
                // Canvases are null-checked before re-enabling, and the day phase returns to its
                // value from before the crossing.
                sea.enabled=previousSea;foreach(var c in canvases)if(c)c.enabled=true;ruins.SetDayPhaseForVerification(previousPhase);
                foreach(var texture in captures)if(texture)Destroy(texture);
                if(absentCapture)Destroy(absentCapture);
                if(target){target.Release();Destroy(target);}
            }
        }
        private IEnumerator Run(){
            float deadline=Time.realtimeSinceStartup+180f;
            // Polls each frame until the app exists, is idle and has a selected clip, failing
            // after 180 seconds of real time.
            while((app=HopSlashApp.Instance)==null||app.Busy||app.SelectionLoading||app.LibraryPreloading||app.Selected?.clip==null){if(Time.realtimeSinceStartup>deadline){Check(false,"bundled demo startup within 180 seconds");yield break;}yield return null;}
            // Settings are kept as JSON so the restored copy can be compared exactly at the end.
            originalSettings=JsonUtility.ToJson(app.Settings);previousAppEnabled=app.enabled;previousWidth=Screen.width;previousHeight=Screen.height;previousMode=Screen.fullScreenMode;
            app.Settings.stage=2;app.Settings.quality=2;app.Settings.fullscreen=false;app.Settings.vSync=false;app.Settings.fps=-1;
            app.Settings.reducedMotion=false;app.Settings.backgroundDim=.2f;
            app.Settings.fov=75f;
            // The real-time wait gives the resolution change time to apply before the size check.
            app.ApplySettings(false);app.GoHome();Screen.SetResolution(Width,Height,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(.7f);
            ruins=app.Stage.GetComponentInChildren<SkyRuinsStage>(true);
            Check(ruins&&ruins.ModelsReady&&Screen.width==Width&&Screen.height==Height,"real SKY RUINS geometry and native 1920x1080 surface ready");
            // The app component is disabled for both crossings; Start sets it back to its earlier
            // enabled state.
            if(!ruins||!ruins.ModelsReady)yield break;app.enabled=false;
            Crossing("sunset",SunsetCrossing);
            Crossing("sunrise",SunriseCrossing);
        }
        /// <summary>
        /// Drives Run through its own stack instead of Unity's coroutine nesting, so an exception
        /// from any level becomes a failed check and cleanup still runs.
        /// </summary>
        private IEnumerator Start() {
            folder=Path.Combine(GameStorage.Root,"Verification");Directory.CreateDirectory(folder);report=Path.Combine(folder,"cloud-handover-checks.txt");
            wasActive=VerificationRunner.Active;VerificationRunner.Active=true;Application.logMessageReceived+=Log;
            var routines=new Stack<IEnumerator>();routines.Push(Run());
            while(routines.Count>0){
                bool next;
                // MoveNext is called apart from the yield because C# allows no yield return inside
                // a try that has a catch.
                try{next=routines.Peek().MoveNext();}catch(Exception e){Check(false,"verification exception: "+e.GetBaseException().Message);break;}
                if(!next){(routines.Pop() as IDisposable)?.Dispose();continue;}
                // Nested enumerators are run here; any other yielded value, such as a wait, is
                // passed on to Unity.
                object child=routines.Peek().Current;if(child is IEnumerator nested){routines.Push(nested);continue;}
                yield return child;
            }
            while(routines.Count>0)(routines.Pop() as IDisposable)?.Dispose();
            // Skipped when Run ended before taking the settings snapshot.
            if(app&&originalSettings!=null){
                app.Settings=JsonUtility.FromJson<GameSettings>(originalSettings);app.ApplySettings(false);app.enabled=previousAppEnabled;
                Screen.SetResolution(previousWidth,previousHeight,previousMode);Check(JsonUtility.ToJson(app.Settings)==originalSettings,"isolated settings restored without saving verification changes");
            }
            Check(!failed,"isolated native cloud handover regression complete");
            Application.logMessageReceived-=Log;VerificationRunner.Active=wasActive;
            // Exit code 1 marks any failure; in the editor only this object is destroyed.
            if(!Application.isEditor)Application.Quit(failed?1:0);Destroy(gameObject);
        }

        /// <summary>
        /// Public fields are needed for JsonUtility to serialize each crossing's numbers.
        /// </summary>
        [Serializable] private sealed class CrossingMetric{public string name;public float phase;public float sunPowerBefore,moonPowerBefore,sunPowerAfter,moonPowerAfter;public int width,height,rasterDivisor,cloudWidth,cloudHeight,roiPixels;public float beforeToCenterMeanDifference,centerToAfterMeanDifference;public int beforeToCenterMaximumDifference,centerToAfterMaximumDifference,visibleSeaDifferencePixels;public Vector3 seaOffsetBefore,seaOffsetAfter,skyOffsetBefore,skyOffsetAfter;}
        [Serializable] private sealed class Metrics{public string scope="Real production cloud shaders and camera, native 1920x1080. Architecture layers and post effects are omitted only to isolate cloud skin lighting. Temporal reuse is disabled for these fresh integrals, so stale history cannot hide a lighting jump. Sun/moon phases straddle the independently calculated actual brighter-key crossover by one 60Hz frame each. Density, sky wind, camera and sea travel are fixed between requests. Numerical bounds supplement six actual images; they do not certify all moving views or temporal reprojection.";public List<CrossingMetric> crossings=new List<CrossingMetric>();}
    }
}
