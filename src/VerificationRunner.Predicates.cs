using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        /// <summary>
        /// Holds the predicates and selectors the checks use. Each static delegate field sits
        /// beside an instance method that implements the same test, all on the single shared
        /// Instance.
        /// </summary>
        [Serializable]
        private sealed class Lambdas
        {
            public static readonly VerificationRunner.Lambdas Instance = new VerificationRunner.Lambdas();

            public static Func<InputField, bool> inputFieldPredicate1;

            public static Func<CoverImage, bool> coverImagePredicate;

            public static Func<Renderer, bool> handrailRendererPredicate;

            public static Func<Transform, bool> glacierTransformPredicate;

            public static Func<MeshFilter, bool> angularMeshPredicate;

            public static Func<Vector3, bool> axisAlignedNormalPredicate;

            public static Func<Renderer, bool> paperLightPredicate;

            public static Func<SongEntry, bool> songEntryPredicate;

            public static Func<Button, bool> buttonPredicate1;

            public static Func<Button, bool> buttonPredicate2;

            public static Func<Button, bool> buttonPredicate3;

            public static Func<Button, float> buttonMetric1;

            public static Func<Slider, bool> sliderPredicate1;

            public static Func<Button, bool> buttonPredicate4;

            public static Func<InputField, bool> inputFieldPredicate2;

            public static Func<InputField, bool> inputFieldPredicate3;

            public static Func<Slider, bool> sliderPredicate2;

            public static Func<Slider, bool> sliderPredicate3;

            public static Func<Image, bool> imagePredicate;

            public static Func<Slider, bool> sliderPredicate4;

            public static Func<string, bool> stringPredicate1;

            public static Func<string, bool> stringPredicate2;

            public static Func<string, bool> stringPredicate3;

            public static Func<string, bool> stringPredicate4;

            public static Func<string, bool> stringPredicate5;

            public static Func<string, bool> stringPredicate6;

            public static Func<string, bool> stringPredicate7;

            public static Func<string, bool> stringPredicate8;

            public static Func<string, bool> stringPredicate9;

            public static Func<SlashNote, bool> notePredicate1;

            public static Func<SlashNote, int> noteKey1;

            public static Func<IGrouping<int, SlashNote>, int> noteGroupCount;

            public static Func<SlashNote, bool> notePredicate2;

            public static Func<SlashNote, int> noteKey2;

            public static Func<SlashNote, int> noteKey3;

            public static Func<SlashNote, SlashNote, float> notePairMetric1;

            public static Func<Slider, bool> sliderPredicate5;

            public static Func<InputField, bool> inputFieldPredicate4;

            public static Func<InputField, bool> inputFieldPredicate5;

            public static Func<UnityEngine.EventSystems.RaycastResult, string> raycastName1;

            public static Func<Button, bool> buttonPredicate5;

            public static Func<InputField, bool> inputFieldPredicate6;

            public static Func<Button, bool> buttonPredicate6;

            public static Func<Vector3, bool> vectorPredicate1;

            public static Func<Vector3, bool> vectorPredicate2;

            public static Func<string, bool> stringPredicate10;

            public static Func<string, bool> stringPredicate11;

            public static Func<InputField, bool> inputFieldPredicate7;

            public static Func<SlashNote, bool> notePredicate3;

            public static Func<Button, bool> buttonPredicate7;

            public static Func<UnityEngine.EventSystems.RaycastResult, string> raycastName2;

            public static Func<Slider, bool> sliderPredicate6;

            public static Func<RectTransform, bool> rectPredicate1;

            public static Func<Slider, bool> sliderPredicate7;

            public static Func<RunRecord, RunRecord, bool> recordPairPredicate;

            public static Func<bool, bool> flagPredicate1;

            public static Func<Button, bool> buttonPredicate8;

            public static Func<Button, bool> buttonPredicate9;

            public static Func<Text, bool> textPredicate1;

            public static Func<int, float> sixteenthAngle;

            public static Func<Vector3, bool> eightyPointHitPredicate;

            public static Func<Text, bool> cutJudgementTextPredicate;

            public static Func<Text, bool> timingTextPredicate;

            public static Func<Text, bool> songTitleTextPredicate;

            public static Func<Text, bool> scoreTextPredicate;

            public static Func<Text, bool> cutTimingTextPredicate;

            public static Func<NavMorph, Vector2> navMorphPosition;

            public static Func<NavMorph, bool> navMorphPredicate1;

            public static Func<Button, bool> buttonPredicate10;

            public static Func<NavMorph, bool> navMorphPredicate2;

            public static Func<NavMorph, bool> navMorphPredicate3;

            public static Func<Button, bool> buttonPredicate11;

            public static Func<Button, bool> buttonPredicate12;

            public static Func<Button, bool> buttonPredicate13;

            public static Func<Button, bool> buttonPredicate14;

            public static Func<Text, bool> textPredicate2;

            public static Func<Button, bool> buttonPredicate15;

            public static Func<Text, bool> textPredicate3;

            public static Func<Text, bool> textPredicate4;

            public static Func<Button, bool> buttonPredicate16;

            public static Func<Button, bool> buttonPredicate17;

            public static Func<Button, bool> buttonPredicate18;

            public static Func<Button, bool> buttonPredicate19;

            public static Func<RectTransform, bool> rectPredicate2;

            public static Func<RectTransform, bool> rectPredicate3;

            public static Func<Button, bool> buttonPredicate20;

            public static Func<int, SlashNote> noteFactory;

            public static Func<SlashNote, bool> notePredicate4;

            public static Func<bool, bool> flagPredicate2;

            public static Func<Text, bool> textPredicate5;

            public static Func<Button, bool> buttonPredicate21;

            public static Func<Button, bool> buttonPredicate22;

            public static Func<Button, bool> buttonPredicate23;

            public static Func<Button, int> buttonIndex1;

            public static Func<Button, bool> buttonPredicate24;

            public static Func<Button, bool> buttonPredicate25;

            public static Func<Button, bool> buttonPredicate26;

            public static Func<Text, bool> textPredicate6;

            public static Func<NeonSurface, bool> neonSurfacePredicate;

            public static Func<Text, bool> textPredicate7;

            public static Func<Slider, bool> sliderPredicate8;

            public static Func<Text, bool> textPredicate8;

            public static Func<Text, bool> textPredicate9;

            public static Func<Button, Vector2> buttonPosition;

            public static Func<Button, bool> buttonPredicate27;

            public static Func<NavMorph, bool> navMorphPredicate4;

            public static Func<Button, bool> buttonPredicate28;

            public static Func<Button, bool> buttonPredicate29;

            public static Func<Button, bool> buttonPredicate30;

            public static Func<Text, bool> textPredicate10;

            public static Func<Button, bool> buttonPredicate31;

            public static Func<Button, bool> buttonPredicate32;

            public static Func<Button, bool> buttonPredicate33;

            public static Func<Button, int> buttonIndex2;

            public static Func<Button, bool> buttonPredicate34;

            public static Func<Text, bool> textPredicate11;

            public static Func<SmoothScrollRect, bool> scrollRectPredicate;

            public static Func<Button, bool> buttonPredicate35;

            public static Func<Button, bool> buttonPredicate36;

            public static Func<Button, string> buttonLabel;

            public static Func<Vector3, Vector3, float> vectorDistance;

            public static Func<float, bool> valuePredicate1;

            public static Func<Button, float> buttonMetric2;

            public static Func<float, bool> valuePredicate2;

            public static Func<Button, bool> buttonPredicate37;

            public static Func<PlayMods, bool> playModsPredicate;

            public static Func<Text, bool> textPredicate12;

            public static Func<Text, bool> textPredicate13;

            public static Action<string> stringAction;

            public static Func<Button, bool> homeMenuButtonPredicate;

            public static Func<Button, float> buttonTop;

            public static Func<Button, float> buttonBottom;

            public static Func<Text, bool> audioResetTextPredicate;

            public static Func<Text, bool> placementLabelPredicate;

            public static Func<Button, bool> playRecordButtonPredicate;

            public static Func<Text, bool> rankATextPredicate;

            public static Func<Text, bool> scoreValueTextPredicate;

            public static Func<Text, bool> nowTextPredicate;

            public static Func<SymbolGraphic, bool> noFailSymbolPredicate;

            public static Func<SymbolGraphic, bool> nightcoreSymbolPredicate;

            public static Func<SymbolGraphic, bool> mirrorSymbolPredicate;

            public static Func<Text, Vector2> textPosition;

            public static Func<float, bool> tinyDistancePredicate;

            public static Func<Text, bool> comboOrAccuracyTextPredicate;

            public static Func<Text, bool> visibleTextPredicate;

            public static Func<Text, bool> scoreValueTextPredicate2;

            public static Func<Text, bool> comboTextPredicate;

            public static Func<Text, bool> accuracyTextPredicate;

            public static Func<Text, bool> rankATextPredicate2;

            public static Func<Text, bool> nowTextPredicate2;

            public static Func<Text, bool> maxComboLabelPredicate;

            public static Func<Text, bool> accuracyLabelPredicate;

            public static Func<Button, bool> rankBRecordButtonPredicate;

            public static Func<Button, bool> deleteButtonPredicate;

            public static Func<Button, bool> redLabelButtonPredicate;

            public static Func<Text, bool> perfectOrGoodTextPredicate;

            public static Func<LineRenderer, bool> cutPerimeterPredicate;

            public static Func<SlashNote, bool> notePredicate5;

            public static Func<SlashNote, SlashNote, float> notePairMetric2;

            public static Func<float, bool> valuePredicate3;

            public static Func<SlashNote, bool> notePredicate6;

            public static Func<Button, bool> buttonPredicate38;

            public static Func<Button, float> buttonMetric3;

            public static Func<SymbolGraphic, bool> symbolPredicate1;

            public static Func<Color, bool> finiteColorPredicate;

            public static Func<Color, float> squaredHeight;

            public static Func<Color, Color, float> heightChange;

            public static Func<Color, float> height;

            public static Func<Color, bool> validNormalPredicate;

            public static Func<SymbolGraphic, bool> symbolPredicate2;

            public static Func<Button, bool> buttonPredicate39;

            public static Func<Button, bool> buttonPredicate40;

            public static Func<Text, bool> textPredicate14;

            public static Func<Button, bool> buttonPredicate41;

            internal bool IsHandrailRenderer(Renderer r) { return r.name.Contains("handrail") || r.name.Contains("Suspended lane"); }
            internal bool IsGlacierTransform(Transform t) { return t.name.StartsWith("GLACIER continuous"); }
            internal bool IsAngularMesh(MeshFilter f) { return f.name == "Angular structure"; }
            /// <summary>
            /// True only when one component is above 0.999, so the normal points almost exactly
            /// along an axis. For example, (0, 1, 0) passes and (0.7, 0.7, 0) fails.
            /// </summary>
            internal bool IsAxisAlignedNormal(Vector3 n) { return Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z)) > 0.999f; }
            internal bool IsPaperLight(Renderer r) { return r.name == "Warm paper light"; }
            /// <summary>
            /// Step i is i sixteenths of pi. For example, i = 8 gives pi/2 and i = 16 gives pi.
            /// </summary>
            internal float SixteenthAngle(int i) { return i * Mathf.PI / 16f; }
            internal bool IsEightyPointHit(Vector3 p) { return HitMath.Points(p) == 80; }
            internal bool IsCutJudgementText(Text t) { return t.name == "Cut judgement"; }
            internal bool IsTimingText(Text t) { return t.text.Contains("EARLY") || t.text.Contains("LATE") || t.text.EndsWith(" ms"); }
            internal bool IsSongTitleText(Text t) { return t.name == "Playing song title"; }
            internal bool IsScoreText(Text t) { return t.text.Contains("3,000,000") || t.text.StartsWith("/ "); }
            internal bool IsCutTimingText(Text t) { return t.text.Contains(" ms") || t.text.Contains("CUT TIMING"); }
            internal bool IsHomeMenuButton(Button b) { return b.transform.parent.name == "Home" && new[] { "Button PLAY", "Button CREATE", "Button OPTION" }.Contains(b.name); }
            /// <summary>
            /// The anchored y is negated, so the value grows downward on screen. This lets button
            /// tops and bottoms be compared as top-down offsets.
            /// </summary>
            internal float ButtonTop(Button b) { return -((RectTransform)b.transform).anchoredPosition.y; }
            /// <summary>
            /// Bottom is the top offset plus the rect height. With anchored y -100 and height 40,
            /// the top is 100 and the bottom is 140.
            /// </summary>
            internal float ButtonBottom(Button b) { return -((RectTransform)b.transform).anchoredPosition.y + ((RectTransform)b.transform).rect.height; }
            internal bool IsAudioResetText(Text t) { return t.text == "AUDIO をリセット"; }
            internal bool IsPlacementLabel(Text t) { return new[] { "剣の届く距離", "判定の奥行き", "ノーツの大きさ" }.Contains(t.text); }
            internal bool IsPlayRecordButton(Button b) { return b.name == "Play record visual-v16"; }
            internal bool IsRankAText(Text t) { return t.text == "A"; }
            internal bool IsScoreValueText(Text t) { return t.text == "1,553,548"; }
            internal bool IsNowText(Text t) { return t.text == "now"; }
            internal bool IsNoFailSymbol(SymbolGraphic i) { return i.symbol == UiSymbol.NoFail; }
            internal bool IsNightcoreSymbol(SymbolGraphic i) { return i.symbol == UiSymbol.Nightcore; }
            internal bool IsMirrorSymbol(SymbolGraphic i) { return i.symbol == UiSymbol.Mirror; }
            internal Vector2 TextPosition(Text t) { return t.rectTransform.anchoredPosition; }
            internal bool IsTinyDistance(float d) { return d < .01f; }
            internal bool IsComboOrAccuracyText(Text t) { return t.text == "657x" || t.text == "89.53%"; }
            /// <summary>
            /// Checks the generated vertex count, not just the string. Text that is set but
            /// produces no glyphs, for example because it is clipped or overflowing, counts as not
            /// visible.
            /// </summary>
            internal bool IsVisibleText(Text t) { return t.cachedTextGenerator.vertexCount > 0; }
            internal bool IsScoreValueText2(Text t) { return t.text == "1,553,548"; }
            internal bool IsComboText(Text t) { return t.text == "657x"; }
            internal bool IsAccuracyText(Text t) { return t.text == "89.53%"; }
            internal bool IsRankAText2(Text t) { return t.text == "A"; }
            internal bool IsNowText2(Text t) { return t.text == "now"; }
            internal bool IsMaxComboLabel(Text t) { return t.text == "最大コンボ"; }
            internal bool IsAccuracyLabel(Text t) { return t.text == "精度"; }
            internal bool IsRankBRecordButton(Button b) { return b.name == "Play record visual-v16-rank-b"; }
            internal bool IsDeleteButton(Button b) { return b.name == "Button DELETE"; }
            /// <summary>
            /// The label counts as red when red is above 0.95 and green is below 0.1. Blue is not
            /// checked. The button must have a Text child, or this throws.
            /// </summary>
            internal bool HasRedLabel(Button b) { return b.GetComponentInChildren<Text>().color.r > .95f && b.GetComponentInChildren<Text>().color.g < .1f; }
            internal bool IsPerfectOrGoodText(Text t) { return t.text == "PERFECT" || t.text == "GOOD"; }
            /// <summary>
            /// The name must match, and the start width must be within 1e-4 of 0.016. That keeps
            /// the float comparison tolerant of rounding.
            /// </summary>
            internal bool IsCutPerimeter(LineRenderer l) { return l.name == "Luminous cut perimeter" && Mathf.Abs(l.startWidth - .016f) < 1e-4f; }
            /// <summary>
            /// This mirrors the finiteness test the ocean check uses on both samples and the
            /// normals.
            /// </summary>
            internal bool IsFiniteColor(Color c) { return !float.IsNaN(c.r + c.g + c.b + c.a) && !float.IsInfinity(c.r + c.g + c.b + c.a); }
            internal float SquaredHeight(Color c) { return c.g * c.g; }
            internal float HeightChange(Color a, Color b) { return Math.Abs(a.g - b.g); }
            internal float Height(Color c) { return c.g; }
            /// <summary>
            /// This mirrors the normal test in the ocean check: unit length within 0.02, and alpha
            /// in [0, 1].
            /// </summary>
            internal bool IsValidNormal(Color c) { return Math.Abs(new Vector3(c.r, c.g, c.b).magnitude - 1f) < .02 && c.a >= 0 && c.a <= 1; }
        }

        private sealed class CheckScope
        {
            public GameSettings defaults;
            public Vector2[] positions;
            public Button row;
            public VerificationRunner runner;
            public Texture2D pixels;

            /// <summary>
            /// Distance in anchored UI units from the text to the expected slot at index i. The
            /// index must lie within positions.
            /// </summary>
            internal float DistanceToPosition(Text t, int i) { return Vector2.Distance(t.rectTransform.anchoredPosition, positions[i]); }
            /// <summary>
            /// Returns the bounds of the text's generated mesh vertices in the row's local space.
            /// This lets glyph extents be compared with the row rectangle.
            /// </summary>
            internal Bounds RowBounds(Text text)
            {
                // GetMesh hands back a mesh that is destroyed below once its vertices are read, so
                // repeated calls do not build up meshes.
                Mesh m = text.canvasRenderer.GetMesh();
                Vector3[] points = m.vertices.Select(v => row.transform.InverseTransformPoint(text.transform.TransformPoint(v))).ToArray();
                // Starts from the first vertex so the box holds only real points and not the
                // origin. A mesh with no vertices throws here.
                Bounds b = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 p in points) b.Encapsulate(p);
                UnityEngine.Object.Destroy(m);
                return b;
            }
            internal bool IsCurrentDifficultyButton(Button b) { return b.name == "Difficulty " + runner.app.Difficulty; }
            internal float LuminanceAt(Vector2 p)
            {
                // The coordinates are clamped to the texture, so a position off screen samples the
                // nearest edge pixel instead of failing.
                Color c = pixels.GetPixel(Mathf.Clamp((int)p.x, 0, pixels.width - 1), Mathf.Clamp((int)p.y, 0, pixels.height - 1));
                // Rec. 709 luma weights. For example, pure white gives 1.0 and pure green gives
                // 0.7152.
                return c.r * .2126f + c.g * .7152f + c.b * .0722f;
            }
        }

        private sealed class SettingsScope
        {
            public GameSettings config;

            public CheckScope scope;

            internal bool MatchesDefault(string n)
            {
                // Reads the named public field by reflection from both the current and the default
                // settings. It compares them with object.Equals, so boxed value types compare by
                // value. A name that is not a public field makes GetField return null, and the
                // next call throws.
                return Equals(typeof(GameSettings).GetField(n).GetValue(config), typeof(GameSettings).GetField(n).GetValue(scope.defaults));
            }
        }

        /// <summary>
        /// Hand-written coroutine state machine. State 0 samples the ocean once and yields a 0.4 s
        /// real-time wait. State 1 samples again and runs the checks. Any other state, including -1
        /// after a step has run, ends the enumeration.
        /// </summary>
        private sealed class OceanSpectrumCheck : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public VerificationRunner runner;
            private OceanStage ocean;
            private Color[] firstHeights;

            [DebuggerHidden]
            public OceanSpectrumCheck(int state)
            {
                this.state = state;
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                VerificationRunner verificationRunner = runner;
                bool result;
                switch (state)
                {
                    case 0:
                        state = -1;
                        ocean = FindAnyObjectByType<OceanStage>();
                        verificationRunner.Check(ocean?.Spectrum?.Supported == true, "OCEAN runs both GPU Fourier wave bands");
                        // When the spectrum is missing or unsupported, the failed check above is
                        // the only report and the routine stops. Sampling a null spectrum below
                        // would throw instead of recording a result.
                        if (ocean?.Spectrum?.Supported != true)
                        {
                            result = false;
                        }
                        else
                        {
                            // The first height sample is kept so it can be compared with a later
                            // one. Without it the "animated" part of the check below has nothing
                            // to compare against.
                            firstHeights = ReadPixels(ocean.Spectrum.Displacement);
                            // Real-time wait, so the surface gets 0.4 s to move even if
                            // Time.timeScale is zero or slowed during the self-test.
                            current = new WaitForSecondsRealtime(0.4f);
                            state = 1;
                            result = true;
                        }
                        break;
                    case 1:
                        {
                            // State is set to -1 before the checks run. A further MoveNext after
                            // this step therefore falls to the default case and returns false.
                            state = -1;
                            Color[] heights = ReadPixels(ocean.Spectrum.Displacement);
                            Color[] normals = ReadPixels(ocean.Spectrum.DetailNormals);
                            // Summing the four channels means one NaN or infinity in any channel
                            // makes the sum non-finite. So a single test covers the whole colour,
                            // across both height samples and the normals.
                            bool finite = firstHeights.Concat(heights).Concat(normals).All((Color c) => !float.IsNaN(c.r + c.g + c.b + c.a) && !float.IsInfinity(c.r + c.g + c.b + c.a));
                            // Height lives in the green channel. This is the root mean square of
                            // the second sample. For example, heights 0.1, -0.1, 0.1, -0.1 give
                            // sqrt(0.01) = 0.1, which is inside the 0.05 to 0.6 band.
                            double rms = Math.Sqrt(heights.Average((Color c) => c.g * c.g));
                            // Zip pairs the texels by index, so both samples must come from
                            // textures of the same size. The result is the mean absolute change
                            // per texel over the wait. Above 0.001 counts as moving, and a frozen
                            // surface gives 0.
                            double meanChange = firstHeights.Zip(heights, (Color a, Color b) => Math.Abs(a.g - b.g)).Average();
                            // Passing needs four things together. All values are finite. The RMS
                            // is between 0.05 and 0.6. The mean height is within 0.02 of zero,
                            // which means centred. The surface moved between the two samples. A
                            // flat zero surface fails on RMS even though it is centred.
                            verificationRunner.Check(finite && rms > 0.05 && rms < 0.6 && Math.Abs(heights.Average((Color c) => c.g)) < 0.02 && meanChange > 0.001, "Ocean heights stay finite, centred and animated at a bounded physical scale (RMS " + rms.ToString("F3") + " m)");
                            // Each normal in RGB must have length within 0.02 of 1. For example,
                            // (0, 0.99, 0) passes and (0, 0.97, 0) fails. Alpha, the crest value,
                            // must stay in [0, 1].
                            verificationRunner.Check(normals.All((Color c) => Math.Abs(new Vector3(c.r, c.g, c.b).magnitude - 1f) < 0.02 && c.a >= 0f && c.a <= 1f), "Ocean normal vectors and crest compression stay valid across the whole surface");
                            result = false;
                            break;
                        }
                    default:
                        result = false;
                        break;
                }
                return result;
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // The state machine cannot rewind. To run the check again, create a new instance
                // instead of resetting this one.
                throw new NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IDisposable.Dispose() { }
        }

        // Kept out of the build: half of a coroutine state machine (no MoveNext/Current/Reset, and
        // its step type is missing) that nothing creates.
#if false
        private sealed partial class TextRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public VerificationRunner runner;
            private aeb step;
            private string label;
            private int index;
            private Text text;

            [DebuggerHidden]
            public TextRoutine(int a)
            {
                state = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() { }
        }
#endif
    }
}
