/*
 * Runs revision-specific coroutine checks of cut grading and gameplay display, each recorded
 * through Check. Pure geometry is tested first through HitMath.Points. Then a practice run is
 * started with pinned settings, and CutCase sends probe cuts through ProcessProbe against the
 * app's private active-note list, which is read by reflection. Probe notes are cleared and the
 * saved settings restored before the gameplay HUD and results screen are inspected. Screenshots
 * are captured along the way, and the app is returned to the library at the end.
 */
using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Text.RegularExpressions; using UnityEngine; using UnityEngine.InputSystem; using UnityEngine.SceneManagement; using UnityEngine.UI;
namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        /// <summary>
        /// Must run as a coroutine because the settings, UI and results steps each wait whole
        /// frames with yield before inspecting the scene.
        /// </summary>
        IEnumerator RevisionV11Checks()
        {
            // Fixed-reach centre/corner classification, independent of the neutral-precision
            // results display and including off-centre cuts of the large PERFECT circle.
            bool allGeometry=true;
            // Thirty-two angles spaced π/16 apart cover one full turn, from 0 to 31π/16, so every
            // direction around the PERFECT boundary is probed.
            foreach (float a in Enumerable.Range(0,32).Select(i=>i*Mathf.PI/16f))
            {
                Vector3 circle=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0)*.53f;
                // Straddles radius .53 on both sides; at angle 0 this gives .5295, which must
                // score 100, and .5305, which must score 80.
                allGeometry &= HitMath.Points(circle*.999f)==100 && HitMath.Points(circle*1.001f)==80;
            }
            // The point (.36,.36) has length about .509, which lies inside .53, so an off-centre
            // diagonal still scores 100.
            Check(allGeometry && HitMath.Points(Vector3.zero)==100 && HitMath.Points(new Vector3(.36f,.36f))==100,
                "PERFECT includes off-centre diagonal cuts while retaining a precise circular boundary");
            // Each corner point has length about .566, beyond .53, so all four quadrants must fall
            // to 80.
            Check(new Vector3[]{new Vector3(.4f,.4f),new Vector3(-.4f,.4f),new Vector3(.4f,-.4f),new Vector3(-.4f,-.4f)}.All(p=>HitMath.Points(p)==80),
                "All four corner regions grade GOOD");
            Check(new RunScoring(0,0,1f).Score==0,"An empty chart has a valid zero score");
            string original=JsonUtility.ToJson(app.Settings); int originalDifficulty=app.Difficulty;
            // Pins approach, cut depth and every modifier so probe results do not depend on user
            // preferences.
            app.Settings.approach=5; app.Settings.cutDepth=1.05f; app.Settings.freeDirection=false; app.Settings.noFail=false;
            app.Settings.nightcore=app.Settings.halfTime=app.Settings.hardcore=app.Settings.mirror=false;
            app.Difficulty=6; app.ApplySettings(false); app.StartRun(); app.IsPractice=true;
            // Two frames let StartRun take effect before notes are probed.
            yield return null; yield return null;
            var flags=BindingFlags.Instance|BindingFlags.NonPublic;
            var live=(List<HopSlashApp.LiveNote>)typeof(HopSlashApp).GetField("active",flags).GetValue(app);

            // Actual controller collision bounds: all eight audited diagonals and all three
            // note sizes, advancing into the plane.  Centre and extremal corners of the large
            // PERFECT area receive PERFECT; all four corner regions receive GOOD; reversing a
            // directional arrow is still rejected while centre dots accept direction.
            bool actualGeometry=true, fourCorners=true;
            // Three note scales times eight direction steps gives 24 combinations, each tested for
            // the centre, diagonal and corner cases.
            foreach (float scale in new[]{.85f,1f,1.15f}) foreach (int step in Enumerable.Range(0,8))
            {
                var mid=CutCase(Vector2.zero,0,step,scale,false);
                actualGeometry &= mid.hits==1 && mid.perfects==1 && mid.score==500;
                var diagonal=CutCase(new Vector2(.36f,.36f),0,step,scale,false);
                actualGeometry &= diagonal.hits==1 && diagonal.perfects==1;
                var corner=CutCase(new Vector2(.4f,.4f),0,step,scale,false);
                fourCorners &= corner.hits==1 && corner.goods==1 && corner.score==100;
            }
            Check(actualGeometry && fourCorners,"Actual blade collisions classify centre/corner correctly at all eight rotations and three note sizes");
            // Offsets of -.1 and +.1 must still land within reach and score the same as an on-time
            // cut.
            var early=CutCase(Vector2.zero,-.1f,0,1,false); var onTime=CutCase(Vector2.zero,0,0,1,false); var late=CutCase(Vector2.zero,.1f,0,1,false);
            Check(early.perfects==1 && onTime.perfects==1 && late.perfects==1 && early.score==late.score, "Early, on-time and late centre cuts within the fixed physical reach have identical PERFECT scores");
            // An offset of .2 lies outside the reach, so no note should register a cut.
            var outsideReach=CutCase(Vector2.zero,.2f,0,1,false);
            Check(outsideReach.hits==0, "Notes outside physical saber reach cannot be cut");
            // With reverse set, direction 0 must register no hit, while direction -1 must register
            // one.
            Check(CutCase(Vector2.zero,0,0,1,true).hits==0 && CutCase(Vector2.zero,0,-1,1,true).hits==1,"Direction arrows still reject reversed cuts while dots accept them");
            // Probe notes are cleared before settings are restored, so none remain in the run.
            typeof(HopSlashApp).GetMethod("ClearNotes",flags).Invoke(app,null);
            app.Settings = JsonUtility.FromJson<GameSettings>(original); app.Difficulty=originalDifficulty; app.ApplySettings(false);

            // Feeds a screen position near the centre, then waits two frames so the HUD has
            // updated before the pointer checks.
            Queue(new Vector2(Screen.width*.55f,Screen.height*.48f),0);
            yield return null; yield return null;
            var pointer=app.UI.GetComponentInChildren<GameplayUiPointer>();
            Check(pointer && !pointer.enabled && pointer.GetComponentsInChildren<RingGraphic>().Length==0,
                "No circular pointer or other cursor graphic is drawn over the saber");
            app.UI.Judgement("PERFECT"); yield return null; yield return null;
            // First throws if no Text is named "Cut judgement", which aborts the coroutine rather
            // than failing a Check.
            var judgement=app.UI.GetComponentsInChildren<Text>().First(t=>t.name=="Cut judgement");
            Check(string.IsNullOrEmpty(judgement.text),"PERFECT lettering is absent from gameplay");
            Check(!app.UI.GetComponentsInChildren<Text>().Any(t=>t.text.Contains("EARLY")||t.text.Contains("LATE")||t.text.EndsWith(" ms")),"Gameplay no longer displays delay or EARLY/LATE text");
            var songTitle=app.UI.GetComponentsInChildren<Text>().First(t=>t.name=="Playing song title");
            Check(songTitle.fontSize>=18 && songTitle.color.a>.95f && songTitle.GetComponent<Shadow>(),"Playing song title has larger bright lettering with a dark contrast shadow");
            yield return Capture("v11-perfect.png");
            app.UI.Judgement("GOOD"); yield return null;
            Check(string.IsNullOrEmpty(judgement.text),"GOOD lettering is absent from gameplay");
            yield return Capture("v11-good.png");

            // Ends the run on its non-failing path and waits one frame so the results UI exists
            // before it is scanned.
            app.Finish(false); yield return null;
            Check(!app.UI.GetComponentsInChildren<Text>().Any(t=>t.text.Contains("3,000,000")||t.text.StartsWith("/ ")),"Results display earned score without a maximum value");
            Check(app.UI.GetComponentInChildren<ResultPrecisionGraphic>()!=null && !app.UI.GetComponentsInChildren<Text>().Any(t=>t.text.Contains(" ms")||t.text.Contains("CUT TIMING")),"Results show cut position precision instead of timing grades");
            yield return Capture("v11-results.png"); app.GoLibrary();

        }

        /// <summary>
        /// One probe cut through the real collision path (ProcessProbe): hits counts the notes cut,
        /// perfects the PERFECT count, goods the GOOD count and score the single-note score.
        /// </summary>
        (int hits, int perfects, int goods, long score) CutCase(Vector2 local, float offset, int direction, float size, bool reverse)
        {
            // The active list is fetched again on every call, so each probe sees the live note
            // list at that moment.
            var flags=BindingFlags.Instance|BindingFlags.NonPublic;
            var live=(List<HopSlashApp.LiveNote>)typeof(HopSlashApp).GetField("active",flags).GetValue(app);
            var probe=ProcessProbe(flags,live,local,offset,direction,size,reverse);
            // Renames the probe's reward to hits and good to goods in the returned tuple.
            return (probe.reward,probe.perfects,probe.good,probe.score);
        }
    }
}
