/*
 * Builds and animates the lit background for three stage settings. Initialize runs once with the
 * camera and settings, creating materials, the three shared frame meshes, reflection, ambient and
 * fog settings and lights, then calls Apply. Apply runs again on settings changes: stage 2
 * deactivates the object, stage 1 lazily builds the ocean and planar water, stage 0 gets a spiral
 * of 28 frames, rebuilt only when the stage changes. Tick pulses colours and intensities and
 * scrolls frames toward the camera, wrapping them to the far end.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HopSlash
{
    public sealed class ArchitectureStage : MonoBehaviour
    {
        readonly List<Transform> modules = new List<Transform>();
        /// <summary>
        /// Roots of the current frames, destroyed and cleared whenever the stage changes.
        /// </summary>
        readonly List<Transform> frames = new List<Transform>();
        /// <summary>
        /// Every material created here, so OnDestroy can destroy them; channel materials leave this
        /// list when they are destroyed early.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Neon light materials, one per frame inset and per "Light" renderer in Dress; replaced on
        /// stage change and animated in Tick.
        /// </summary>
        readonly List<Material> channels = new List<Material>();
        /// <summary>
        /// Six point lights, enabled only on stage 0.
        /// </summary>
        readonly List<Light> practicals = new List<Light>();
        Mesh frameBody, frameRim, frameLight;
        /// <summary>
        /// -1 matches no stage, so the first Apply always runs its rebuild part.
        /// </summary>
        int theme = -1;
        /// <summary>
        /// Starts at the hue of the default light colour set in Apply, so the first FlashColor
        /// steps on from it.
        /// </summary>
        float hue = 0.59f;

        Material pearl, recess, titanium, deck, water, sky;
        OceanStage ocean;
        GameSettings settings;
        Camera eye;
        float time;

        public Color Fog { get; private set; }
        public Color LightColor { get; private set; }

        public void Initialize(Camera camera, GameSettings s)
        {
            StartupProbe.Mark("architecture-start");
            eye = camera;
            settings = s;
            pearl = Physical("Pearl ceramic", new Color(.67f, .74f, .76f), .18f, .58f);
            recess = Physical("Recessed graphite", new Color(.023f, .045f, .06f), .65f, .55f);
            titanium = Physical("Brushed titanium", new Color(.22f, .31f, .36f), .7f, .65f);
            deck = Physical("Floating graphite deck", new Color(.029f, .055f, .071f), .6f, .67f);
            sky = new Material(Resources.Load<Shader>("NightSky"));
            materials.Add(sky);
            RenderSettings.skybox = sky;
            sky.SetTexture("_MoonTex", Resources.Load<Texture2D>("Environment/MoonAlbedo"));
            Shader.SetGlobalTexture("_OceanMoonTexture",
                Resources.Load<Texture2D>("Environment/MoonAlbedo"));

            // Common square geometry is shared by every perpendicular frame rather
            // than stretching one cube into an elongated tube.
            frameBody = AngularFrame.Ring(6.89f, 6.40f, .6f);
            // The rim (6.84 to 6.94) is 0.06 deeper than the body, standing 0.03 proud of each
            // face; the light strip (6.37 to 6.43) straddles the body's inner edge at 6.40.
            frameRim = AngularFrame.Ring(6.94f, 6.84f, .66f);
            frameLight = AngularFrame.Ring(6.43f, 6.37f, .095f);

            // Prepared local cubemaps provide gloss and panel reflections without
            // per-frame real-time capture or a server/network dependency.
            Cubemap nqweba = Resources.Load<Cubemap>("Environment/NqwebaDawn");
            // Reflections and the shader environment texture are set only if the cubemap loads;
            // ambient and fog apply either way.
            if (nqweba)
            {
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflectionTexture = nqweba;
                RenderSettings.reflectionIntensity = .75f;
                Shader.SetGlobalTexture("_HopSlashEnvironment", nqweba);
            }
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.22f, .34f, .5f);
            RenderSettings.ambientEquatorColor = new Color(.095f, .16f, .28f);
            RenderSettings.ambientGroundColor = new Color(.030f, .060f, .12f);

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = .027f;
            Light key = Light("Architectural dawn key", LightType.Directional,
                new Vector3(0, 12, -8), new Color(.68f, .82f, 1f), 1.8f, 0);
            key.transform.rotation = Quaternion.Euler(38, -32, 0);
            key.shadows = LightShadows.Soft;
            key.shadowStrength = .65f;
            key.shadowBias = .045f;
            key.shadowNormalBias = .2f;

            Light fill = Light("Soft sky fill", LightType.Directional,
                Vector3.zero, new Color(.5f, .72f, 1f), .32f, 0);
            fill.transform.rotation = Quaternion.Euler(25, 140, 0);

            Light front = Light("Note softbox", LightType.Point,
                new Vector3(-3.5f, 5, -4), new Color(.7f, .88f, 1f), 6, 12);
            Light side = Light("Note rim", LightType.Point,
                new Vector3(3, 3, 1), new Color(.32f, .61f, 1f), 4, 10);

            // x alternates -5 and 5 and integer division pairs lights along z: i = 0,1 at 10, 2,3
            // at 32, 4,5 at 54.
            for (int i = 0; i < 6; i++)
                practicals.Add(Light("Neon reflected bounce", LightType.Point,
                    new Vector3(i % 2 == 0 ? -5 : 5, 2, 10 + i / 2 * 22),
                    Color.cyan, 3, 16));
            Apply(s);
            StartupProbe.Mark("architecture-ready");
        }

        Material Physical(string name, Color color, float metal, float smooth)
        {
            // Each call creates a new material and registers it for destruction in OnDestroy.
            Material material = new Material(Resources.Load<Shader>("ArchitectureLit")) { name = name };
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Metallic", metal);
            material.SetFloat("_Smoothness", smooth);
            materials.Add(material);
            return material;
        }

        Material Channel()
        {
            // Also listed in channels, so Tick animates it and a stage change destroys it.
            Material material = new Material(Resources.Load<Shader>("ArchitecturalLight"));
            materials.Add(material); channels.Add(material);
            return material;
        }

        GameObject Slab(string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part;
        }

        Light Light(string name, LightType type, Vector3 position, Color color,
            float intensity, float range)
        {
            Light light = new GameObject(name, typeof(Light)).GetComponent<Light>();
            light.transform.SetParent(transform, false);
            // Position is set in world space after parenting, unlike Slab, which sets a local
            // position.
            light.transform.position = position;
            light.type = type; light.color = color;
            light.intensity = intensity; light.range = range;
            return light;
        }

        public void Apply(GameSettings s)
        {
            settings = s;
            // Stage 2 hides this whole object, including lights, frames and the ocean child, and
            // returns before any global render setting is touched.
            gameObject.SetActive(s.stage != 2);
            if (s.stage == 2) return;
            RenderSettings.skybox = sky;
            // These repeat the values from Initialize, so each Apply restores them in full.
            Cubemap nqweba = Resources.Load<Cubemap>("Environment/NqwebaDawn");
            if (nqweba)
            {
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflectionTexture = nqweba;
                Shader.SetGlobalTexture("_HopSlashEnvironment", nqweba);
            }
            RenderSettings.reflectionIntensity = .75f;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.22f, .34f, .5f);
            RenderSettings.ambientEquatorColor = new Color(.095f, .16f, .28f);
            RenderSettings.ambientGroundColor = new Color(.030f, .060f, .12f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = .027f;

            // The ocean and its planar water are built the first time the ocean
            // stage is chosen.
            if (s.stage == 1 && !ocean)
            {
                // Once built, the ocean is only toggled active on later calls, never rebuilt.
                StartupProbe.Mark("ocean-start");
                GameObject scene = new GameObject("OCEAN — lantern sea");
                scene.transform.SetParent(transform);
                ocean = scene.AddComponent<OceanStage>();
                ocean.Initialize();
                gameObject.AddComponent<PlanarWater>().Initialize(eye, s);
                StartupProbe.Mark("ocean-built");
            }
            // Runs on every Apply once PlanarWater exists, including when switching away from
            // stage 1.
            if (TryGetComponent(out PlanarWater planar)) planar.Apply(s);
            Fog = s.stage == 0 ? Color.black : new Color(.0002f, .001f, .0025f);
            if (ocean) ocean.gameObject.SetActive(s.stage == 1);
            sky.SetFloat("_Stars", s.stage == 1 ? 1 : 0);
            // The far plane is 1400 on the ocean stage and 250 otherwise.
            eye.farClipPlane = s.stage == 1 ? 1400 : 250;
            Shader.SetGlobalFloat("_HopSlashFogDensity", s.stage == 0 ? .023f : .006f);
            foreach (Light light in practicals) light.enabled = s.stage == 0;
            // A default Color has every component 0, so this sets the light colour only on the
            // first call; later calls keep what FlashColor chose.
            if (LightColor.maxColorComponent == 0) LightColor = Color.HSVToRGB(.59f, .78f, 1);
            RenderSettings.fogColor = Fog;
            Shader.SetGlobalColor("_HopSlashFogColor", Fog);
            Shader.SetGlobalColor("_HopSlashHorizon", Fog);
            Shader.SetGlobalColor("_HopSlashZenith", Color.black);
            // backgroundDim 0 gives 1.05 times the base colour and 1 gives 0.57; Lerp clamps
            // values outside 0 to 1.
            pearl.SetColor("_BaseColor", new Color(.58f, .69f, .80f) *
                Mathf.Lerp(1.05f, .57f, s.backgroundDim));
            foreach (Light light in practicals) light.color = LightColor;

            // The frame rebuild below runs only when the stage differs from the last one built.
            if (theme == s.stage) return;
            theme = s.stage;
            foreach (Transform t in modules) Destroy(t.gameObject);
            modules.Clear(); foreach (Transform t in frames) Destroy(t.gameObject);
            // Channel materials are removed from materials before being destroyed, so OnDestroy
            // does not touch them again; this includes those made by Dress.
            frames.Clear(); for (int i = channels.Count - 1; i >= 0; i--)
            { materials.Remove(channels[i]); Destroy(channels[i]); }
            channels.Clear();
            // Only stage 0 gets frames; stage 1 is left with none.
            if (s.stage != 0) return;
            // 28 frames 8 units apart run from z = -4 to 212, a 224-unit span matching Tick's wrap
            // distance; each turns a further 360/28 ≈ 12.86 degrees about z, forming the spiral.
            for (int i = 0; i < 28; i++)
            {
                GameObject frame = new GameObject("GLACIER continuous spiral frame " + i);
                frame.transform.SetParent(transform, false);
                frame.transform.localPosition = new Vector3(eye.transform.position.x,
                    eye.transform.position.y, -4 + i * 8);
                frame.transform.localRotation = Quaternion.Euler(0, 0, i * 360f / 28);
                FramePart(frame.transform, "Angular structure", frameBody, recess, 0);
                FramePart(frame.transform, "Machined rim", frameRim, titanium, 0);
                // The body's faces lie at ±0.3, so the inset at -0.31 sits just beyond the -z
                // face; each frame gets its own channel material and so its own phase in Tick.
                FramePart(frame.transform, "Square neon inset", frameLight, Channel(), -.31f);
                frames.Add(frame.transform);
            }
        }

        /// <summary>
        /// The mesh is shared, not copied; z offsets the part along the frame's own axis.
        /// </summary>
        static void FramePart(Transform root, string name, Mesh mesh, Material material,
            float z)
        {
            GameObject part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(root, false);
            part.transform.localPosition = Vector3.forward * z;
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            part.GetComponent<Renderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Names are tested in order: "Light" gets a new channel material with shadows off, then
        /// "Recess" or "Structure", then "Titanium"; anything else becomes pearl.
        /// </summary>
        void Dress(GameObject root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                string n = r.name;
                r.sharedMaterial = n.Contains("Light") ? Channel() :
                    n.Contains("Recess") || n.Contains("Structure") ? recess :
                    n.Contains("Titanium") ? titanium : pearl;
                r.shadowCastingMode = n.Contains("Light") ? ShadowCastingMode.Off : ShadowCastingMode.On;
            }
        }

        public void FlashColor()
        {
            // Steps the hue by 0.137, wrapping at 1: 0.59, 0.727, 0.864, then 1.001 becomes 0.001.
            hue = Mathf.Repeat(hue + .137f, 1);
            LightColor = Color.HSVToRGB(hue, .78f, 1);
            // Channel materials pick the new colour up in the next Tick.
            foreach (Light light in practicals) light.color = LightColor;
        }

        public void Tick(float dt, float energy, float flash, bool playing)
        {
            // Stage 2 does no animation and leaves the time counter paused.
            if (settings.stage == 2) return;
            time += dt;
            // environment scales all pulsing; reduced motion cuts it to 22%.
            float life = settings.environment * (settings.reducedMotion ? .22f : 1);
            foreach (Material channel in channels)
            {
                channel.SetColor("_BaseColor", LightColor);
                // Capped at 9: with no energy or flash the pulse is 1.9, and each unit of flash
                // adds 2.5 times life.
                channel.SetFloat("_Pulse", Mathf.Min(9, 1.9f + energy * .42f * life + flash * 2.5f * life));
            }
            // A fixed offset of 0.8 times each channel's index staggers the pulses.
            for (int i = 0; i < channels.Count; i++) channels[i].SetFloat("_Phase", i * .8f);
            foreach (Light light in practicals)
                light.intensity = 2.2f + energy * 2f * life + flash * 9f * life;
            // Scroll speed in units per second: 0.25 with reduced motion, otherwise 2.7 while
            // playing and 1.2 when not.
            float speed = settings.reducedMotion ? .25f :
                (playing ? 2.7f : 1.2f);
            if (settings.stage == 1) ocean.Tick(dt, flash, settings, speed);
            foreach (Transform module in modules)
            {
                module.position += Vector3.back * (speed * dt);
                if (module.position.z < -56) module.position += Vector3.forward * 220;
            }
            foreach (Transform frame in frames)
            {
                frame.position += Vector3.back * (speed * dt);
                // A frame passing z = -12 jumps forward 224 units, the full span of the 28 frames,
                // so spacing stays at 8.
                if (frame.position.z < -12) frame.position += Vector3.forward * 224;
            }
            Shader.SetGlobalFloat("_HopSlashStageTime", time);
        }

        void OnDestroy()
        {
            // The three frame meshes are shared by every frame, so they are destroyed once here.
            foreach (Material material in materials) if (material) Destroy(material);
            foreach (Mesh mesh in new[] { frameBody, frameRim, frameLight })
                if (mesh) Destroy(mesh);
        }
    }
}
