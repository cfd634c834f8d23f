/*
 * Builds and runs an endless sky-ruins scene that is active only when the settings select stage 2.
 * Initialize creates the materials, lights, a cloud-sea box and the cloud and reflection helpers,
 * then tries to build merged mesh templates from six prefabs under Resources; while any prefab is
 * missing, Tick retries every three seconds of clock. Once templates exist, a pool of sixteen
 * chunks is laid along z, and DressChunk places towers, landings and arch bridges in each one from
 * a random generator seeded by the chunk's ordinal. Each Tick advances the clocks, slides chunks
 * toward -z, moves any chunk that passes -48 to the far end and re-dresses it with the next
 * ordinal, then refreshes the sun, moon, sky, fog and ambient values through ApplyDaylight. Apply
 * turns the stage and its RenderSettings on or off and hands RenderSettings.sun back when the
 * stage leaves.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace HopSlash {
public sealed class SkyRuinsStage : MonoBehaviour {
    /// <summary>
    /// Length of one full day/night cycle in cycleClock seconds; with reducedMotion the cycle clock
    /// runs at 0.2x, so one cycle then takes 3000 seconds of dt.
    /// </summary>
    public const float CycleSeconds = 600f;
    /// <summary>
    /// Latitude, declination and azimuth offset feed SolarDirectionAt and SolarSunsetPhase; the
    /// offset turns the whole sun path about the vertical axis.
    /// </summary>
    public const float SolarLatitudeDegrees = 51.5f;
    public const float SolarDeclinationDegrees = 12f;
    public const float SolarAzimuthOffsetDegrees = 150f;
    public const float MoonProjectedRadius = 0.13f;
    /// <summary>
    /// Phase when cycleClock is zero; DayPhase adds it, so a fresh stage starts 0.42 of the way
    /// through the cycle.
    /// </summary>
    public const float InitialDayPhase = 0.42f;
    /// <summary>
    /// Used by DressChunk's disjoint test: |along.x| must be at least sin 25°, about 0.423.
    /// </summary>
    public const float MinimumBridgeRoadAngleDegrees = 25f;
    /// <summary>
    /// Sixteen chunks of 24 units cover 384 units of z; a wrapping chunk moves forward by exactly
    /// that amount.
    /// </summary>
    private const int PoolSize = 16;
    private const float ChunkLength = 24f;
    /// <summary>
    /// Z length each bridge-span template is scaled to in MergeTemplate, and the nominal spacing
    /// LayoutBridgeBays divides a span by.
    /// </summary>
    private const float BridgeBayLength = 12f;
    private const int MaximumBridgeBays = 32;
    /// <summary>
    /// Y of the skyway path slot; the same value is handed to the reflection helper.
    /// </summary>
    private const float DeckHeight = -2.8f;
    public static readonly Vector3 SkyCloudWindVelocity = new Vector3(4.5f, 0f, 1.4f);
    /// <summary>
    /// Merged meshes indexed by Category (0 to 4), bounds in template space after pivot and scale,
    /// and banded stone surfaces that are filled only for the three tower kinds.
    /// </summary>
    private sealed class Template { public Bounds bounds; public Mesh[] parts = new Mesh[5]; public StoneSurface[] stone; }
    /// <summary>
    /// Tower stone geometry with triangles bucketed into 48 height bands, so a ray at a known
    /// height tests one band instead of the whole mesh.
    /// </summary>
    private sealed class StoneSurface {
        public const int BandCount = 48;
        public Vector3[] vertices;
        public int[] triangles;
        /// <summary>
        /// Each band lists start indices into triangles (multiples of 3) of every triangle whose
        /// vertical span touches that band; a triangle can sit in several bands.
        /// </summary>
        public int[][] bands;
        public Bounds bounds;
    }
    /// <summary>
    /// A transform with up to five mesh children indexed like stoneMaterials; bays is set only by
    /// CreateBridgeSlot.
    /// </summary>
    private sealed class ModelSlot { public Transform root; public MeshFilter[] meshes = new MeshFilter[5]; public ModelSlot[] bays; }
    /// <summary>
    /// One pooled skyway section; towers holds two per side (inner at side*2, outer at side*2+1),
    /// bridges one per side and landings two per side.
    /// </summary>
    private sealed class Chunk {
        public Transform root; public int ordinal; public ModelSlot path;
        public ModelSlot[] towers = new ModelSlot[4]; public ModelSlot[] bridges = new ModelSlot[2]; public ModelSlot[] landings = new ModelSlot[4];
    }
    private Camera eye;
    private GameSettings settings;
    private Material sky;
    private Material cloudMaterial;
    private Texture3D cloudNoise;
    private Texture2D cloudPhase;
    private Texture2D moonAlbedo;
    private Material[] stoneMaterials;
    private Template[] templates;
    /// <summary>
    /// Optional asset; when it loads, MergeTemplate merges its optimized copies of source meshes
    /// instead of the originals.
    /// </summary>
    private SkyRuinsTriangleMasks triangleMasks;
    private readonly System.Collections.Generic.List<Chunk> chunks = new System.Collections.Generic.List<Chunk>();
    private readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
    private readonly System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>();
    private readonly System.Collections.Generic.List<Light> lights = new System.Collections.Generic.List<Light>();
    private Light sunlight, moonlight;
    /// <summary>
    /// RenderSettings.sun as it was before this stage took over, restored by RestoreSun while
    /// sunOverride is set.
    /// </summary>
    private Light previousSun;
    private bool sunOverride;
    private SkyRuinsReflection reflection;
    private SkyRuinsCloudRendering cloudRendering;
    /// <summary>
    /// Cycle and wind clocks are doubles so long sessions keep precision; clock is plain elapsed dt
    /// used for _SkyRuinsTime and the model retry timer retryAt.
    /// </summary>
    private double cycleClock;
    private double cloudWindClock;
    private float clock, retryAt;
    private bool missingReported;
    /// <summary>
    /// Ordinal given to the next chunk that wraps; set to PoolSize once the pool is built, so the
    /// first wrap gets ordinal 16.
    /// </summary>
    private int nextOrdinal;
    /// <summary>
    /// x and y are the distances where the near and far fog terms start, z the near rate and w the
    /// far rate, as read by ArchitectureFogAt.
    /// </summary>
    public static Vector4 ArchitectureFogProfile => new Vector4(230f, 230f, 0f, 0.035f);
    /// <summary>
    /// Example: cycleClock 300 gives 0.5 + 0.42 = 0.92; cycleClock 600 gives 1.42, which wraps back
    /// to 0.42.
    /// </summary>
    public float DayPhase => Mathf.Repeat((float)(cycleClock / CycleSeconds) + InitialDayPhase, 1f);
    public float Travel { get; private set; }
    /// <summary>
    /// The cloud sea shifts by -Travel so it scrolls at the same rate the chunks do.
    /// </summary>
    public Vector3 CloudSeaOffset => new Vector3(0f, 0f, -Travel);
    public Vector3 SkyCloudOffset => SkyCloudWindVelocity * (float)cloudWindClock;
    public int ChunkCount => chunks.Count;
    public bool ModelsReady => templates != null;
    public Color Fog { get; private set; }
    public Vector3 SunDirection { get; private set; }
    public Vector3 MoonDirection { get; private set; }
    public float SunElevationDegrees { get; private set; }
    public float SunAzimuthDegrees { get; private set; }
    public Texture2D MoonAlbedo => moonAlbedo;
    public SkyRuinsCloudRendering CloudRendering => cloudRendering;
    /// <summary>
    /// Order matters: materials exist before the cloud helper gets them, stoneMaterials before
    /// TryBuildModels creates slots, and the lights before Apply, whose ApplyDaylight rotates them.
    /// Starting on stage 2 captures the current sun and sets sunOverride so RestoreSun can hand it
    /// back later.
    /// </summary>
    public void Initialize(Camera camera, GameSettings value) {
        eye = camera; settings = value; previousSun = RenderSettings.sun;
        sunOverride = value.stage == 2;
        sky = Own(new Material(Resources.Load<Shader>("SkyRuinsSky")) { name = "Sky ruins changing atmosphere" });
        moonAlbedo = Resources.Load<Texture2D>("Environment/MoonAlbedo");
        Shader.SetGlobalTexture("_OceanMoonTexture", moonAlbedo); Shader.SetGlobalFloat("_SkyRuinsMoonDiscRadius", MoonProjectedRadius);
        cloudMaterial = Own(new Material(Resources.Load<Shader>("SkyRuinsClouds")) { name = "Sky ruins cloud sea" });
        BuildCloudNoise();
        // Index order matches Category: 0 ivory, 1 weathered, 2 gold, 3 obsidian, 4 inset glow;
        // ModelSlot.meshes and Template.parts use the same indices.
        stoneMaterials = new[] { Surface("IvoryStone", new Color(.87f, .86f, .82f), 0, .48f), Surface("WeatheredStone", new Color(.72f, .74f, .73f), 0, .36f),
            Surface("Gold", new Color(.84f, .62f, .27f), .88f, .77f), Surface("Obsidian", new Color(.043f, .095f, SkyRuinsStage.MoonProjectedRadius), .48f, .83f),
            Surface("InsetGlow", new Color(.25f, .7f, .81f), .25f, .63f) };
        stoneMaterials[4].SetColor("_Emission", new Color(.12f, .43f, .53f));
        // Base intensities 2.8 and 2.4 match the factors ApplyDaylight multiplies by visibility;
        // the directional lights are aimed there too, so their position here is irrelevant.
        sunlight = AddLight("Sky ruins physical sun", LightType.Directional, Vector3.zero, new Color(1, .96f, .89f), 2.8f, 0f);
        sunlight.shadowStrength = .76f; sunlight.shadowBias=.04f; sunlight.shadowNormalBias=.15f;
        moonlight = AddLight("Sky ruins opposition moon", LightType.Directional, Vector3.zero, new Color(.36f,.66f,1), 2.4f, 0f);
        moonlight.shadowStrength = .82f; moonlight.shadowBias=.04f; moonlight.shadowNormalBias=.15f;
        // Two fixed point lights that ApplyDaylight never changes.
        AddLight("Sky ruins note softbox", LightType.Point, new Vector3(-3.5f,5,-4), new Color(.72f,.88f,1), 6, 12);
        AddLight("Sky ruins note rim", LightType.Point, new Vector3(3,3,1), new Color(.4f,.66f,1), 4, 10);
        // A closed box spanning x -380..380, y -78..32 and z -80..520, two triangles per face,
        // drawn with the cloud material and kept out of shadows.
        var sea = new GameObject("Cloud sea beneath ruins", typeof(MeshFilter), typeof(MeshRenderer)); sea.transform.SetParent(transform,false);
        var seaMesh = new Mesh { name = "Cloud sea horizon sheet" };
        seaMesh.vertices = new[] {
            new Vector3(-380,-78,-80),new Vector3(380,-78,-80),new Vector3(380,32,-80),new Vector3(-380,32,-80),
            new Vector3(-380,-78,520),new Vector3(380,-78,520),new Vector3(380,32,520),new Vector3(-380,32,520)
        };
        seaMesh.triangles = new[] { 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,4,7, 0,7,3, 1,2,6, 1,6,5, 3,7,6, 3,6,2, 0,1,5, 0,5,4 };
        seaMesh.RecalculateNormals(); seaMesh.RecalculateBounds();
        meshes.Add(seaMesh); sea.GetComponent<MeshFilter>().sharedMesh=seaMesh; sea.GetComponent<Renderer>().sharedMaterial=cloudMaterial;
        sea.GetComponent<Renderer>().shadowCastingMode=ShadowCastingMode.Off; sea.GetComponent<Renderer>().receiveShadows=false;
        cloudRendering=gameObject.AddComponent<SkyRuinsCloudRendering>();
        cloudRendering.Initialize(eye, cloudMaterial, sky, sea.GetComponent<Renderer>());
        reflection = gameObject.AddComponent<SkyRuinsReflection>(); reflection.Initialize(eye, value, DeckHeight);
        // TryBuildModels may leave templates null when prefabs are missing; Apply still configures
        // RenderSettings and daylight.
        TryBuildModels(); Apply(value);
    }

    /// <summary>
    /// Records a material so OnDestroy can destroy it.
    /// </summary>
    private Material Own(Material material) { materials.Add(material); return material; }
    private Material Surface(string name, Color color, float metallic, float smoothness) {
        var material = Own(new Material(Resources.Load<Shader>("SkyRuinsLit")){ name="Sky ruins "+name, enableInstancing=true });
        material.SetColor("_BaseColor",color); material.SetFloat("_Metallic",metallic); material.SetFloat("_Smoothness",smoothness);
        return material;
    }
    /// <summary>
    /// Lights are parented to the stage, so deactivating the stage in Apply turns them off too;
    /// position is set in world space.
    /// </summary>
    private Light AddLight(string name,LightType type,Vector3 position,Color color,float intensity,float range) {
        var l=new GameObject(name,typeof(Light)).GetComponent<Light>(); l.transform.SetParent(transform,false); l.transform.position=position;
        l.type=type; l.color=color; l.intensity=intensity; l.range=range; lights.Add(l); return l;
    }
    /// <summary>
    /// The two cloud textures are kept in fields so OnDestroy can release them.
    /// </summary>
    private void BuildCloudNoise() {
        cloudNoise = SkyRuinsCloudField.CreateNoise();
        Shader.SetGlobalTexture("_SkyRuinsCloudNoise", cloudNoise);
        cloudPhase = SkyRuinsCloudField.CreatePhase();
        Shader.SetGlobalTexture("_SkyRuinsCloudPhase", cloudPhase);
    }

    /// <summary>
    /// Leaving stage 2 first restores the sun, then deactivates the object, which fires OnDisable
    /// and RestoreSun again with no effect. Entering stage 2 captures the previous sun only when
    /// not already overriding, so one of this stage's own lights is not recorded as the previous
    /// sun.
    /// </summary>
    public void Apply(GameSettings value) {
        settings = value;
        if(value.stage!=2) RestoreSun();
        if(value.stage==2 && !sunOverride){ previousSun=RenderSettings.sun; sunOverride=true; }
        gameObject.SetActive(value.stage==2);
        if(value.stage!=2) return;
        eye.farClipPlane = 760f;
        RenderSettings.skybox=sky; RenderSettings.defaultReflectionMode=DefaultReflectionMode.Skybox; RenderSettings.customReflectionTexture=null;
        RenderSettings.reflectionIntensity=.65f; RenderSettings.ambientMode=AmbientMode.Trilight;
        // Density 0.0064 matches the value published to _SkyRuinsFogDensity and
        // _HopSlashFogDensity in ApplyDaylight.
        RenderSettings.fog=true; RenderSettings.fogMode=FogMode.ExponentialSquared; RenderSettings.fogDensity=.0064f;
        // Sun and moon cast soft shadows only when quality is above zero.
        sunlight.shadows=value.quality>0?LightShadows.Soft:LightShadows.None; moonlight.shadows=value.quality>0?LightShadows.Soft:LightShadows.None;
        reflection?.Apply(value);
        Shader.SetGlobalFloat("_HopSlashHasPlanar",0); Shader.SetGlobalFloat("_SkyRuinsDim",value.backgroundDim);
        Shader.SetGlobalFloat("_SkyRuinsQuality",value.quality);
        // Applied at once so lights and colours match the current phase before the next Tick.
        ApplyDaylight();
    }

    /// <summary>
    /// The index of each name is the kind passed to MergeTemplate: 0 to 2 towers, 3 bridge span, 4
    /// path, 5 landing. A missing prefab logs the warning once and returns with templates still
    /// null. templates is assigned before slots are built because CreateBridgeSlot reads
    /// templates[3].
    /// </summary>
    private void TryBuildModels() {
        if(templates!=null) return;
        var names = new[]{"RuinTowerA","RuinTowerB","RuinTowerC","BridgeSpan","PathSegment","BridgeLanding"};
        var roots = new GameObject[names.Length];
        for(int i=0;i<names.Length;i++) {
            roots[i]=Resources.Load<GameObject>("SkyRuins/"+names[i]);
            if(!roots[i]){ if(!missingReported){ Debug.LogWarning("Sky ruins await their Blender-authored model modules."); missingReported=true; } return; }
        }
        var built=new Template[names.Length]; triangleMasks=Resources.Load<SkyRuinsTriangleMasks>("SkyRuins/TriangleMasks");
        for(int i=0;i<names.Length;i++) built[i]=MergeTemplate(roots[i],names[i],i);
        templates=built;
        for(int i=0;i<PoolSize;i++){
            var chunk=new Chunk(); chunk.root=new GameObject("Endless skyway chunk "+i).transform; chunk.root.SetParent(transform,false);
            // Chunk i starts at z = -36 + 24i, so the pool reaches from -36 to 324.
            chunk.root.localPosition=new Vector3(0,0,-36+i*ChunkLength);
            chunk.path=CreateSlot("Skyway",chunk.root); SetTemplate(chunk.path,templates[4]); chunk.path.root.localPosition=Vector3.up*DeckHeight;
            for(int t=0;t<chunk.towers.Length;t++) chunk.towers[t]=CreateSlot("Ruin tower "+t,chunk.root);
            for(int b=0;b<chunk.bridges.Length;b++) chunk.bridges[b]=CreateBridgeSlot("Side bridge "+b,chunk.root);
            // Landings keep the landing template; towers get theirs per ordinal in DressChunk.
            for(int l=0;l<chunk.landings.Length;l++){ chunk.landings[l]=CreateSlot("Bridge landing "+l,chunk.root); SetTemplate(chunk.landings[l],templates[5]); }
            DressChunk(chunk,i);
            chunks.Add(chunk);
        }
        nextOrdinal=PoolSize;
    }
    /// <summary>
    /// Substrings are tested case-insensitively in the order Gold, Obsidian, InsetGlow,
    /// WeatheredStone, so the first match wins; any other name falls to category 0.
    /// </summary>
    private static int Category(string name) {
        if(name.IndexOf("Gold",System.StringComparison.OrdinalIgnoreCase)>=0)return 2;
        if(name.IndexOf("Obsidian",System.StringComparison.OrdinalIgnoreCase)>=0)return 3;
        if(name.IndexOf("InsetGlow",System.StringComparison.OrdinalIgnoreCase)>=0)return 4;
        return name.IndexOf("WeatheredStone",System.StringComparison.OrdinalIgnoreCase)>=0?1:0;
    }
    /// <summary>
    /// Gathers every submesh of every renderer-backed MeshFilter into one of five lists by material
    /// category, each carrying a matrix into the prefab root's space, and grows total bounds from
    /// the eight transformed corners of each mesh. A mesh without Read/Write, or a prefab with no
    /// usable mesh, throws.
    /// </summary>
    private Template MergeTemplate(GameObject prefab,string name,int kind) {
        var lists=new System.Collections.Generic.List<CombineInstance>[5];
        for(int i=0;i<lists.Length;i++) lists[i]=new System.Collections.Generic.List<CombineInstance>();
        var temporary=new System.Collections.Generic.List<Mesh>(); bool found=false; Bounds total=default;
        foreach(var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
            var source=filter.sharedMesh; var renderer=filter.GetComponent<Renderer>(); if(!source || !renderer) continue;
            if(!source.isReadable) throw new System.InvalidOperationException("Sky ruins mesh needs Read/Write enabled: "+name);
            // Optimized copies are temporary and are destroyed at the end, once the combined
            // meshes have been built from them.
            var optimized=triangleMasks?triangleMasks.CreateOptimizedCopy(source):null;
            if(optimized){ source=optimized; temporary.Add(optimized); }
            // Cancels the root's own world placement, so the template is expressed in the prefab
            // root's local space.
            Matrix4x4 localToTemplate=prefab.transform.worldToLocalMatrix*filter.transform.localToWorldMatrix;
            foreach(var corner in BoundsCorners(source.bounds)) {
                var point=localToTemplate.MultiplyPoint3x4(corner);
                if(!found){ total=new Bounds(point,Vector3.zero); found=true; } else total.Encapsulate(point);
            }
            var materialsForMesh=renderer.sharedMaterials;
            for(int sub=0;sub<source.subMeshCount;sub++) {
                // A submesh without a material slot is categorised by the filter's object name
                // instead.
                var material=sub<materialsForMesh.Length?materialsForMesh[sub]:null;
                lists[Category(material?material.name:filter.name)].Add(new CombineInstance { mesh=source,subMeshIndex=sub,transform=localToTemplate });
            }
        }
        if(!found) throw new System.InvalidOperationException("Sky ruins module contains no mesh: "+name);
        var t=new Template();
        // Towers (kinds 0 to 2) are centred in x and z with their lowest point at y 0; spans and
        // paths are centred in x and z only; the landing keeps its origin and is turned 180°.
        var pivot=kind==5?Vector3.zero:new Vector3(-total.center.x,kind<3?-total.min.y:0,-total.center.z);
        var scale=Vector3.one;
        // Spans stretch to one 12-unit bay and paths to one 24-unit chunk; e.g. a path 48 deep
        // gets scale.z 0.5. The 0.01 floor guards a flat model.
        if(kind==3)scale.z=BridgeBayLength/Mathf.Max(.01f,total.size.z);
        if(kind==4)scale.z=ChunkLength/Mathf.Max(.01f,total.size.z);
        var rotation=kind==5?Quaternion.Euler(0,180,0):Quaternion.identity;
        // TRS applies scale before translation, so using the scaled pivot maps each point p of an
        // unrotated kind to scale*(p+pivot).
        var transform=Matrix4x4.TRS(Vector3.Scale(pivot,scale),rotation,scale);
        for(int i=0;i<lists.Length;i++) if(lists[i].Count>0) {
            var group=lists[i];
            for(int j=0;j<group.Count;j++) { var c=group[j]; c.transform=transform*c.transform; group[j]=c; }
            // Up to 65535 vertices fit 16-bit indices; larger groups switch to 32-bit.
            long combinedVertices=0; foreach(var c in group) combinedVertices+=c.mesh.vertexCount;
            var combined=new Mesh {
                name="Sky ruins "+name+" "+i,
                indexFormat=combinedVertices<=65535?IndexFormat.UInt16:IndexFormat.UInt32
            };
            // Merges each category group into a single submesh with the template matrices applied.
            combined.CombineMeshes(group.ToArray(),true,true,false);
            int source=combined.vertexCount; uint sourceIndexes=combined.GetIndexCount(0);
            // Vertex and index counts must be unchanged by index optimization, otherwise building
            // throws.
            combined.OptimizeIndexBuffers(); int optimized=combined.vertexCount; uint optimizedIndexes=combined.GetIndexCount(0);
            if(optimized!=source||optimizedIndexes!=sourceIndexes) throw new System.InvalidOperationException("Sky ruins cache optimization changed geometry counts: "+name+" "+i);
            combined.RecalculateBounds(); meshes.Add(combined); t.parts[i]=combined;
        }
        // The 180° landing turn about y leaves the axis-aligned size unchanged, so scaling the
        // size suffices.
        t.bounds=new Bounds(transform.MultiplyPoint3x4(total.center),Vector3.Scale(total.size,scale));
        // Only towers get stone surfaces, because only ReceivingWall casts against them.
        if(kind<3)t.stone=CacheStoneSurfaces(t);
        foreach(var m in temporary)Destroy(m);
        return t;
    }
    /// <summary>
    /// Uses parts 0 and 1 (ivory and weathered stone); missing parts are skipped. Example: bounds
    /// from y 0, height 48, put y 10.5 in band 10, and a triangle spanning y 9.2 to 12.7 goes into
    /// bands 9 through 12.
    /// </summary>
    private static StoneSurface[] CacheStoneSurfaces(Template template) {
        var result=new System.Collections.Generic.List<StoneSurface>(2);
        for(int part=0;part<=1;part++) {
            var source=template.parts[part]; if(!source)continue;
            var surface=new StoneSurface { vertices=source.vertices, triangles=source.triangles, bounds=source.bounds, bands=new int[StoneSurface.BandCount][] };
            int Band(float y)=>Mathf.Clamp(Mathf.FloorToInt((y-surface.bounds.min.y)/Mathf.Max(.01f,surface.bounds.size.y)*StoneSurface.BandCount),0,StoneSurface.BandCount-1);
            var lists=new System.Collections.Generic.List<int>[StoneSurface.BandCount];
            for(int i=0;i<lists.Length;i++)lists[i]=new System.Collections.Generic.List<int>();
            for(int i=0;i+2<surface.triangles.Length;i+=3) {
                float a=surface.vertices[surface.triangles[i]].y;
                float b=surface.vertices[surface.triangles[i+1]].y;
                float c=surface.vertices[surface.triangles[i+2]].y;
                int low=Band(Mathf.Min(a,b,c)),high=Band(Mathf.Max(a,b,c));
                for(int band=low;band<=high;band++)lists[band].Add(i);
            }
            for(int i=0;i<lists.Length;i++)surface.bands[i]=lists[i].ToArray();
            result.Add(surface);
        }
        return result.ToArray();
    }
    /// <summary>
    /// Moller-Trumbore ray-triangle test over the one band holding origin.y, which suits the
    /// horizontal rays ReceivingWall casts. nearest is in/out: a hit counts only at a distance no
    /// greater than it and then lowers it, so calls across several surfaces keep the closest hit.
    /// </summary>
    private static bool StoneSurfaceHit(StoneSurface surface,Vector3 origin,Vector3 direction,ref float nearest) {
        // Origins outside the surface's height range, with 0.001 slack, cannot be binned and miss
        // at once.
        if(origin.y<surface.bounds.min.y-.001f||origin.y>surface.bounds.max.y+.001f)return false;
        int band=Mathf.Clamp(Mathf.FloorToInt((origin.y-surface.bounds.min.y)/Mathf.Max(.01f,surface.bounds.size.y)*StoneSurface.BandCount),0,StoneSurface.BandCount-1);
        bool hit=false;
        foreach(int i in surface.bands[band]) {
            var a=surface.vertices[surface.triangles[i]];
            var ab=surface.vertices[surface.triangles[i+1]]-a;
            var ac=surface.vertices[surface.triangles[i+2]]-a;
            var p=Vector3.Cross(direction,ac); float denominator=Vector3.Dot(ab,p);
            // A near-zero determinant means the ray is parallel to the triangle plane.
            if(Mathf.Abs(denominator)<1e-6f)continue;
            float inverse=1f/denominator; var delta=origin-a;
            float u=Vector3.Dot(delta,p)*inverse; if(u<0||u>1)continue;
            var q=Vector3.Cross(delta,ab); float v=Vector3.Dot(direction,q)*inverse; if(v<0||u+v>1) continue;
            // Distance is in units of direction's length; ReceivingWall relies on that to get
            // chunk-space distances.
            float distance=Vector3.Dot(ac,q)*inverse;
            if(distance>=0 && distance<=nearest){ nearest=distance; hit=true; }
        }
        return hit;
    }
    /// <summary>
    /// Casts up to nine probes from radius+3 outside the tower centre back toward it: lanes at
    /// lateral 0, -1.24 and +1.24, first all at 0.35 below level, then 0.07, then 0.52. The first
    /// hit returns an anchor on the tower's centreline at exactly level height, e.g. radius 10 and
    /// hit distance 4.5 give an anchor 8.5 out; no hit returns false.
    /// </summary>
    private static bool ReceivingWall(Template template,Transform tower,Vector3 outward,float level,float radius,out Vector3 anchor) {
        // Inverse of the tower's local transform, taking chunk-space probes into template space
        // where the stone surfaces live.
        var local=Matrix4x4.TRS(tower.localPosition,tower.localRotation,tower.localScale).inverse;
        var side=Vector3.Cross(Vector3.up,outward); var origin=tower.localPosition; origin.y=level;
        for(int i=0;i<9;i++) {
            int lane=i%3; float lateral=lane==0?0:lane==1?-1.24f:1.24f;
            float drop=i<3?.35f:i<6?.07f:.52f;
            var probe=origin+outward*(radius+3f)+side*lateral+Vector3.down*drop;
            // Pushing -outward through the same inverse makes each unit of ray parameter equal one
            // unit of chunk-space distance despite tower scale.
            var start=local.MultiplyPoint3x4(probe); var direction=local.MultiplyVector(-outward);
            // Starting nearest at radius+3 limits hits to those between the probe and the tower
            // centre.
            float distance=radius+3f; bool hit=false;
            foreach(var surface in template.stone)hit|=StoneSurfaceHit(surface,start,direction,ref distance);
            if(hit){ anchor=origin+outward*(radius+3f-distance); return true; }
        }
        anchor=default; return false;
    }
    private static void PlaceLanding(ModelSlot slot,Vector3 anchor,Vector3 outward) {
        slot.root.localPosition=anchor;
        slot.root.localRotation=Quaternion.LookRotation(outward,Vector3.up);
        slot.root.localScale=Vector3.one;
    }
    /// <summary>
    /// Yields the eight corners from every sign combination of the extents.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Vector3> BoundsCorners(Bounds b) {
        for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2) yield return b.center+Vector3.Scale(b.extents,new Vector3(x,y,z));
    }
    /// <summary>
    /// Makes one child per stone material, skipping parts a fixed template lacks. The slot named
    /// Skyway goes on layer 30 and all others on 29; probes are turned off on every renderer.
    /// </summary>
    private ModelSlot CreateSlot(string name,Transform parent,Template fixedTemplate=null) {
        var slot=new ModelSlot { root=new GameObject(name).transform }; slot.root.SetParent(parent,false);
        for(int i=0;i<stoneMaterials.Length;i++) {
            if(fixedTemplate!=null && !fixedTemplate.parts[i])continue;
            var go=new GameObject(stoneMaterials[i].name,typeof(MeshFilter),typeof(MeshRenderer)); go.transform.SetParent(slot.root,false);
            go.layer = name=="Skyway"?30:29;
            slot.meshes[i]=go.GetComponent<MeshFilter>(); var r=go.GetComponent<MeshRenderer>();
            r.sharedMaterial=stoneMaterials[i]; r.shadowCastingMode=ShadowCastingMode.On; r.lightProbeUsage=LightProbeUsage.Off; r.reflectionProbeUsage=ReflectionProbeUsage.Off;
        }
        if(fixedTemplate!=null)SetTemplate(slot,fixedTemplate);
        return slot;
    }
    /// <summary>
    /// Pre-creates 32 inactive bays from the span template; LayoutBridgeBays activates as many as a
    /// span needs. Needs templates already set.
    /// </summary>
    private ModelSlot CreateBridgeSlot(string name,Transform parent) {
        var slot=new ModelSlot { root=new GameObject(name).transform, bays=new ModelSlot[MaximumBridgeBays] }; slot.root.SetParent(parent,false);
        // Wide bridges are continuous repeated arch bays, not stretched roadbed or thin posts.
        for(int i=0;i<slot.bays.Length;i++){ slot.bays[i]=CreateSlot("Stone arch bay "+i,slot.root,templates[3]); slot.bays[i].root.gameObject.SetActive(false); }
        return slot;
    }
    /// <summary>
    /// Example: length 50 gives round(4.17) = 4 bays, spacing 12.5, z-scale 1.042, centred at
    /// -18.75, -6.25, 6.25 and 18.75; short spans still get one bay and long ones stop at 32.
    /// </summary>
    private static void LayoutBridgeBays(ModelSlot span,float length) {
        int count=Mathf.Clamp(Mathf.RoundToInt(length/BridgeBayLength),1,MaximumBridgeBays); float spacing=length/count;
        for(int i=0;i<span.bays.Length;i++) {
            var t=span.bays[i].root;
            if(i<count) { t.localPosition=new Vector3(0,0,(i-(count-1)*.5f)*spacing); t.localRotation=Quaternion.identity; t.localScale=new Vector3(1,1,spacing/BridgeBayLength); }
            t.gameObject.SetActive(i<count);
        }
    }
    /// <summary>
    /// A null part disables that renderer through Mesh's implicit bool; indices with no child in
    /// the slot are skipped.
    /// </summary>
    private static void SetTemplate(ModelSlot slot,Template template) {
        for(int i=0;i<slot.meshes.Length;i++) if(slot.meshes[i]) { slot.meshes[i].sharedMesh=template.parts[i]; slot.meshes[i].GetComponent<Renderer>().enabled=template.parts[i]; }
    }
    /// <summary>
    /// Seeds System.Random from the ordinal, so a given ordinal yields the same layout; adding,
    /// removing or reordering any draw from r changes every later value and thus every layout.
    /// WallTop is a usable wall height per tower kind in template units, used with a 0.8 margin.
    /// </summary>
    private void DressChunk(Chunk chunk,int ordinal) {
        chunk.ordinal=ordinal; var r=new System.Random(184723+ordinal*7919);
        float WallTop(int kind)=>kind==1?33:kind==0?40.2f:52;
        float R(float a,float b)=>a+(float)r.NextDouble()*(b-a);
        for(int side=0;side<2;side++) {
            // sign puts side 0 at -x and side 1 at +x; the inner tower kind cycles with ordinal
            // and side, the outer kind is random.
            float sign=side==0?-1:1, inner=R(26f,70f),outer=R(88f,188f); int first=(ordinal+side*2)%3, second=r.Next(0,3);
            var a=chunk.towers[side*2]; var b=chunk.towers[side*2+1];
            SetTemplate(a,templates[first]); SetTemplate(b,templates[second]);
            // facing hits every fourth ordinal on alternating sides (0 on side 0, 4 on side 1, 8
            // on side 0); tetherLevel cycles -2, 18, 36 per group of four, e.g. ordinal 4 gives
            // 18.
            bool facing=ordinal%4==0 && side==(ordinal/4)%2;
            float tetherLevel=(ordinal/4)%3==0?-2f:(ordinal/4)%3==1?18f:36f;
            // About 52% inner and 47% outer presence; facing forces both towers.
            bool hasA=r.NextDouble()<.52, hasB=r.NextDouble()<.4742857;
            if(facing){hasA=true;hasB=true;}
            // Titans hit ordinals where ordinal%11 is 3 (3 on side 0, 14 on side 1) and force a
            // tall, far outer tower.
            bool titan=ordinal%11==3&&side==(ordinal/11)%2;
            bool anyTall=titan || r.NextDouble()<.15; if(anyTall) outer=R(175f,310f); if(titan) hasB=true;
            // A tall inner tower is short in y but wide (si 1.26 to 1.76); otherwise si grows with
            // the square root of yi and is clamped to 0.78 to 1.48.
            bool tallInner=r.NextDouble()<.2; float yi=tallInner?R(.78f,1.19f):R(.95f,2.55f), si=tallInner?R(1.26f,1.76f):Mathf.Clamp(.45f+Mathf.Sqrt(yi)*R(.43f,.67f),.78f,1.48f);
            float targetO=titan?R(4.8f,7.5f):anyTall?R(2.2f,7.5f):R(.88f,2.35f);
            // Facing towers are scaled so their usable wall top reaches tetherLevel+2 after being
            // pinned at -28 and -42 below. Example: tetherLevel 18 and kind 0 need yi at least
            // 48/39.4, about 1.218, which puts the top at -28 + 48 = 20.
            if(facing){
                yi=Mathf.Max(yi,((tetherLevel+2f)+28f)/(WallTop(first)-.8f));
                targetO=Mathf.Max(targetO,((tetherLevel+2f)+42f)/(WallTop(second)-.8f));
            }
            float so=anyTall?Mathf.Clamp(Mathf.Sqrt(targetO)*R(.83f,1.65f),1.2f,4.5f):R(.86f,1.85f);
            float yo=targetO;
            float hi=templates[first].bounds.size.y*yi, ho=templates[second].bounds.size.y*yo;
            a.root.localScale=new Vector3(si,yi,si); b.root.localScale=new Vector3(so,yo,so);
            // Horizontal radius of each tower from its template x and z extents times the width
            // scale.
            float wideI=Mathf.Sqrt(templates[first].bounds.extents.x*templates[first].bounds.extents.x+templates[first].bounds.extents.z*templates[first].bounds.extents.z)*si;
            float wideO=Mathf.Sqrt(templates[second].bounds.extents.x*templates[second].bounds.extents.x+templates[second].bounds.extents.z*templates[second].bounds.extents.z)*so;
            // Keeps the inner tower at least 13 beyond its radius from the road, and the outer one
            // at least 24 beyond its radius and clear of the inner tower by both radii plus 28.
            inner=Mathf.Max(inner,wideI+13f); outer=Mathf.Max(new[]{outer,wideO+ChunkLength,inner+wideI+wideO+28f});
            // Towers sink at least 28 (inner) or 42 (outer), or roughly half their height if that
            // is more.
            float innerDrop=Mathf.Max(28f,hi*R(.47f,.63f));
            a.root.localPosition=new Vector3(sign*inner,-innerDrop,R(-14f,14f));
            float outerDrop=Mathf.Max(42f,ho*R(.44f,.59f));
            b.root.localPosition=new Vector3(sign*outer,-outerDrop,R(-24f,24f));
            Vector3 outerOffset=b.root.localPosition; float lateralOffset=Mathf.Abs(outerOffset.x-a.root.localPosition.x);
            // Limits the outer tower's z offset to 0.9 of the x gap, keeping the inner-to-outer
            // line within about 42° of the x axis.
            outerOffset.z=a.root.localPosition.z+Mathf.Clamp(outerOffset.z-a.root.localPosition.z,-0.9f*lateralOffset,0.9f*lateralOffset);
            b.root.localPosition=outerOffset;
            if(facing){
                var pi=a.root.localPosition; pi.y=-28f; a.root.localPosition=pi;
                var po=b.root.localPosition; po.y=-42f; b.root.localPosition=po;
            }
            a.root.localRotation=Quaternion.Euler(0,R(0,360),0); b.root.localRotation=Quaternion.Euler(0,R(0,360),0);
            a.root.gameObject.SetActive(hasA); b.root.gameObject.SetActive(hasB);
            // along is the horizontal unit heading from inner to outer tower; each bridge end is
            // pulled into its tower by 35% of the smaller horizontal extent.
            var bridge=chunk.bridges[side]; var direct=b.root.localPosition-a.root.localPosition; direct.y=0; var along=direct.normalized;
            float bayI=Mathf.Min(templates[first].bounds.extents.x,templates[first].bounds.extents.z)*si*.35f;
            float bayO=Mathf.Min(templates[second].bounds.extents.x,templates[second].bounds.extents.z)*so*.35f;
            var end=a.root.localPosition+along*bayI; var otherEnd=b.root.localPosition-along*bayO;
            // Non-facing sides cycle the tether through -2, 8, 18, 32 and 46 by (ordinal + side*2)
            // % 5.
            float tether=facing?tetherLevel:((ordinal+side*2)%5)switch{0=>-2f,1=>8f,2=>18f,3=>32f,_=>46f};
            // The tie height may not exceed the lower usable wall top, nor a height where the span
            // template's lowest point would rise above -55.
            float anchorElevation=Mathf.Min(a.root.localPosition.y+(WallTop(first)-.8f)*yi,b.root.localPosition.y+(WallTop(second)-.8f)*yo);
            anchorElevation=Mathf.Min(anchorElevation,-55f-templates[3].bounds.min.y); // Clearance under every span.
            // The tie must also sit 9 above the higher tower base. Example: bases at -40 and -50
            // give -31; if the cap is -60 the gap is invalid, the tie falls back to -31 and the
            // bridge stays hidden.
            float skyway=Mathf.Max(a.root.localPosition.y,b.root.localPosition.y)+9f;
            bool validGap=skyway<=anchorElevation;
            float tie=validGap?Mathf.Clamp(tether+R(-1.8f,1.8f),skyway,anchorElevation):skyway;
            end.y=otherEnd.y=tie;
            var bridgeDirection=otherEnd-end;
            // The bridge root sits midway between the ends and faces along the span, narrowed to
            // 0.8 in x.
            bridge.root.localPosition=(end+otherEnd)*.5f; bridge.root.localRotation=Quaternion.LookRotation(bridgeDirection.normalized,Vector3.up);
            bridge.root.localScale=new Vector3(.8f,1,1); LayoutBridgeBays(bridge,bridgeDirection.magnitude);
            // disjoint requires both towers on the same side of the road and the span to cross the
            // road direction by at least the minimum angle.
            bool foldedBridge=r.NextDouble()<.46; bool disjoint=a.root.localPosition.x*b.root.localPosition.x>0 && Mathf.Abs(along.x)>=Mathf.Sin(MinimumBridgeRoadAngleDegrees*Mathf.Deg2Rad);
            // A bridge needs both towers, a valid gap, disjoint placement, a span longer than 15
            // and either a facing pair or a 46% roll.
            bool tethered=hasA && hasB && validGap && disjoint && bridgeDirection.sqrMagnitude>15f*15f && (facing || foldedBridge);
            if(tethered) {
                // Towers are turned relative to the span heading before ReceivingWall reads their
                // rotation: inner by heading minus 45° (67.5° for kind 1), outer by heading plus
                // 180° minus the same offsets.
                float alignment=Mathf.Atan2(along.x,along.z)*Mathf.Rad2Deg;
                a.root.localRotation=Quaternion.Euler(0,alignment-(first==1?67.5f:45f),0);
                b.root.localRotation=Quaternion.Euler(0,alignment+180f-(second==1?67.5f:45f),0);
                bool matchedA=ReceivingWall(templates[first],a.root,along,tie,wideI,out var landA);
                bool matchedB=ReceivingWall(templates[second],b.root,-along,tie,wideO,out var landB);
                tethered=matchedA&&matchedB;
                if(tethered) { PlaceLanding(chunk.landings[side*2],landA,along); PlaceLanding(chunk.landings[side*2+1],landB,-along); }
            }
            // Landings and the bridge are shown exactly when both receiving walls were found.
            chunk.landings[side*2].root.gameObject.SetActive(tethered); chunk.landings[side*2+1].root.gameObject.SetActive(tethered);
            bridge.root.gameObject.SetActive(tethered);
        }
    }

    /// <summary>
    /// Phase maps to an hour angle of (phase - 0.25)·2π, so phase 0.25 is solar noon and 0.75
    /// midnight. At noon the elevation is 90 - 51.5 + 12 = 50.5°, at midnight -26.5°. The result is
    /// rotated 150° about y.
    /// </summary>
    public static Vector3 SolarDirectionAt(float phase) {
        float latitude=SolarLatitudeDegrees*Mathf.Deg2Rad, declination=SolarDeclinationDegrees*Mathf.Deg2Rad;
        float hour=(Mathf.Repeat(phase,1)-.25f)*Mathf.PI*2f;
        var ecliptical=new Vector3(-Mathf.Cos(declination)*Mathf.Sin(hour), Mathf.Sin(latitude)*Mathf.Sin(declination)+Mathf.Cos(latitude)*Mathf.Cos(declination)*Mathf.Cos(hour), Mathf.Cos(latitude)*Mathf.Sin(declination)-Mathf.Sin(latitude)*Mathf.Cos(declination)*Mathf.Cos(hour)).normalized;
        return Quaternion.Euler(0,SolarAzimuthOffsetDegrees,0)*ecliptical;
    }
    /// <summary>
    /// Sunrise equation with the conventional -0.833° horizon: cos h0 is about -0.291, h0 about
    /// 106.9°, so sunset falls near phase 0.25 + 0.297 = 0.547. The clamp guards latitudes where
    /// the sun never sets or rises.
    /// </summary>
    public static float SolarSunsetPhase {
        get {
            float latitude=SolarLatitudeDegrees*Mathf.Deg2Rad, declination=SolarDeclinationDegrees*Mathf.Deg2Rad;
            float cosine=(Mathf.Sin(-.833f*Mathf.Deg2Rad)-Mathf.Sin(latitude)*Mathf.Sin(declination))/(Mathf.Cos(latitude)*Mathf.Cos(declination));
            float descendingHour=Mathf.Acos(Mathf.Clamp(cosine,-1f,1f));
            return .25f+descendingHour/(Mathf.PI*2f);
        }
    }
    /// <summary>
    /// Rises smoothly from 0 at -0.833° to 1 at 4° elevation.
    /// </summary>
    private static float HorizonVisibility(float elevation)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.833f,4f,elevation));
    /// <summary>
    /// Daylight weight: 0 at -12° or lower, 1 at 10° or higher.
    /// </summary>
    public static float DaylightAt(float elevation)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(-12f,10f,elevation));
    /// <summary>
    /// Peaks at 1 between -3° and 5° elevation and fades to 0 below -14° and above 18°.
    /// </summary>
    public static float TwilightAt(float elevation) {
        float below=Mathf.SmoothStep(0,1,Mathf.InverseLerp(-14f,-3f,elevation));
        return below*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(5f,18f,elevation)));
    }
    private static Color SolarTransmission(float elevation) {
        // Longer low-sun paths lose blue first, reddening noon→sunset with the same attenuation formula.
        float airmass=1/Mathf.Max(.035f,Mathf.Sin(Mathf.Max(.1f,elevation)*Mathf.Deg2Rad));
        return new Color(Mathf.Exp(-.027f*airmass),Mathf.Exp(-.065f*airmass),Mathf.Exp(-.15f*airmass));
    }
    /// <summary>
    /// Colours are authored in gamma space and converted when the project renders in linear space,
    /// before going to shaders.
    /// </summary>
    private static Color LinearLightColor(Color color)=>QualitySettings.activeColorSpace==ColorSpace.Linear?color.linear:color;
    /// <summary>
    /// Fog amount 0 to 1 as 1 - exp(-near^1.5 - far^2); the near term thins with mean height above
    /// 5, never below 0.22 of full. Example with the present profile: distance 300 gives far = 70 ×
    /// 0.035 = 2.45 and a result about 0.9975.
    /// </summary>
    public static float ArchitectureFogAt(float distance,float meanHeight) {
        var p=ArchitectureFogProfile;
        float thin=Mathf.Max(.22f,Mathf.Exp(-Mathf.Max(0,meanHeight-5f)*.024f));
        float near=Mathf.Max(0,distance-p.x)*p.z*thin, far=Mathf.Max(0,distance-p.y)*p.w;
        return 1-Mathf.Exp(-near*Mathf.Sqrt(near)-far*far);
    }
    /// <summary>
    /// Derives the sun from DayPhase and places the moon exactly opposite, publishes directions,
    /// visibilities and clocks, blends sky, fog and ambient colours, then aims and scales both
    /// directional lights. Moon visibility is also scaled by 1 - day, so the moon fades as daylight
    /// rises.
    /// </summary>
    private void ApplyDaylight() {
        SunDirection=SolarDirectionAt(DayPhase); MoonDirection=-SunDirection;
        SunElevationDegrees=Mathf.Asin(Mathf.Clamp(SunDirection.y,-1f,1f))*Mathf.Rad2Deg;
        SunAzimuthDegrees=Mathf.Repeat(Mathf.Atan2(SunDirection.x,SunDirection.z)*Mathf.Rad2Deg,360f);
        float moonElevation=Mathf.Asin(Mathf.Clamp(MoonDirection.y,-1f,1f))*Mathf.Rad2Deg;
        float day=DaylightAt(SunElevationDegrees), twilight=TwilightAt(SunElevationDegrees);
        // 0.5 at noon and midnight, 0 at phase 0.5 and 1 at phase 0, so the afternoon and sunset
        // lean to peach and rose, the morning to the dawn tints.
        float sunCycle=Mathf.SmoothStep(0,1,.5f-.5f*Mathf.Sin((DayPhase-.25f)*Mathf.PI*2f));
        float sunVisibility=HorizonVisibility(SunElevationDegrees), moonVisibility=HorizonVisibility(moonElevation)*(1-day);
        Shader.SetGlobalVector("_SkyRuinsSunDirection",SunDirection);
        Shader.SetGlobalVector("_SkyRuinsMoonDirection",MoonDirection);
        Shader.SetGlobalFloat("_SkyRuinsSunVisibility",sunVisibility);
        Shader.SetGlobalFloat("_SkyRuinsMoonVisibility",moonVisibility);
        Shader.SetGlobalFloat("_SkyRuinsDay",day); Shader.SetGlobalFloat("_SkyRuinsDusk",twilight); Shader.SetGlobalFloat("_SkyRuinsTime",clock);
        Shader.SetGlobalVector("_SkyRuinsCloudSeaOffset",CloudSeaOffset);
        Shader.SetGlobalVector("_SkyRuinsSkyCloudOffset",SkyCloudOffset);
        var nightZenith=new Color(.006f,.014f,.075f); var dayZenith=new Color(.025f,.15f,.39f);
        var nightHorizon=new Color(.032f,.12f,.39f); var dayHorizon=new Color(.63f,.73f,.82f);
        var peach=new Color(1f,.49f,.235f); var rose=new Color(.73f,.30f,.44f);
        var dawnPeach=new Color(1f,.62f,.39f); var dawnRose=new Color(.86f,.44f,.53f);
        var dusk=Color.Lerp(peach,dawnPeach,sunCycle); var twilightRose=Color.Lerp(rose,dawnRose,sunCycle);
        // Night-to-day blends by day, then the horizon moves up to 34% toward the dusk tint and
        // the zenith up to 18% toward purple at full twilight.
        var horizon=Color.Lerp(Color.Lerp(nightHorizon,dayHorizon,day),dusk,twilight*.34f); var zenith=Color.Lerp(Color.Lerp(nightZenith,dayZenith,day),new Color(.19f,.09f,.32f),twilight*.18f);
        Shader.SetGlobalColor("_SkyRuinsZenithColor",LinearLightColor(zenith)); Shader.SetGlobalColor("_SkyRuinsHorizonColor",LinearLightColor(horizon));
        Shader.SetGlobalColor("_SkyRuinsTwilightColor",LinearLightColor(dusk)); Shader.SetGlobalColor("_SkyRuinsTwilightRose",LinearLightColor(twilightRose));
        Fog=horizon; var fogProfile=ArchitectureFogProfile;
        Shader.SetGlobalVector("_SkyRuinsFogProfile",fogProfile);
        Shader.SetGlobalColor("_SkyRuinsFogColor",LinearLightColor(Fog)); Shader.SetGlobalFloat("_SkyRuinsFogDensity",.0064f);
        // backgroundDim 0 keeps full fog colour; 1 scales it to 24%.
        RenderSettings.fogColor=Fog*Mathf.Lerp(1f,.24f,settings.backgroundDim);
        RenderSettings.ambientSkyColor=Color.Lerp(Color.Lerp(new Color(.20f,.36f,.72f),new Color(.54f,.66f,.86f),day),Color.Lerp(new Color(.82f,.46f,.34f),new Color(.85f,.56f,.46f),sunCycle),twilight*.30f);
        RenderSettings.ambientEquatorColor=Color.Lerp(Color.Lerp(new Color(.13f,.26f,.59f),new Color(.35f,.48f,.72f),day),Color.Lerp(new Color(.73f,.42f,.39f),new Color(.77f,.51f,.46f),sunCycle),twilight*.38f);
        RenderSettings.ambientGroundColor=Color.Lerp(Color.Lerp(new Color(.085f,.16f,.38f),new Color(.31f,.34f,.39f),day),new Color(.5f,.3f,.25f),twilight*.22f);
        Shader.SetGlobalColor("_SkyRuinsSkyAmbient",LinearLightColor(RenderSettings.ambientSkyColor));
        Shader.SetGlobalColor("_SkyRuinsEquatorAmbient",LinearLightColor(RenderSettings.ambientEquatorColor));
        Shader.SetGlobalColor("_SkyRuinsGroundAmbient",LinearLightColor(RenderSettings.ambientGroundColor));
        // Each light looks along the negative of its body's direction, so its beams travel from
        // the sky toward the scene.
        sunlight.transform.rotation=Quaternion.LookRotation(-SunDirection,Vector3.up);
        moonlight.transform.rotation=Quaternion.LookRotation(-MoonDirection,Vector3.up);
        // Shadows fade in between 0.3° and 7° above the horizon.
        sunlight.shadowStrength=.76f*Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.3f,7f,SunElevationDegrees));
        moonlight.shadowStrength=.82f*Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.3f,7f,moonElevation));
        sunlight.color=SolarTransmission(SunElevationDegrees); sunlight.intensity=2.8f*sunVisibility;
        moonlight.color=new Color(.36f,.66f,1f); moonlight.intensity=2.4f*moonVisibility;
        // Lights are switched off once their visibility is effectively zero.
        sunlight.enabled=sunVisibility>.0001f; moonlight.enabled=moonVisibility>.0001f;
        // The brighter light becomes RenderSettings.sun; ties go to the sun.
        RenderSettings.sun=sunlight.intensity>=moonlight.intensity?sunlight:moonlight;
        Shader.SetGlobalColor("_SkyRuinsSunColor",LinearLightColor(sunlight.color));
        Shader.SetGlobalColor("_SkyRuinsMoonColor",LinearLightColor(moonlight.color));
        Shader.SetGlobalFloat("_SkyRuinsSunIntensity",sunlight.intensity);
        Shader.SetGlobalFloat("_SkyRuinsMoonIntensity",moonlight.intensity);
        // The shared _HopSlash globals reuse the horizon fog colour and the ambient sky colour.
        Shader.SetGlobalColor("_HopSlashFogColor",Fog); Shader.SetGlobalFloat("_HopSlashFogDensity",.0064f); Shader.SetGlobalColor("_HopSlashHorizon",Fog);
        Shader.SetGlobalColor("_HopSlashZenith",RenderSettings.ambientSkyColor);
    }
    /// <summary>
    /// Ignores calls unless stage 2 is set and the stage is active. dt is clamped to 0..60;
    /// reducedMotion slows the cycle and wind clocks to 0.2x and scroll speed to 0.15, otherwise
    /// speed is 2.7 while playing and 1.15 when not.
    /// </summary>
    public void Tick(float dt,float energy,float flash,bool playing) {
        if(settings==null || settings.stage!=2 || !gameObject.activeInHierarchy) return;
        dt=Mathf.Clamp(dt,0,60); clock+=dt; cycleClock+=dt*(settings.reducedMotion?.2f:1f);
        cloudWindClock+=dt*(settings.reducedMotion?.2f:1f);
        // While templates are missing the pool is empty, so nothing scrolls until a retry
        // succeeds.
        if(templates==null && clock>=retryAt) { retryAt=clock+3f; TryBuildModels(); }
        float speed=settings.reducedMotion?.15f:(playing?2.7f:1.15f); Travel+=dt*speed;
        foreach(var c in chunks) {
            var p=c.root.localPosition; p.z-=dt*speed;
            // A chunk past -48 jumps forward by 384 and is re-dressed; the loop covers large steps
            // that pass several wraps. Example: z -47 stepping by 1.2 reaches -48.2 and lands at
            // 335.8 with a new ordinal.
            while(p.z<-48f) { p.z+=ChunkCount*ChunkLength; DressChunk(c,nextOrdinal++); }
            c.root.localPosition=p;
        }
        ApplyDaylight();
    }
    /// <summary>
    /// Throws outside isolated verification runs. A jump larger than 0.72° of cycle angle (0.002 of
    /// a cycle) clears the cloud history. Setting cycleClock to (target - 0.42)·600 makes DayPhase
    /// equal target; e.g. 0.1 gives -192, which wraps back to 0.1.
    /// </summary>
    public void SetDayPhaseForVerification(float normalized) {
        if(!GameStorage.Isolated||!VerificationRunner.Active) throw new System.InvalidOperationException("Sky phase override is limited to isolated verification runs.");
        float target=Mathf.Repeat(normalized,1f);
        if(Mathf.Abs(Mathf.DeltaAngle(DayPhase*360f,target*360f))>.72f)
            cloudRendering?.InvalidateHistory();
        cycleClock=(target-InitialDayPhase)*CycleSeconds;
        if(settings.stage==2) ApplyDaylight();
    }
    /// <summary>
    /// RenderSettings.sun is handed back only if it still points at one of this stage's lights, so
    /// a sun set by other code is left alone; the override flag is cleared in any case.
    /// </summary>
    private void RestoreSun() { if(sunOverride){ if(RenderSettings.sun==sunlight||RenderSettings.sun==moonlight) RenderSettings.sun=previousSun; } sunOverride=false; }
    private void OnDisable() { RestoreSun(); }
    /// <summary>
    /// Destroys the materials, meshes and cloud textures this stage created; assets loaded from
    /// Resources are left to Unity.
    /// </summary>
    private void OnDestroy() {
        foreach(var m in materials) if(m)Destroy(m);
        foreach(var m in meshes) if(m)Destroy(m);
        if(cloudNoise) Destroy(cloudNoise);
        if(cloudPhase) Destroy(cloudPhase);
    }
}
}
