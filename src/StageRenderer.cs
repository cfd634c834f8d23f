/*
 * Builds and drives the whole rendered stage for a slashing rhythm game: camera, sky, fog,
 * post-processing volume, materials, saber, pooled notes and cut fragments. Initialize must run
 * first, because it creates the camera, materials, meshes and saber that every other member uses.
 * It then passes the settings to ApplySettings, which can be called again whenever settings
 * change. Each frame the game positions the saber, either from mouse coordinates with Saber or
 * from world points with SpectatorSaber, spawns and despawns pooled notes, and calls Tick to
 * advance the beat pulse, hit flash and flying pieces. Cut turns a note into two sliced halves
 * plus sparks that Tick moves until they expire, and ClearEffects removes them all at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;


namespace HopSlash {
public class StageRenderer:MonoBehaviour {
 /// <summary>
 /// Maps each note root to the component that fades its arrow, dot and glow. An entry is added only
 /// when SpawnNote builds a new note, so pooled notes keep their entry across reuse.
 /// </summary>
 System.Collections.Generic.Dictionary<GameObject,NoteDirectionVisibility> directionMarks=new System.Collections.Generic.Dictionary<GameObject,NoteDirectionVisibility>();

 /// <summary>
 /// Gives the direction-mark opacity under the Hidden mod from the time until the hit (delta) and
 /// the approach time. Progress is 0 when delta equals approach and 1 at the hit; the mark stays
 /// fully visible up to progress 0.4 and smoothsteps to 0 by 0.5. With approach 1: delta 0.6 gives
 /// 1, delta 0.55 gives the midpoint 0.5, and delta 0.5 or less gives 0. Approach is floored at
 /// 0.01 so a zero value does not divide by zero.
 /// </summary>
 public static float HiddenDirectionOpacity(float delta,float approach){float progress=1-delta/Mathf.Max(.01f,approach);if(progress<=.4f)return 1;if(progress>=.5f)return 0;return 1-Mathf.SmoothStep(0,1,(progress-.4f)/.1f);}
 /// <summary>
 /// Looks up the Arrow, Dot and Mark glow children by name, so these names must match what
 /// SpawnNote creates. Dictionary.Add throws on a repeated root, which is why only freshly built
 /// notes are registered.
 /// </summary>
 void RegisterDirectionMark(GameObject root,Transform direction){NoteDirectionVisibility visibility=root.AddComponent<NoteDirectionVisibility>();visibility.Initialize(direction.Find("Arrow").GetComponent<Renderer>(),direction.Find("Dot").GetComponent<Renderer>(),direction.Find("Mark glow").GetComponent<Renderer>());directionMarks.Add(root,visibility);}
 /// <summary>
 /// A pooled note can return with a mark faded during its previous use, so each spawn restores full
 /// opacity.
 /// </summary>
 void ResetDirectionVisibility(GameObject root){if(directionMarks.TryGetValue(root,out NoteDirectionVisibility visibility))visibility.Apply(1);}
 /// <summary>
 /// Skips destroyed or unregistered roots. Without the Hidden mod the mark is held at opacity 1.
 /// </summary>
 public void UpdateDirectionVisibility(GameObject root,float delta,float approach,PlayMods mods){if(root&&directionMarks.TryGetValue(root,out NoteDirectionVisibility visibility))visibility.Apply(ModRules.Has(mods,PlayMods.Hidden)?HiddenDirectionOpacity(delta,approach):1);}

  // Looping in chart ownership—not recycled geometry—keeps the outline bound to its note through object pool reuse.
 // The coloured silhouette uses 17 evenly spaced hue slots starting at red.
 internal const int NoteOutlineRainbowSteps=17;
 Material noteOutlineMaterial;
 readonly Material[] rainbowOutlineMaterials=new Material[NoteOutlineRainbowSteps];
 readonly Material[] rainbowHaloMaterials=new Material[NoteOutlineRainbowSteps];
 /// <summary>
 /// Notes missing from the bound chart receive ordinals from nextOutlineOrdinal upward.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<SlashNote,int> outlineChartOrdinals=new System.Collections.Generic.Dictionary<SlashNote,int>();
 int nextOutlineOrdinal;
 public void BindNoteOutlineChart(System.Collections.Generic.IReadOnlyList<SlashNote> chart){
  // Notes passing through the pool reuse the same GameObject while carrying different data.
  outlineChartOrdinals.Clear();nextOutlineOrdinal=chart==null?0:chart.Count;
  if(chart==null)return;
  // Null entries are skipped. A note that appears twice keeps the index of its last occurrence.
  for(int i=0;i<chart.Count;i++)if(chart[i]!=null)outlineChartOrdinals[chart[i]]=i;
 }
 /// <summary>
 /// With 17 slots, chart index 20 gives slot 3. With a 40-note chart, the first unknown note gets
 /// ordinal 40 (slot 6) and the next gets 41 (slot 7). A null note uses slot 0, which is red.
 /// </summary>
 int OutlineRainbowIndex(SlashNote note){
  if(note==null)return 0;
  if(!outlineChartOrdinals.TryGetValue(note,out int ordinal)){ordinal=nextOutlineOrdinal++;outlineChartOrdinals.Add(note,ordinal);}
  return ordinal%NoteOutlineRainbowSteps;
 }
 void InitializeNoteOutline(){
  // This white base material is copied for every rainbow material, so the copies inherit its
  // shader and the distance settings set on the next line.
  noteOutlineMaterial=new Material(Resources.Load<Shader>("NoteSilhouette"));
  noteOutlineMaterial.SetFloat("_NearDistance",6);noteOutlineMaterial.SetFloat("_FarWidthScale",0.12f);
  noteOutlineMaterial.enableInstancing=true;ownedMaterials.Add(noteOutlineMaterial);
  for(int i=0;i<rainbowOutlineMaterials.Length;i++){
   Material outlineMaterial=new Material(noteOutlineMaterial);
   // Hue is evenly distributed, so any number of steps spans the full wheel.
   Color colour=Color.HSVToRGB(i/(float)rainbowOutlineMaterials.Length,1,1);
   outlineMaterial.SetColor("_OutlineColor",colour);outlineMaterial.SetFloat("_Width",.8f);
   outlineMaterial.SetFloat("_Intensity",2.2f);outlineMaterial.SetFloat("_CoreMix",1);
   // The halo is a wider, dimmer copy of the outline with no core mix, and it shares the outline's
   // colour.
   Material haloMaterial=new Material(outlineMaterial);
   haloMaterial.SetFloat("_Width",4.2f);haloMaterial.SetFloat("_Intensity",1);
   haloMaterial.SetFloat("_CoreMix",0);haloMaterial.SetColor("_OutlineColor",colour);
   // The halo renders in the base queue and the outline one step later, so the narrow outline is
   // drawn over its halo.
   haloMaterial.renderQueue=noteOutlineMaterial.renderQueue;outlineMaterial.renderQueue=noteOutlineMaterial.renderQueue+1;
   outlineMaterial.enableInstancing=true;rainbowOutlineMaterials[i]=outlineMaterial;ownedMaterials.Add(outlineMaterial);
   haloMaterial.enableInstancing=true;rainbowHaloMaterials[i]=haloMaterial;ownedMaterials.Add(haloMaterial);
  }
 }
 internal void ConfigureNoteOutlinePresentation(bool postProcessing){
  // When post-processing is on (quality above 0), halo intensity is 2.4; otherwise it is 1. Null
  // array slots are skipped.
  foreach(Material halo in rainbowHaloMaterials)if(halo)halo.SetFloat("_Intensity",postProcessing?2.4f:1);
 }
 /// <summary>
 /// Holds one note's outline and halo objects, their renderers, and the colour slot chosen on its
 /// latest spawn.
 /// </summary>
 sealed class NoteOutlineBinding{public GameObject outline;public GameObject halo;public MeshRenderer renderer;public MeshRenderer haloRenderer;public int rainbowIndex;}
 /// <summary>
 /// Keyed by the note root transform (the crystal body's parent), which is the transform SpawnNote
 /// passes to ConfigureNoteOutline.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<Transform,NoteOutlineBinding> noteOutlines=new System.Collections.Generic.Dictionary<Transform,NoteOutlineBinding>();
 void AttachNoteOutline(Transform body){
  // Both silhouettes reuse the crystal mesh as children of the crystal body, so they follow its
  // scale and rotation. The halo starts on slot 0 until ConfigureNoteOutline picks the note's
  // slot.
  GameObject outline=MeshObject("White note silhouette",crystalMesh,noteOutlineMaterial,body);
  MeshRenderer renderer=outline.GetComponent<MeshRenderer>();renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
  GameObject halo=MeshObject("Note silhouette colour halo",crystalMesh,rainbowHaloMaterials[0],body);
  MeshRenderer haloRenderer=halo.GetComponent<MeshRenderer>();haloRenderer.shadowCastingMode=ShadowCastingMode.Off;haloRenderer.receiveShadows=false;
  noteOutlines.Add(body.parent,new NoteOutlineBinding{outline=outline,renderer=renderer,halo=halo,haloRenderer=haloRenderer});
  // These active states match ApplyNoteOutline: the halo needs both the outline setting and the
  // rainbow setting.
  halo.SetActive(settings.noteOutline&&settings.noteOutlineRainbow);outline.SetActive(settings.noteOutline);
 }
 void ConfigureNoteOutline(Transform note,SlashNote data){
  // A note without a binding is left untouched.
  if(!noteOutlines.TryGetValue(note,out NoteOutlineBinding binding))return;
  binding.rainbowIndex=OutlineRainbowIndex(data);ApplyNoteOutline(binding,settings.noteOutline);
 }
 void ApplyNoteOutline(NoteOutlineBinding binding,bool visible){
  if(!binding.outline)return;
  // Rainbow mode replaces the white outline with the slot's coloured copy. The halo material is
  // assigned to the slot even while the halo is hidden.
  binding.renderer.sharedMaterial=settings.noteOutlineRainbow?rainbowOutlineMaterials[binding.rainbowIndex]:noteOutlineMaterial;
  binding.haloRenderer.sharedMaterial=rainbowHaloMaterials[binding.rainbowIndex];
  binding.halo.SetActive(visible&&settings.noteOutlineRainbow);binding.outline.SetActive(visible);
 }
 /// <summary>
 /// Reapplies the settings to every binding, including notes waiting in the pool. ApplySettings
 /// calls this on each settings change.
 /// </summary>
 void ApplyNoteOutline(bool visible){foreach(NoteOutlineBinding binding in noteOutlines.Values)ApplyNoteOutline(binding,visible);}
 /// <summary>
 /// Returns early when the state does not change. Clearing the trail on hide stops it from drawing
 /// a streak between the old and new positions when the saber reappears.
 /// </summary>
 void SetSaberRendering(bool visible){if(saber.gameObject.activeSelf==visible)return;if(!visible)trail.Clear();saber.gameObject.SetActive(visible);}
 bool spectatorView;float spectatorApproach,spectatorDistance;
 public void SpectatorView(SpectatorFrame frame){
  // A null frame leaves spectator mode: the viewport goes back to full screen, the aspect is
  // recomputed from the screen, and the player's field of view is restored.
  if(frame==null){spectatorView=false;Camera.rect=new Rect(0,0,1,1);Camera.ResetAspect();Camera.fieldOfView=settings.fov;return;}
  spectatorView=true;spectatorApproach=frame.approach;spectatorDistance=frame.hitDistance;
  // Screen height is floored at 1 to avoid dividing by zero. Example: at 1920×1080, wide is 1.78.
  // A 4:3 chart (1.33) is narrower, so the viewport covers 0.75 of the width with 0.125 bars on
  // each side.
  float wide=Screen.width/(float)Mathf.Max(1,Screen.height),chart=frame.aspect;
  // Letterbox or pillarbox; bars around the chart's own view lie outside its world visibility.
  Camera.rect=wide>chart?new Rect((1-chart/wide)*.5f,0,chart/wide,1):new Rect(0,(1-wide/chart)*.5f,1,wide/chart);
  // The frame's aspect and field of view replace the local settings until a null frame arrives.
  Camera.aspect=chart;Camera.fieldOfView=frame.fov;
 }
 /// <summary>
 /// Places the saber from two world points, with a at the hilt end and b at the tip, instead of
 /// from the mouse. Like Saber, it hides the saber during AutoPlay.
 /// </summary>
 public void SpectatorSaber(Vector3 a,Vector3 b,bool visible){
  SetSaberRendering(visible&&!(HopSlashApp.Instance is HopSlashApp running&&ModRules.Has(running.RunMods,PlayMods.AutoPlay)));
  Vector3 direction=(b-a).normalized;
  // A degenerate swing leaves the blade unready.
  if(direction.sqrMagnitude<.5f){bladeReady=false;return;}
  // On the first ready frame, the previous segment equals the current one. The swing from the last
  // frame to this one then has zero length instead of starting from a stale position.
  PreviousBladeStart=bladeReady?BladeStart:a;PreviousBladeEnd=bladeReady?BladeEnd:b;
  BladeStart=a;BladeEnd=b;bladeReady=true;
  // The hilt sits 0.12 layout units behind the blade start, and its up axis is turned along the
  // blade.
  hilt.position=a-direction*.12f*LayoutScale;hilt.rotation=Quaternion.FromToRotation(Vector3.up,direction);hilt.localScale=Vector3.one*.65f*LayoutScale;
  blade.SetPosition(0,a);blade.SetPosition(1,b);bladeCore.SetPosition(0,a);bladeCore.SetPosition(1,b);tip.position=b;
  saberBounce.transform.position=(a+b)*.5f;
 }
 /// <summary>
 /// In spectator mode, the frame's hit distance replaces the local setting.
 /// </summary>
 public const float HitZ=3;public float HitPlane=>Camera.transform.position.z+(spectatorView?spectatorDistance:settings.hitDistance);
 /// <summary>
 /// Speed is in world units per second, so a note spawned approach seconds ahead starts 34 units
 /// beyond the hit plane. Approach 1 gives 34 units/s; approach 0.5 gives 68.
 /// </summary>
 public float TravelSpeed=>34/(spectatorView?spectatorApproach:settings.approach);
 /// <summary>
 /// Shrinks the layout so it fits the view at the hit distance, and never grows it past 1. Here h
 /// is the tangent of half the vertical field of view, so h·d is the visible half-height at
 /// distance d. Example: FOV 60 (h 0.577), d 5, aspect 1.78 gives a width term of about 1.51 and a
 /// height term of 0.9·2.89/2.66 ≈ 0.98, so the scale is 0.98.
 /// </summary>
 public float LayoutScale{get{float h=Mathf.Tan(Camera.fieldOfView*Mathf.Deg2Rad*.5f),d=spectatorView?spectatorDistance:settings.hitDistance;return Mathf.Min(1,h*d*Camera.aspect/3.4f,.9f*h*d/(2+1.14f*h));}}
 // A pooled set of arrival spotlights.
 readonly System.Collections.Generic.List<NoteEntrance> entrances=new System.Collections.Generic.List<NoteEntrance>();
 // 0.34 s of fall with a steep ease-out.
 public static float EntryHeight(float age){return 14*Mathf.Pow(1-Mathf.Clamp01(age/.34f),5);}
 /// <summary>
 /// Reuses the first inactive spotlight and creates a new one only when all are showing. The list
 /// therefore grows to the largest number of spotlights visible at once.
 /// </summary>
 public void EntryFlash(Vector3 point){
  NoteEntrance flash=entrances.Find(e=>!e.gameObject.activeSelf);
  if(!flash){flash=new GameObject("Note arrival spotlight").AddComponent<NoteEntrance>();flash.transform.SetParent(transform);entrances.Add(flash);}
  flash.Show(point,GameSettings.NoteColors[settings.noteColor],TravelSpeed);
 }
 /// <summary>
 /// x is scaled about 0 and y about the camera height, so the centre of view stays fixed. For
 /// example, note y 3, camera y 2.1 and scale 0.9 give y 2.91. z places the note delta seconds of
 /// travel beyond the hit plane.
 /// </summary>
 public Vector3 NotePosition(SlashNote note,float delta=0)=>new Vector3(note.x*LayoutScale,Camera.transform.position.y+(note.y-Camera.transform.position.y)*LayoutScale,HitPlane+delta*TravelSpeed);
 Material stone,gold,mint,violet,floor,glass,white,darkMetal,iconHalo,directionMark,noteMaterial,perfectCut;float hitFlash;int flashGroup;
 Mesh crystalMesh,halfMesh;Bloom bloom;Transform saber,hilt,tip,portal;LineRenderer blade,bladeCore;TrailRenderer trail;Light saberBounce;
 List<Transform> pillars=new List<Transform>(),shards=new List<Transform>();List<Light> lights=new List<Light>();
 List<FlyingPiece> debris=new List<FlyingPiece>();Stack<GameObject> notePool=new Stack<GameObject>();List<Material> ownedMaterials=new List<Material>();List<LineRenderer> neon=new List<LineRenderer>();
 /// <summary>
 /// The fixed seed makes spark sizes, velocities and flash groups follow the same random sequence
 /// on every run, given the same calls.
 /// </summary>
 public Color Accent=new Color(1,.79f,.42f),Mint=new Color(.42f,1,.87f);System.Random random=new System.Random(4217);GameSettings settings;
 bool bladeReady;ArchitectureStage architecture;SkyRuinsStage skyRuins;
 public Vector3 BladeStart{get;private set;}
 public Vector3 BladeEnd{get;private set;}
 public Vector3 PreviousBladeStart{get;private set;}
 public Vector3 PreviousBladeEnd{get;private set;}
 /// <summary>
 /// Pulse is the smoothed beat-and-energy level that Tick computes. clock is the total ticked time
 /// and drives the idle wobble.
 /// </summary>
 public Camera Camera{get;private set;}public float Pulse{get;private set;}float clock;
 /// <summary>
 /// Must be called before any other member.
 /// </summary>
 public void Initialize(GameSettings s){
  settings=s;
  // Disable the scene's original cameras, lights and volumes: the generated stage is the only visual source.
  foreach(Camera original in FindObjectsByType<Camera>())original.gameObject.SetActive(false);
  foreach(Light original in FindObjectsByType<Light>())original.gameObject.SetActive(false);
  foreach(Volume original in FindObjectsByType<Volume>())original.gameObject.SetActive(false);
  // The MainCamera tag lets Camera.main find this camera. It is placed above and behind the stage
  // at z -6.
  Camera camera=new GameObject("HopSlash Camera",typeof(Camera),typeof(AudioListener)).GetComponent<Camera>();camera.transform.SetParent(transform);camera.tag="MainCamera";camera.transform.position=new Vector3(0,2.1f,-6);
  camera.fieldOfView=s.fov;camera.nearClipPlane=.08f;camera.farClipPlane=250;camera.clearFlags=CameraClearFlags.Skybox;camera.backgroundColor=new Color(.055f,.03f,.11f);this.Camera=camera;
  Shader skyShader=Resources.Load<Shader>("AuroraSky");
  if(skyShader){Material sky=new Material(skyShader);ownedMaterials.Add(sky);RenderSettings.skybox=sky;}
  RenderSettings.reflectionIntensity=.15f;
  camera.allowHDR=true;
  UniversalAdditionalCameraData universalCamera=camera.GetUniversalAdditionalCameraData();
  universalCamera.renderPostProcessing=true;universalCamera.requiresColorTexture=true;universalCamera.antialiasing=AntialiasingMode.FastApproximateAntialiasing;
  RenderSettings.fog=true;RenderSettings.fogMode=FogMode.ExponentialSquared;RenderSettings.fogColor=new Color(.14f,.075f,.21f);RenderSettings.fogDensity=.009f;
  RenderSettings.ambientMode=AmbientMode.Flat;RenderSettings.ambientLight=new Color(.55f,.4f,.65f);

  stone=Lit(new Color(.29f,.21f,.41f),.28f,.74f);
  // Uses the custom floor shader when it loads. Otherwise it falls back to a dark lit material,
  // which Lit has already registered for destruction.
  floor=Resources.Load<Shader>("AuroraFloor") is Shader floorShader?new Material(floorShader):Lit(new Color(.075f,.055f,.12f),.25f,.7f);if(Resources.Load<Shader>("AuroraFloor"))ownedMaterials.Add(floor);
  glass=Lit(new Color(.34f,.26f,.44f),.38f,.85f);darkMetal=Lit(new Color(.08f,.1f,.14f),.9f,.8f);gold=Glow(Accent,1.3f);mint=Glow(Mint,1.1f);violet=Glow(new Color(.63f,.24f,1),1.1f);white=Glow(Color.white,1.8f);iconHalo=new Material(Resources.Load<Shader>("IconHalo"));ownedMaterials.Add(iconHalo);directionMark=new Material(Resources.Load<Shader>("DirectionMark"));directionMark.SetColor("_BaseColor",Color.white*1.8f);ownedMaterials.Add(directionMark);
  noteMaterial=new Material(Resources.Load<Shader>("NoteLit"));noteMaterial.SetColor("_BaseColor",new Color(.130f,.430f,.670f));ownedMaterials.Add(noteMaterial);
  InitializeNoteOutline();
  perfectCut=new Material(Resources.Load<Shader>("PerfectCut"));ownedMaterials.Add(perfectCut);
  // This one mesh serves note bodies, both silhouettes and spark chips, and it is the source for
  // every slice. halfMesh is another reference to the same mesh.
  crystalMesh=RoundedNoteMesh.Create();
  halfMesh=crystalMesh;
  // The architecture shares this camera and these settings, and Tick and Cut drive it afterwards.
  architecture=new GameObject("Nacre architecture").AddComponent<ArchitectureStage>();architecture.transform.SetParent(transform,false);architecture.Initialize(Camera,s);
  gameObject.AddComponent<SceneFrost>().Initialize(Camera);
  // The atmosphere profile: bloom, vignette and tonemapping.
  Volume volume=new GameObject("HopSlash atmosphere",typeof(Volume)).GetComponent<Volume>();volume.transform.SetParent(transform);volume.isGlobal=true;volume.priority=50;volume.profile=ScriptableObject.CreateInstance<VolumeProfile>();
  // A threshold of 1.1 means only HDR colours above 1 bloom, such as Glow materials with strength
  // over 1 and the gold blade at four times the accent.
  bloom=volume.profile.Add<Bloom>(false);bloom.threshold.Override(1.1f);bloom.intensity.Override(.08f);bloom.scatter.Override(.5f);bloom.clamp.Override(8);
  Vignette vig=volume.profile.Add<Vignette>(false);vig.intensity.Override(.24f);vig.smoothness.Override(.65f);volume.profile.Add<Tonemapping>(false).mode.Override(TonemappingMode.ACES);
  // BuildSaber must run before ApplySettings, which sets the saber light and the trail colour.
  BuildSaber();ApplySettings(s);
 }
 public void ApplySettings(GameSettings s){
  settings=s;Accent=s.SaberColor;s.Clamp();
  noteMaterial.SetColor("_BaseColor",GameSettings.NoteColors[s.noteColor]);
  ApplyNoteOutline(s.noteOutline);
  // Restores a full-screen viewport and the screen aspect. Bloom runs from 0 at setting 0 to 0.65
  // at setting 1; for example, 0.5 gives 0.325.
  Camera.rect=new Rect(0,0,1,1);Camera.ResetAspect();gold.SetColor("_BaseColor",Accent*4);saberBounce.color=Accent;saberBounce.intensity=3.5f;bloom.intensity.value=Mathf.Lerp(0,.65f,s.bloom);trail.time=s.trail;trail.sharedMaterial.SetColor("_BaseColor",Accent*1.6f);Camera.fieldOfView=s.fov;architecture?.Apply(s);
  // The sky ruins are built the first time stage 2 is chosen and then kept. Later calls only pass
  // the new settings to them.
  if(s.stage==2&&!skyRuins){skyRuins=new GameObject("Sky ruins").AddComponent<SkyRuinsStage>();skyRuins.transform.SetParent(transform,false);skyRuins.Initialize(Camera,s);}
  skyRuins?.Apply(s);
  Shader.SetGlobalFloat("_HopSlashBackgroundDim",s.backgroundDim);
  // Quality 0 turns post-processing off. Quality 2 or higher switches anti-aliasing from FXAA to
  // SMAA.
  Camera.GetUniversalAdditionalCameraData().renderPostProcessing=s.quality>0;
  ConfigureNoteOutlinePresentation(s.quality>0);
  // A depth texture is requested only while stage 2 is selected.
  Camera.GetUniversalAdditionalCameraData().requiresDepthTexture=s.stage==2;
  Camera.GetUniversalAdditionalCameraData().antialiasing=s.quality>1?AntialiasingMode.SubpixelMorphologicalAntiAliasing:AntialiasingMode.FastApproximateAntialiasing;
 }
 /// <summary>
 /// At 3 particles per second with an 80 s lifetime, the count would reach 240, so the 220 cap
 /// applies. Simulate(65) runs 65 seconds ahead, so the field is already filled when Play starts.
 /// </summary>
 void BuildDust(){var p=new GameObject("Stardust",typeof(ParticleSystem)).GetComponent<ParticleSystem>();p.transform.SetParent(transform);p.transform.position=new Vector3(0,12,80);var m=p.main;m.startLifetime=80;m.startSpeed=.08f;m.startSize=.025f;m.startColor=new Color(.85f,.75f,1,.55f);m.maxParticles=220;m.simulationSpace=ParticleSystemSimulationSpace.World;var e=p.emission;e.rateOverTime=3;var sh=p.shape;sh.shapeType=ParticleSystemShapeType.Box;sh.scale=new Vector3(80,30,180);p.GetComponent<ParticleSystemRenderer>().sharedMaterial=Glow(new Color(.7f,.65f,1),1.3f);p.Simulate(65);p.Play();}
 /// <summary>
 /// Builds the saber: a hilt from cylinders, a blade from two line renderers (a coloured one and a
 /// thin white core), a point light, and a trail on the tip. Saber and SpectatorSaber position
 /// these parts every frame.
 /// </summary>
 void BuildSaber(){
  saber=new GameObject("Single mouse saber").transform;saber.SetParent(transform);hilt=new GameObject("Saber hilt").transform;hilt.SetParent(saber);
  Cylinder("Obsidian grip",new Vector3(0,-.3f,0),new Vector3(.105f,.36f,.105f),darkMetal,hilt);
  // Seven grip rings spaced 0.082 apart alternate between glass and dark metal, starting with
  // glass.
  for(int i=0;i<7;i++)Cylinder("Grip ring",new Vector3(0,-.53f+i*.082f,0),new Vector3(.112f,.01f,.112f),i%2==0?glass:darkMetal,hilt);
  Cylinder("Emitter",new Vector3(0,.12f,0),new Vector3(.16f,.1f,.16f),glass,hilt);Cylinder("Emitter light",new Vector3(0,.22f,0),new Vector3(.13f,.024f,.13f),gold,hilt);
  tip=new GameObject("Blade tip").transform;tip.SetParent(saber);blade=Line("Energy blade",saber,gold,.082f);blade.positionCount=2;bladeCore=Line("White blade core",saber,white,.03f);bladeCore.positionCount=2;
  saberBounce=new GameObject("Saber local light",typeof(Light)).GetComponent<Light>();saberBounce.transform.SetParent(saber);saberBounce.type=LightType.Point;saberBounce.range=4.5f;saberBounce.shadows=LightShadows.None;
  trail=tip.gameObject.AddComponent<TrailRenderer>();trail.sharedMaterial=Glow(new Color(1,.65f,.24f),1.5f);trail.time=.16f;trail.startWidth=.065f;trail.endWidth=0;trail.minVertexDistance=.035f;
 }
 /// <summary>
 /// Maps the mouse to a blade at the hit-distance depth. Hidden input clears bladeReady, so the
 /// next visible frame starts with no swing.
 /// </summary>
 public void Saber(Vector2 screen,bool visible){
  // During autoplay the saber is hidden.
  SetSaberRendering(visible&&!(HopSlashApp.Instance is HopSlashApp running&&ModRules.Has(running.RunMods,PlayMods.AutoPlay)));
  if(!visible){bladeReady=false;return;}
  Vector3 probe=Camera.ScreenToWorldPoint(new Vector3(screen.x,screen.y,settings.hitDistance));
  // The blade leans according to screen x. At the centre it points straight into the scene; at the
  // left edge x is 0.4 before normalising, tilting the tip right; at the right edge x is -0.4.
  Vector3 sideways=new Vector3(-(screen.x/Screen.width-.5f)*.8f,0,1).normalized;
  float bladeHeight=.58f*LayoutScale;
  // Runs three passes because moving the probe changes both projected ends, and one correction can
  // push the other end off screen. Each pass measures again.
  for(int pass=0;pass<3;pass++){
   Vector3 baseAt=Camera.WorldToViewportPoint(probe-sideways*(bladeHeight+.56f*LayoutScale));
   Vector3 tipAt=Camera.WorldToViewportPoint(probe+sideways*(.9f*LayoutScale));
   float left=Mathf.Min(baseAt.x,tipAt.x),right=Mathf.Max(baseAt.x,tipAt.x);
   float low=Mathf.Min(baseAt.y,tipAt.y),high=Mathf.Max(baseAt.y,tipAt.y);
   // Keep the blade inside the viewport with a small margin.
   float pushRight=Mathf.Max(0,.024f-left)-Mathf.Max(0,right-(1-.024f)),pushUp=Mathf.Max(0,.028f-low)-Mathf.Max(0,high-(1-.028f));
   // Viewport units are not world units; one viewport height spans twice the frustum half-height at this depth.
   float depth=Mathf.Min(baseAt.z,tipAt.z),frustum=2*Mathf.Tan(Camera.fieldOfView*Mathf.Deg2Rad*.5f)*depth;
   // Example: if the left end projects at viewport x -0.01, pushRight is 0.034 and the probe moves
   // right by 0.034 of the visible width at that depth. If the blade overflows both sides, the two
   // pushes partly cancel.
   probe+=new Vector3(pushRight*frustum*Camera.aspect,pushUp*frustum,0);
  }
  // The final base sits 0.58 layout units behind the probe and the tip 0.9 ahead. The measured
  // base above reaches a further 0.56 back so that the hilt is included.
  Vector3 bladeStart=probe-sideways*bladeHeight, bladeEnd=probe+sideways*(.9f*LayoutScale);
  PreviousBladeStart=bladeReady?BladeStart:bladeStart;PreviousBladeEnd=bladeReady?BladeEnd:bladeEnd;
  BladeStart=bladeStart;BladeEnd=bladeEnd;bladeReady=true;
  hilt.position=bladeStart-sideways*.12f*LayoutScale;hilt.rotation=Quaternion.FromToRotation(Vector3.up,sideways);hilt.localScale=Vector3.one*.65f*LayoutScale;
  blade.SetPosition(0,bladeStart);blade.SetPosition(1,bladeEnd);bladeCore.SetPosition(0,bladeStart);bladeCore.SetPosition(1,bladeEnd);tip.position=bladeEnd;
  saberBounce.transform.position=(bladeStart+bladeEnd)*.5f;
 }
 public void Tick(float dt,float songTime,SongAnalysis analysis,bool playing){
  // Beat length is 60/bpm, or 0.6 s when there is no analysis. beatPulse is 1 on each beat and
  // decays as exp(-13t), so it is about 0.27 after 0.1 s. While playing, Pulse aims at 55% beat
  // plus 45% energy; otherwise it follows a slow sine of 0.2±0.12. The factor 1-exp(-12dt), 0.18
  // at 60 fps, keeps the smoothing independent of frame rate.
  clock+=dt;float local=ChartGenerator.EnergyAt(analysis,songTime),beat=analysis==null?.6f:60/analysis.bpm;float beatPulse=Mathf.Exp(-Mathf.Repeat(songTime-(analysis!=null?analysis.phase:0),beat)*13);Pulse=Mathf.Lerp(Pulse,playing?beatPulse*.55f+local*.45f:.2f+Mathf.Sin(clock*1.3f)*.12f,1-Mathf.Exp(-dt*12));
  // hitFlash drops from 1 to 0 in about 0.32 s.
  hitFlash=Mathf.Max(0,hitFlash-dt*3.1f);architecture.Tick(dt,local,hitFlash,playing);skyRuins?.Tick(dt,local,hitFlash,playing);
  // Iterates backwards so RemoveAt does not skip entries. Pieces fall under a gravity of 3.5,
  // spin, and shrink linearly over their last 0.25 s. FlyingPiece is a struct, so the changed copy
  // has to be written back.
  for(int i=debris.Count-1;i>=0;i--){FlyingPiece p=debris[i];p.remaining-=dt;if(p.remaining<=0){Destroy(p.obj);if(p.ownedMesh)Destroy(p.ownedMesh);debris.RemoveAt(i);}else{p.velocity+=Vector3.down*dt*3.5f;p.obj.transform.position+=p.velocity*dt;p.obj.transform.Rotate(p.spin*dt);p.obj.transform.localScale=p.scale*Mathf.Min(1,p.remaining*4);debris[i]=p;}}
 }
 /// <summary>
 /// Pops a pooled note or builds a new one. Only new notes get an outline binding and a
 /// direction-mark entry, since both are keyed by object and survive pooling. Setting any shows a
 /// dot and no rotation.
 /// </summary>
 public GameObject SpawnNote(SlashNote data,bool any=false){
  GameObject n;Transform body;
  if(notePool.Count>0){n=notePool.Pop();}
  else{
   n=new GameObject("Slash node");n.transform.SetParent(transform);GameObject o=MeshObject("Crystal",crystalMesh,noteMaterial,n.transform);o.transform.localScale=new Vector3(.910f,.910f,.760f);AttachNoteOutline(o.transform);
   // The direction icon sits 0.405 in front of the crystal on the -z side. That side faces the
   // camera because notes rotate only about z.
   Transform a=new GameObject("Direction").transform;a.SetParent(n.transform);a.localPosition=new Vector3(0,0,-.360f-.045f);
   // A single triangle whose tip at x -0.17 points along local +x. Direction 0 therefore points
   // right, and direction 2 (90 degrees) points up.
   Mesh m=new Mesh();m.vertices=new[]{new Vector3(-.345f,-.32f,0),new Vector3(-.17f,0,0),new Vector3(-.345f,.32f,0)};m.triangles=new[]{0,1,2};m.RecalculateNormals();MeshObject("Arrow",m,directionMark,a);
   // Primitives come with colliders; removing them keeps the note's parts out of physics.
   GameObject dot=GameObject.CreatePrimitive(PrimitiveType.Sphere);dot.name="Dot";Destroy(dot.GetComponent<Collider>());dot.transform.SetParent(a);dot.transform.localPosition=Vector3.zero;dot.transform.localScale=new Vector3(.24f,.24f,.055f);dot.GetComponent<Renderer>().sharedMaterial=directionMark;
   GameObject haloObject=GameObject.CreatePrimitive(PrimitiveType.Quad);haloObject.name="Mark glow";Destroy(haloObject.GetComponent<Collider>());haloObject.transform.SetParent(a,false);haloObject.transform.localScale=new Vector3(.66f,.66f,1);haloObject.GetComponent<Renderer>().sharedMaterial=iconHalo;
   RegisterDirectionMark(n,a);
  }
  // Rotation is direction × 45 degrees. A negative direction, or any, shows the dot with a centred
  // glow. With an arrow, the glow moves to x -0.24 so it sits over the arrow. Final scale is
  // noteSize × LayoutScale.
  n.SetActive(true);n.transform.rotation=Quaternion.Euler(0,0,any?0:(data.direction>=0?data.direction*45:0));Transform icon=n.transform.Find("Direction");icon.localRotation=Quaternion.identity;icon.Find("Arrow").gameObject.SetActive(!any&&data.direction>=0);icon.Find("Dot").gameObject.SetActive(any||data.direction<0);icon.Find("Mark glow").localPosition=new Vector3(!any&&data.direction>=0?-.24f:0,0,-.044f);ResetDirectionVisibility(n);n.transform.localScale=Vector3.one*settings.noteSize*LayoutScale;ConfigureNoteOutline(n.transform,data);return n;
 }
 /// <summary>
 /// Deactivates the note and pushes it on the stack for SpawnNote. Destroyed references are
 /// ignored.
 /// </summary>
 public void Despawn(GameObject note){if(!note)return;note.SetActive(false);notePool.Push(note);}
/// <summary>
/// Converts a screen swipe to world points at the note's depth. The plane normal is the swipe
/// crossed with forward, so the cut contains both the swipe and the view axis; a rightward swipe
/// gives a downward normal.
/// </summary>
public void Cut(GameObject note,Vector2 from,Vector2 to){float depth=Camera.WorldToScreenPoint(note.transform.position).z;Vector3 a=Camera.ScreenToWorldPoint(new Vector3(from.x,from.y,depth));Vector3 b=Camera.ScreenToWorldPoint(new Vector3(to.x,to.y,depth));Cut(note,a,Vector3.Cross(b-a,Vector3.forward).normalized,b-a);}
 /// <summary>
 /// Also spawns 16 sparks per unit of the particles setting. At 1 that is 16 sparks, every third of
 /// them mint (6) and the rest gold (10). They fly along the swing at 7 units/s with jitter toward
 /// the camera and live 0.2–0.4 s.
 /// </summary>
 public void Cut(GameObject note,Vector3 worldPoint,Vector3 worldNormal,Vector3 movement,bool perfect=false){
  Vector3 p=note.transform.position;Vector3 motion=movement.normalized;
  // The slicer works in the mesh's local space.
  Transform part=note.transform.Find("Crystal");Vector3 localNormal=part.localToWorldMatrix.transpose.MultiplyVector(worldNormal).normalized;Mesh[] sliced=MeshSlicer.Slice(crystalMesh,new Plane(localNormal,part.InverseTransformPoint(worldPoint)));Vector3 splitNormal=worldNormal.normalized;hitFlash=1;flashGroup=random.Next(0,3);architecture.FlashColor();
  for(int side=0;side<2;side++){
   // Each half is placed at the crystal's world pose. It gets two material slots to match the two
   // submeshes the code reads from the slice.
   GameObject half=MeshObject("Split crystal",sliced[side],noteMaterial,transform);half.GetComponent<MeshRenderer>().sharedMaterials=new[]{noteMaterial,noteMaterial};half.transform.position=part.position;half.transform.rotation=part.rotation;half.transform.localScale=part.lossyScale;
   // Side 0 is pushed along the split normal and side 1 against it.
   float direction=side==0?1:-1;
   if(perfect){GameObject smear=new GameObject("Rainbow perfect cut perimeter");smear.transform.SetParent(half.transform,false);smear.AddComponent<PerfectCutPerimeter>().Initialize(sliced[side],perfectCut);}
   else{
   // Places one perimeter point per triangle in submesh 1, taken from that triangle's second
   // vertex. The loop is drawn in local space, so it travels with the half.
   LineRenderer outline=Line("Luminous cut perimeter",half.transform,white,.016f);outline.useWorldSpace=false;outline.loop=true;outline.numCornerVertices=2;int[] outsideEdges=sliced[side].GetTriangles(1);Vector3[] vertices=sliced[side].vertices;outline.positionCount=outsideEdges.Length/3;for(int edge=0;edge<outsideEdges.Length;edge+=3){outline.SetPosition(edge/3,vertices[outsideEdges[edge+1]]);}}
   Vector3 fragmentVelocity=FragmentVelocity(motion,splitNormal,direction);
   // Halves live 0.52 s and own their slice mesh, which Tick or ClearEffects destroys together
   // with the half.
   debris.Add(new FlyingPiece{obj=half,velocity=fragmentVelocity,spin=new Vector3(R(-80,80),R(-90,90),R(-60,60)),remaining=.52f,total=.52f,scale=half.transform.localScale,ownedMesh=sliced[side]});
  }
  // Impact sparks: 16 per unit of particle density.
  {int sparks=Mathf.RoundToInt(settings.particles*16);for(int burst=0;burst<sparks;burst++){GameObject chip=MeshObject("Crystal spark",halfMesh,burst%3==0?mint:gold,transform);chip.transform.position=p;chip.transform.localScale=new Vector3(R(.018f,.050f),R(.045f,.130f),.025f);AddPiece(chip,motion*7+new Vector3(R(-1.8f,1.8f),R(-1.8f,1.8f),R(-1.8f,-.4f)),new Vector3(130,230,160),R(.20f,.40f));}}
 }
 // Fragments follow the on-screen swing, are pushed apart along the split normal and drift toward the camera.
 public static Vector3 FragmentVelocity(Vector3 movement,Vector3 splitNormal,float side){
  // Only screen-plane motion counts, and a swing with no x/y part falls back to rightward.
  // Example: movement right, normal up, side 1 gives (7.4, 1.6, -1.7); side -1 gives (7.4, -1.6,
  // -1.7).
  Vector3 flat=new Vector3(movement.x,movement.y,0).normalized;if(flat.sqrMagnitude<.01f)flat=Vector3.right;
  return flat*7.4f+new Vector3(splitNormal.x,splitNormal.y,0).normalized*side*1.6f+Vector3.back*1.7f;
 }
 /// <summary>
 /// Sparks carry no owned mesh because they share the crystal mesh.
 /// </summary>
 void AddPiece(GameObject go,Vector3 v,Vector3 spin,float time){debris.Add(new FlyingPiece{obj=go,velocity=v,spin=spin,remaining=time,total=time,scale=go.transform.localScale});}
 /// <summary>
 /// Destroys every flying object and slice mesh, empties the trail, and hides all spotlights so
 /// EntryFlash can reuse them.
 /// </summary>
 public void ClearEffects(){foreach(FlyingPiece p in debris){if(p.obj)Destroy(p.obj);if(p.ownedMesh)Destroy(p.ownedMesh);}debris.Clear();trail.Clear();foreach(NoteEntrance e in entrances)if(e)e.gameObject.SetActive(false);}
 /// <summary>
 /// Returns a uniform float from a up to, but not including, b.
 /// </summary>
 float R(float a,float b)=>a+(float)random.NextDouble()*(b-a);
 /// <summary>
 /// Each call clones the StageLit material asset, so later changes never touch the asset itself.
 /// </summary>
 Material Lit(Color c,float metal,float smooth){Material m=new Material(Resources.Load<Material>("Materials/StageLit"));m.SetColor("_BaseColor",c);m.SetFloat("_Metallic",metal);m.SetFloat("_Smoothness",smooth);ownedMaterials.Add(m);return m;}
 /// <summary>
 /// Strength is clamped to 0.5–1.8 before it scales the colour; for example, 4 becomes 1.8.
 /// </summary>
 Material Glow(Color color,float strength){Material m=new Material(Resources.Load<Shader>("ReadableGlow"));m.SetColor("_BaseColor",color*Mathf.Clamp(strength,.5f,1.8f));ownedMaterials.Add(m);return m;}
 /// <summary>
 /// Parents with worldPositionStays set to false, so the object appears at the parent's local
 /// origin.
 /// </summary>
 static GameObject MeshObject(string name,Mesh mesh,Material mat,Transform parent){GameObject g=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));g.transform.SetParent(parent,false);g.GetComponent<MeshFilter>().sharedMesh=mesh;g.GetComponent<Renderer>().sharedMaterial=mat;return g;}
 static GameObject Cube(string name,Vector3 position,Vector3 scale,Material mat,Transform parent){GameObject g=GameObject.CreatePrimitive(PrimitiveType.Cube);g.name=name;Destroy(g.GetComponent<Collider>());g.transform.SetParent(parent,false);g.transform.localPosition=position;g.transform.localScale=scale;g.GetComponent<Renderer>().sharedMaterial=mat;return g;}
 static void Cylinder(string name,Vector3 pos,Vector3 scale,Material mat,Transform parent){GameObject g=GameObject.CreatePrimitive(PrimitiveType.Cylinder);g.name=name;Destroy(g.GetComponent<Collider>());g.transform.SetParent(parent,false);g.transform.localPosition=pos;g.transform.localScale=scale;g.GetComponent<Renderer>().sharedMaterial=mat;}
 static LineRenderer Line(string name,Transform parent,Material mat,float width){LineRenderer l=new GameObject(name,typeof(LineRenderer)).GetComponent<LineRenderer>();l.transform.SetParent(parent,false);l.sharedMaterial=mat;l.startWidth=l.endWidth=width;l.numCapVertices=4;l.numCornerVertices=3;return l;}
 /// <summary>
 /// Draws a closed circle of 128 points in the parent's XY plane.
 /// </summary>
 static void Ring(string name,Transform parent,float radius,Material mat,float width){LineRenderer l=Line(name,parent,mat,width);l.useWorldSpace=false;l.loop=true;l.positionCount=128;for(int i=0;i<128;i++){float a=i*Mathf.PI*2/128;l.SetPosition(i,new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,0));}}
 /// <summary>
 /// halfMesh is the same object as crystalMesh, so destroying the one mesh covers both.
 /// </summary>
 void OnDestroy(){foreach(Material m in ownedMaterials)if(m)Destroy(m);if(crystalMesh)Destroy(crystalMesh);}
 /// <summary>
 /// remaining counts down from total. scale is the starting size that Tick shrinks from. ownedMesh
 /// is set only for slice halves.
 /// </summary>
 struct FlyingPiece{public GameObject obj;public Vector3 velocity,spin;public float remaining,total;public Vector3 scale;public Mesh ownedMesh;}
}}
