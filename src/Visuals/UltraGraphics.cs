/*
 * A singleton MonoBehaviour, created and removed through SetEnabled, drives a runtime visual
 * preset. Each Update watches for a new active scene or a replaced skybox and then reruns
 * SetupScene. SetupScene records the original skybox, sorts the sky into a SkyKind, publishes
 * ambient and cloud shader globals, resets grass and tags gloss on materials. Update then
 * refreshes Fx and the sky material, advances the wind, finishes the background cloud-noise job,
 * gathers grass pushers and moves the reflection probe to the main camera. Per-camera work runs in
 * the beginCameraRendering callback, and Shutdown runs once to unhook that callback and write back
 * the values it changed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace AlienGame.Visuals
{
    // Central runtime "Ultra visual preset": a procedural cloud/star sky rebuilt per scene from the existing
    // skybox colors, screen-space effects (SSR, contact and cloud shadows, light shafts) through a pass enqueued
    // on game cameras, a slow moving reflection probe so wet surfaces mirror the scene, instanced grass around
    // the camera, wet-gloss tagging of materials and grass pushers. Everything is reverted on shutdown.
    public class UltraGraphics : MonoBehaviour
    {
        /// <summary>
        /// Set only by Classify; it selects the cloud coverage and wind values, the Fx strengths
        /// and the sky material branch in UpdateSky.
        /// </summary>
        public enum SkyKind { Day, Golden, Night, Space }

        public struct FxSettings
        {
            /// <summary>
            /// Unit vector toward the sun: the negated forward of the found light, or a fixed
            /// normalized fallback when there is none.
            /// </summary>
            public Vector3 toSun;
            public Vector4 sunColor;      // rgb linear * intensity
            /// <summary>
            /// Set to 0.45 for Day and 0.30 for Golden, and to 0 for the other kinds or while the
            /// noise volume does not exist.
            /// </summary>
            public float cloudShadow;
            public float contactStrength;
            public float ssrStrength;
            public float shaftStrength;   // god rays
        }

        // Settings for the screen-space pass, written each frame in Update.
        public static FxSettings Fx;

        /// <summary>
        /// True from the AddComponent in SetEnabled(true) until SetEnabled(false) or OnDestroy
        /// clears inst.
        /// </summary>
        public static bool Enabled => inst != null;
        public static SkyKind CurrentSky { get; private set; } = SkyKind.Day;
        /// <summary>
        /// Null while the preset is off and after Shutdown has disposed the grass.
        /// </summary>
        public static UltraGrass Grass => inst ? inst.grass : null;

        /// <summary>
        /// Property IDs are resolved once, so the per-frame SetGlobal calls skip string lookups.
        /// </summary>
        static readonly int IdCloudNoise = Shader.PropertyToID("_UltraCloudNoise");
        static readonly int IdCloudLayer = Shader.PropertyToID("_UltraCloudLayer");
        static readonly int IdCloudShape = Shader.PropertyToID("_UltraCloudShape");
        static readonly int IdWind = Shader.PropertyToID("_UltraWind");
        static readonly int IdGrassWind = Shader.PropertyToID("_UltraGrassWind");
        static readonly int IdPushers = Shader.PropertyToID("_UltraPushers");
        static readonly int IdAmbSky = Shader.PropertyToID("_UltraAmbSky");
        static readonly int IdAmbEq = Shader.PropertyToID("_UltraAmbEquator");
        static readonly int IdAmbGround = Shader.PropertyToID("_UltraAmbGround");
        static readonly int IdUltraGloss = Shader.PropertyToID("_UltraGloss");
        static readonly int IdSmoothness = Shader.PropertyToID("_Smoothness");

        static UltraGraphics inst;
        /// <summary>
        /// Static, and Shutdown does not destroy it, so a later instance reuses it through
        /// EnsureNoise instead of regenerating it.
        /// </summary>
        static Texture3D cloudNoise;
        static Task<Color32[]> noiseTask;

        Material skyMat, fxMat;
        Material originalSky;
        /// <summary>
        /// sunSearch counts down all the time, so a sun that is lost after a long run gets searched
        /// for at once, and afterwards at most once per second.
        /// </summary>
        Light sun; float sunSearch;
        UltraFxPass pass;
        UltraGrass grass;
        /// <summary>
        /// probePos starts very far away, so the first distance check in UpdateProbe fails and a
        /// render is forced.
        /// </summary>
        ReflectionProbe probe; float probeTimer; Vector3 probePos = new Vector3(1e6f, 0f, 0f);
        /// <summary>
        /// windDir (0.8, 0.6) already has length 1. windOffset grows without bound and is published
        /// each frame as _UltraWind.
        /// </summary>
        Vector2 windOffset, windDir = new Vector2(0.8f, 0.6f);
        float cloudSpeed = 9f;
        readonly List<Transform> pushers = new List<Transform>();
        /// <summary>
        /// These eight slots set how many pushers can reach the shader.
        /// </summary>
        readonly Vector4[] pusherData = new Vector4[8];
        float pusherTimer;
        readonly List<Material> tagged = new List<Material>();
        /// <summary>
        /// Maps each lawn material to the smoothness it had before roughening, so UntagGloss can
        /// write that value back.
        /// </summary>
        readonly Dictionary<Material, float> roughened = new Dictionary<Material, float>();
        bool shutDown;
        /// <summary>
        /// Starts at -1, which no loaded scene matches here, so the first Update runs SetupScene.
        /// </summary>
        int sceneHandle = -1;

        // scene-classified baseline
        Color top, horizon, bottom;
        float stars, starDensity;

        /// <summary>
        /// This is a no-op outside play mode. On enable, DontDestroyOnLoad keeps the object across
        /// scene loads, and Awake runs inside AddComponent. On disable, Shutdown runs before
        /// Destroy so every value is written back at once. inst is cleared before OnDestroy fires,
        /// so OnDestroy does not repeat the work.
        /// </summary>
        public static void SetEnabled(bool on)
        {
            if (!Application.isPlaying) return;
            if (on && inst == null)
            {
                var go = new GameObject("[UltraGraphics]");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<UltraGraphics>();
            }
            else if (!on && inst != null)
            {
                var go = inst.gameObject;
                inst.Shutdown();
                inst = null;
                Destroy(go);
            }
        }

        void Awake()
        {
            var fxShader = Resources.Load<Shader>("Shaders/UltraFx") ?? Shader.Find("Hidden/AlienGame/UltraFx");
            var skyShader = Resources.Load<Shader>("Shaders/UltraSky") ?? Shader.Find("AlienGame/UltraSky");
            // Without this shader, pass stays null and OnBeginCamera enqueues nothing, but the
            // sky, grass and probe still run.
            if (fxShader && fxShader.isSupported)
            {
                fxMat = new Material(fxShader) { name = "UltraFx (runtime)", hideFlags = HideFlags.DontSave };
                pass = new UltraFxPass(fxMat);
            }
            else
            {
                Debug.LogWarning("[Ultra] UltraFx shader missing/unsupported: screen-space effects off");
            }
            // Without this shader, skyMat stays null. SetupScene then leaves the skybox as it is,
            // and UpdateSky still fills Fx but returns before touching the material.
            if (skyShader && skyShader.isSupported)
            {
                skyMat = new Material(skyShader) { name = "UltraSky (runtime)", hideFlags = HideFlags.DontSave };
            }
            else
            {
                Debug.LogWarning("[Ultra] UltraSky shader missing/unsupported: sky unchanged");
            }
            grass = new UltraGrass();
            EnsureNoise();
            // This subscription is removed only in Shutdown.
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        }

        void OnDestroy()
        {
            // Covers destruction by other means than SetEnabled(false). The inst check, together
            // with the shutDown flag, keeps the teardown from running twice.
            if (inst == this) { Shutdown(); inst = null; }
        }

        void Shutdown()
        {
            if (shutDown) return;
            shutDown = true;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            // The skybox is put back only if ours is still installed; a skybox that something else
            // swapped in is left in place.
            if (skyMat && RenderSettings.skybox == skyMat) RenderSettings.skybox = originalSky;
            Shader.SetGlobalVector(IdCloudShape, Vector4.zero); // cloud shader features off
            grass?.Dispose();
            grass = null;
            // Resets every tagged _UltraGloss to -1 and writes back the lawn smoothness values.
            UntagGloss();
            if (probe) Destroy(probe.gameObject);
            if (skyMat) Destroy(skyMat);
            if (fxMat) Destroy(fxMat);
        }

        void Update()
        {
            if (shutDown) return;
            var sceneNow = SceneManager.GetActiveScene();
            // The second condition catches another script installing a different skybox. Rerunning
            // setup makes that skybox the new original and baseline.
            if (sceneNow.handle != sceneHandle || (skyMat && RenderSettings.skybox != skyMat && RenderSettings.skybox != originalSky))
                SetupScene(sceneNow.handle);

            // The timer uses unscaled time so the sun search keeps running while timeScale is 0.
            sunSearch -= Time.unscaledDeltaTime;
            if (sun == null || !sun.isActiveAndEnabled)
            {
                if (sunSearch <= 0f) { sun = FindMainLight(); sunSearch = 1f; }
            }

            UpdateSky();

            // Scaled time is used here, so clouds stop drifting while the game is paused, unlike
            // the unscaled timers.
            windOffset += windDir * cloudSpeed * Time.deltaTime;
            Shader.SetGlobalVector(IdWind, new Vector4(windOffset.x, windOffset.y, 0f, 0f));

            // The texture must be created on the main thread, so the finished job is polled here
            // rather than completed on the worker.
            if (noiseTask != null && noiseTask.IsCompleted) FinishNoise();

            UpdatePushers();

            // With no camera tagged MainCamera, grass streaming and the probe are not updated.
            var cam = Camera.main;
            if (cam)
            {
                grass?.Update(cam.transform.position);
                UpdateProbe(cam.transform.position);
            }
        }

        void SetupScene(int handle)
        {
            sceneHandle = handle;
            var cur = RenderSettings.skybox;
            // If our sky is still installed, for example carried over from the previous scene, the
            // previously recorded original is kept instead of recording our own material as the
            // original.
            originalSky = cur == skyMat ? originalSky : cur; // keep the original until ours is installed
            // The sun is found before Classify because Classify derives the sun elevation from it.
            sun = FindMainLight();
            Classify();
            // The replacement sky is installed only when a source skybox exists. Scenes without
            // one keep none, though Classify still sets the globals.
            if (skyMat && originalSky) RenderSettings.skybox = skyMat;

            // ambient tint from RenderSettings
            var skyC = RenderSettings.ambientSkyColor;
            var eqC = RenderSettings.ambientEquatorColor;
            var grC = RenderSettings.ambientGroundColor;
            // For Flat or Skybox ambient modes, all three bands take the single ambientLight
            // color.
            if (RenderSettings.ambientMode != AmbientMode.Trilight) eqC = grC = skyC = RenderSettings.ambientLight;
            // Colors are converted to linear and scaled by ambientIntensity. For example, an
            // intensity of 2 doubles each linear channel.
            Shader.SetGlobalVector(IdAmbSky, (Vector4)(skyC.linear * RenderSettings.ambientIntensity));
            Shader.SetGlobalVector(IdAmbEq, (Vector4)(eqC.linear * RenderSettings.ambientIntensity));
            Shader.SetGlobalVector(IdAmbGround, (Vector4)(grC.linear * RenderSettings.ambientIntensity));

            // Grass is reset, gloss is retagged for the new scene's materials, and the probe is
            // forced to render on the next Update.
            grass?.Reset();
            TagGloss();
            probePos = new Vector3(1e6f, 0f, 0f);
            probeTimer = 0f;
            Debug.Log($"[Ultra] scene setup: sky={CurrentSky} sun={(sun ? sun.name : "none")} skybox={(originalSky ? originalSky.name : "none")}");
        }

        /// <summary>
        /// Prefers RenderSettings.sun if it is an active directional light; otherwise it picks the
        /// brightest active directional light in the scene, or null if there is none.
        /// </summary>
        static Light FindMainLight()
        {
            var render = RenderSettings.sun;
            if (render && render.isActiveAndEnabled && render.type == LightType.Directional) return render;
            Light best = null;
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type != LightType.Directional || !l.isActiveAndEnabled) continue;
                if (best == null || l.intensity > best.intensity) best = l;
            }
            return best;
        }

        void Classify()
        {
            var s = originalSky;
            // Each baseline value is read from the original skybox when it has the property, and
            // otherwise falls back to ambient, fog or fixed values.
            top = s && s.HasProperty("_TopColor") ? s.GetColor("_TopColor") : RenderSettings.ambientSkyColor * 0.6f;
            horizon = s && s.HasProperty("_HorizonColor")
                ? s.GetColor("_HorizonColor")
                : (RenderSettings.fog ? RenderSettings.fogColor : RenderSettings.ambientEquatorColor);
            bottom = s && s.HasProperty("_BottomColor") ? s.GetColor("_BottomColor") : new Color(0.03f, 0.03f, 0.07f);
            stars = s && s.HasProperty("_StarBrightness") ? s.GetFloat("_StarBrightness") : 0f;
            starDensity = s && s.HasProperty("_StarDensity") ? s.GetFloat("_StarDensity") : 260f;

            var toSun = sun ? -sun.transform.forward : new Vector3(0.3f, 0.6f, 0.5f).normalized;
            // Elevation is in degrees. For the fallback vector, y is about 0.717, so the elevation
            // is about 45.8°. A light pointing straight down gives 90°.
            var elevation = Mathf.Asin(Mathf.Clamp(toSun.y, -1f, 1f)) * Mathf.Rad2Deg;
            // The tests run in order: Space, then Night, then Golden. A warm horizon such as (0.9,
            // 0.6, 0.5) passes 0.9 > 0.55 and becomes Golden even under a high sun.
            if (stars >= 2.05f || horizon.maxColorComponent < 0.08f) CurrentSky = SkyKind.Space;
            else if (top.maxColorComponent < 0.16f) CurrentSky = SkyKind.Night;
            else if (elevation < 22f || horizon.r > horizon.b * 1.1f) CurrentSky = SkyKind.Golden;
            else CurrentSky = SkyKind.Day;

            float cov, den, windStr;
            switch (CurrentSky)
            {
                case SkyKind.Day: cov = 0.64f; den = 0.020f; windStr = 0.42f; cloudSpeed = 10f; break;
                case SkyKind.Golden: cov = 0.60f; den = 0.018f; windStr = 0.36f; cloudSpeed = 8f; break;
                case SkyKind.Night: cov = 0.55f; den = 0.020f; windStr = 0.30f; cloudSpeed = 7f; break;
                default: cov = 0f; den = 0f; windStr = 0.25f; cloudSpeed = 0f; break;
            }
            Shader.SetGlobalVector(IdCloudLayer, new Vector4(1200f, 3000f, 1f / 5600f, 6f));
            // The w component is 1 only when the noise volume exists and the sky is not Space.
            // FinishNoise reruns Classify so that w can switch on once the noise arrives.
            Shader.SetGlobalVector(IdCloudShape, new Vector4(cov, den, 0.42f,
                CurrentSky == SkyKind.Space || !cloudNoise ? 0f : 1f));
            // Grass wind uses the shared wind direction with a per-kind strength.
            Shader.SetGlobalVector(IdGrassWind, new Vector4(windDir.x, windDir.y, windStr, 1.7f));
        }

        void UpdateSky()
        {
            var toSun = sun ? -sun.transform.forward : new Vector3(0.3f, 0.6f, 0.5f).normalized;
            // The sun color is linear color times intensity, or plain white when no sun was found.
            var lc = sun ? sun.color.linear * sun.intensity : Color.white;
            var sunLin = new Vector4(lc.r, lc.g, lc.b, 1f);
            var night = CurrentSky == SkyKind.Night;
            var space = CurrentSky == SkyKind.Space;
            var cloudsOn = !space && cloudNoise;

            Fx.toSun = toSun;
            Fx.ssrStrength = 1f;
            Fx.contactStrength = 0.45f;
            Fx.cloudShadow = cloudsOn ? (CurrentSky == SkyKind.Day ? 0.45f : CurrentSky == SkyKind.Golden ? 0.30f : 0f) : 0f;
            Fx.shaftStrength = space ? 0.15f : night ? 0.22f : CurrentSky == SkyKind.Golden ? 0.36f : 0.28f;
            // The night value is boosted by 1.4 over the raw light color.
            Fx.sunColor = night ? sunLin * 1.4f : sunLin;

            // Fx is filled before this point so the screen-space values stay valid even without
            // the sky shader.
            if (!skyMat) return;
            skyMat.SetColor("_TopColor", top);
            skyMat.SetColor("_HorizonColor", horizon);
            skyMat.SetColor("_BottomColor", bottom);
            skyMat.SetFloat("_StarBrightness", stars);
            skyMat.SetFloat("_StarDensity", starDensity);
            skyMat.SetVector("_SunDirection", toSun);
            skyMat.SetVector("_SunColor", sunLin);
            // Only the Day branch uses this blend, which is 45% of the way from horizon to top.
            var horizLin = Color.Lerp(horizon, top, 0.45f).linear;

            switch (CurrentSky)
            {
                case SkyKind.Day:
                    skyMat.SetVector("_DiskParams", new Vector4(0.0115f, 60f, 0f, 1f));
                    skyMat.SetVector("_CloudLit", sunLin * 1.55f);
                    skyMat.SetVector("_CloudAmb", (Vector4)(horizLin * 1.05f + Color.white * 0.06f));
                    break;
                case SkyKind.Golden:
                    skyMat.SetVector("_DiskParams", new Vector4(0.0160f, 40f, 0f, 1.4f));
                    skyMat.SetVector("_CloudLit", sunLin * 2.1f);
                    skyMat.SetVector("_CloudAmb", (Vector4)(Color.Lerp(horizon, top, 0.6f).linear * 0.85f));
                    break;
                case SkyKind.Night:
                    skyMat.SetVector("_DiskParams", new Vector4(0.026f, 2.6f, 1f, 0.35f));
                    skyMat.SetVector("_CloudLit", sunLin * 0.55f);
                    skyMat.SetVector("_CloudAmb", (Vector4)(Color.Lerp(horizon, top, 0.3f).linear * 0.75f));
                    break;
                default:
                    skyMat.SetVector("_DiskParams", new Vector4(0.0105f, 70f, 0f, 0f));
                    break;
            }
            // The x component turns the sky off in Space, and y flags Night.
            skyMat.SetVector("_SkyParams", new Vector4(space ? 0 : 1, night ? 1 : 0, 64f, 1f));
        }

        /// <summary>
        /// Untagging first means a repeated setup does not record an already roughened 0.08 as a
        /// lawn material's original smoothness. The changes go to shared materials, so every
        /// renderer using a material is affected until UntagGloss writes the values back.
        /// </summary>
        void TagGloss()
        {
            UntagGloss();
            // Materials shared by several renderers are handled once, and GlossFor sees only the
            // first renderer found.
            var handled = new HashSet<Material>();
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r || r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (!m || !handled.Add(m)) continue;
                    if (!m.HasProperty(IdUltraGloss)) continue;
                    // lawn materials are roughened (restored on untag)
                    if (UltraGrass.IsLawnMaterial(m, r) && m.HasProperty(IdSmoothness))
                    {
                        roughened[m] = m.GetFloat(IdSmoothness);
                        m.SetFloat(IdSmoothness, 0.08f);
                    }
                    float g = GlossFor(m, r);
                    // A gloss of 0 leaves the material untagged, so its _UltraGloss value is left
                    // unchanged.
                    if (g <= 0f) continue;
                    m.SetFloat(IdUltraGloss, g);
                    tagged.Add(m);
                }
            }
        }

        void UntagGloss()
        {
            foreach (var m in tagged) if (m) m.SetFloat(IdUltraGloss, -1f);
            tagged.Clear();
            foreach (var kv in roughened) if (kv.Key) kv.Key.SetFloat(IdSmoothness, kv.Value);
            roughened.Clear();
        }

        // 0..1 wet-gloss for SSR: water/tile/metal high, asphalt/concrete low, vegetation/fabric none (0 skips)
        static float GlossFor(Material m, Renderer r)
        {
            // Names are matched on the lowercase join of the material, renderer and parent names.
            var s = (m.name + " " + r.name + " " + (r.transform.parent ? r.transform.parent.name : "")).ToLowerInvariant();
            // Water keywords win over everything else. For example, "pool tile" gives 1, not 0.85.
            if (Has(s, "water", "pool", "pond", "lake", "river", "puddle", "fountain", "ice", "rink")) return 1f;
            var detail = m.HasProperty("_DetailMap") ? m.GetTexture("_DetailMap") : null;
            var tex = detail ? detail.name : "";
            // The detail texture name must match exactly, case included. An empty or unlisted name
            // falls through to the keyword checks, while a listed name overrides them. For
            // example, "Road" with a "tile" detail map gives 0.85.
            switch (tex)
            {
                case "tile": return 0.85f;
                case "metal": return 0.70f;
                case "woodfloor": return 0.65f;
                case "asphalt": return 0.38f;
                case "concrete": return 0.22f;
                case "grass": case "dirt": case "furrows": case "carpet": case "shingles":
                case "siding": case "brick": case "plaster": case "wood": return 0f;
            }
            // Checks run from high gloss to low, so "tile floor" gives 0.85 rather than 0.55.
            if (Has(s, "marble", "tile", "polished")) return 0.85f;
            if (Has(s, "floor", "stage", "lobby")) return 0.55f;
            if (Has(s, "road", "street", "asphalt", "parking", "tarmac", "runway")) return 0.38f;
            if (Has(s, "sidewalk", "concrete", "plaza", "slab")) return 0.22f;
            return 0f;
        }

        static bool Has(string s, params string[] keys)
        {
            // This is a substring test, so a key counts wherever it appears inside a name.
            foreach (var k in keys) if (s.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Scene-view cameras always qualify. Game cameras qualify only as URP Base cameras that
        /// render to the screen or are tagged MainCamera, so overlay and other texture-target
        /// cameras are skipped.
        /// </summary>
        static bool IsUltraCamera(Camera cam)
        {
            if (cam.cameraType == CameraType.SceneView) return true;
            if (cam.cameraType != CameraType.Game) return false;
            var ucd = cam.GetUniversalAdditionalCameraData();
            if (ucd == null || ucd.renderType != CameraRenderType.Base) return false;
            return cam.targetTexture == null || cam.CompareTag("MainCamera");
        }

        // game/scene cameras only (skips offscreen RenderTexture cameras)
        void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (shutDown || !IsUltraCamera(cam)) return;
            var ucd = cam.GetUniversalAdditionalCameraData();
            // pass is null when the UltraFx shader was unavailable.
            if (pass != null && ucd.scriptableRenderer != null)
                ucd.scriptableRenderer.EnqueuePass(pass);
            // Grass is drawn for game cameras only, not for the scene view.
            if (cam.cameraType == CameraType.Game) grass?.Draw(cam);
        }

        /// <summary>
        /// The pusher list is rebuilt every 0.4 s of unscaled time, but positions are written every
        /// frame, so pushers that move between rebuilds are still tracked.
        /// </summary>
        void UpdatePushers()
        {
            pusherTimer -= Time.unscaledDeltaTime;
            var cam = Camera.main;
            if (pusherTimer <= 0f)
            {
                pusherTimer = 0.4f;
                pushers.Clear();
                // All active players are added before any agents so they claim slots first.
                // Anything beyond eight entries is never written to the shader.
                foreach (var pc in Object.FindObjectsByType<Player.PlayerController>(FindObjectsSortMode.None))
                    if (pc && pc.isActiveAndEnabled) pushers.Add(pc.transform);
                // nearest nav agents around the camera also part the grass
                if (cam)
                {
                    var cp = cam.transform.position;
                    var list = new List<Transform>();
                    foreach (var a in Object.FindObjectsByType<NavMeshAgent>(FindObjectsSortMode.None))
                        if (a && a.isActiveAndEnabled && (a.transform.position - cp).sqrMagnitude < 40f * 40f) list.Add(a.transform);
                    // Sorting nearest first makes the eight-slot cap keep the closest agents.
                    list.Sort((x, y) => (x.position - cp).sqrMagnitude.CompareTo((y.position - cp).sqrMagnitude));
                    foreach (var t in list)
                    {
                        if (pushers.Count >= pusherData.Length) break;
                        pushers.Add(t);
                    }
                }
            }
            for (int i = 0; i < pusherData.Length; i++)
            {
                var t = i < pushers.Count ? pushers[i] : null;
                // A destroyed transform tests false and, like an empty slot, writes a zero vector.
                // Live slots carry a w of 1.1.
                pusherData[i] = t ? new Vector4(t.position.x, t.position.y, t.position.z, 1.1f) : Vector4.zero;
            }
            Shader.SetGlobalVectorArray(IdPushers, pusherData);
        }

        /// <summary>
        /// The probe is created lazily as a child of this object, so Shutdown's Destroy removes it.
        /// It is realtime, refreshed only by script and time-sliced per face.
        /// </summary>
        void UpdateProbe(Vector3 camPos)
        {
            if (!probe)
            {
                var go = new GameObject("UltraReflectionProbe");
                go.transform.SetParent(transform, false);
                probe = go.AddComponent<ReflectionProbe>();
                probe.mode = ReflectionProbeMode.Realtime;
                probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
                probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
                probe.resolution = 128;
                probe.hdr = true;
                probe.size = new Vector3(3000f, 1500f, 3000f);
                probe.boxProjection = false;
                probe.importance = 0;
                probe.nearClipPlane = 0.3f;
                probe.farClipPlane = 800f;
                probe.shadowDistance = 0f;
                probe.clearFlags = ReflectionProbeClearFlags.Skybox;
                // Player, hands, trigger, hologram and local-body layers are culled so they do not
                // appear in reflections.
                probe.cullingMask = ~((1 << Core.Layers.Player) | (1 << Core.Layers.FPHands) | (1 << Core.Layers.Trigger) | (1 << Core.Layers.Hologram) | (1 << Core.Layers.LocalBody));
            }
            probeTimer -= Time.unscaledDeltaTime;
            if (probeTimer > 0f) return;
            // After a render the timer is 1. Once it passes 0, a camera more than 6 units away (36
            // squared) triggers a render. A camera that stays near triggers one only after the
            // timer reaches -3, so about every 4 s.
            if ((camPos - probePos).sqrMagnitude < 36f && probeTimer > -3f) return; // hold while the camera stays near
            // The probe sits half a unit above the camera.
            probePos = camPos + Vector3.up * 0.5f;
            probe.transform.position = probePos;
            probe.RenderProbe();
            probeTimer = 1f; // re-render ~once a second while moving/drifting
        }

        void EnsureNoise()
        {
            if (cloudNoise) { Shader.SetGlobalTexture(IdCloudNoise, cloudNoise); return; }
            // The job runs on the thread pool and is stored statically, so a re-enabled instance
            // picks up a result that is still pending.
            if (noiseTask == null) noiseTask = Task.Run(() => CloudNoise.Generate(64));
        }

        void FinishNoise()
        {
            var t = noiseTask;
            // Clearing the field first stops Update from handling the same task twice. A failed
            // task leaves the clouds off until a new instance's EnsureNoise starts another job.
            noiseTask = null;
            if (t.IsFaulted || t.Result == null) { Debug.LogWarning("[Ultra] cloud noise failed: " + t.Exception); return; }
            // The 64³ volume needs 262,144 colors from the job.
            var tex = new Texture3D(64, 64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "UltraCloudNoise";
            tex.hideFlags = HideFlags.DontSave;
            cloudNoise = tex;
            cloudNoise.SetPixels32(t.Result);
            // No mipmap recalculation is done, and the CPU copy is released once the data is
            // uploaded.
            cloudNoise.Apply(false, true);
            Shader.SetGlobalTexture(IdCloudNoise, cloudNoise);
            Classify(); // cloud shape branch only valid once the noise volume exists
        }

        // warm-up for the loading pipeline (no-op when off)
        public static void WarmUp(Vector3 pos)
        {
            // This blocks the main thread until the noise is ready. If the job faulted, Wait
            // rethrows its exception as an AggregateException. It then forces scene setup, sky
            // values, the full grass build around pos and a probe render at pos.
            if (!inst) return;
            if (noiseTask != null) { noiseTask.Wait(); inst.FinishNoise(); }
            var sceneNow = SceneManager.GetActiveScene();
            if (sceneNow.handle != inst.sceneHandle) inst.SetupScene(sceneNow.handle);
            inst.UpdateSky();
            inst.grass?.BuildAll(pos);
            // Resetting the position and timer makes the render happen at pos right away, whatever
            // the main camera's position.
            inst.probePos = new Vector3(1e6f, 0f, 0f);
            inst.probeTimer = 0f;
            inst.UpdateProbe(pos);
        }
    }
}
