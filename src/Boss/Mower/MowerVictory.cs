/*
 * Plays the boss-defeat cutscene as one coroutine that drives its own camera in unscaled time.
 * Play creates a host object and starts Run. Run takes input focus, hides the HUD and disables the
 * main camera. It then runs a slow-motion orbit and a rising pullback that grows the crop circle.
 * When the save shows the rewards uncollected, it goes on to ClaimWreck and ShowHaul. Every object
 * created along the way is registered with Track so Cleanup can destroy it. Finish restores time
 * scale, camera, HUD and input focus once, and OnDestroy calls both so teardown also happens if
 * the host is destroyed mid-sequence.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using AlienGame.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// Mower-defeated sequence: a slow-mo orbit around the boss, the victory card and the
    /// crop circle, then (if the haul hasn't been collected yet) the ufo tractor-beams the
    /// wreck away and the leaf blower, the exclusive wardrobe and the bounty are shown.
    /// The haul part can be skipped.
    /// </summary>
    public class MowerVictory : MonoBehaviour
    {
        private MowerArena arena;
        private Camera mainCam;
        /// <summary>
        /// Victory camera object; Run destroys it just before Finish re-enables the main camera.
        /// </summary>
        private GameObject camGo;
        private TitleCard card;
        /// <summary>
        /// Guards Finish so it runs once, because both Run and OnDestroy call it.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Latched by Update; Hold ends early on it and later stages check it to bail out.
        /// </summary>
        private bool skip;
        /// <summary>
        /// Only set when the haul stages begin, so the orbit and crop-circle shots cannot be
        /// skipped.
        /// </summary>
        private bool skippable;
        /// <summary>
        /// Real-time stamp of the last gust effect, passed by ref to GustFxBurst for throttling.
        /// </summary>
        private float lastGust;
        /// <summary>
        /// Everything created for the haul stages, destroyed together by Cleanup.
        /// </summary>
        private readonly List<Object> spawned = new List<Object>();
        /// <summary>
        /// The coroutine runs on the new host object, so destroying that object stops the sequence
        /// and triggers the OnDestroy teardown.
        /// </summary>
        public static void Play(MowerArena arena)
        {
            var go = new GameObject("MowerVictory");
            var v = go.AddComponent<MowerVictory>();
            v.arena = arena;
            v.StartCoroutine(v.Run());
        }
        private IEnumerator Run()
        {
            var pc = PlayerController.Instance;
            var boss = arena ? arena.boss : null;
            // Without a boss the look target falls back to 4 units above the world origin.
            Vector3 focus = boss ? boss.transform.position + Vector3.up * 4f : Vector3.up * 4f;
            Vector3 center = arena ? arena.Center : Vector3.zero;
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            // True only when a save exists and the rewards are not yet collected; with no
            // GameManager the haul stages are skipped entirely.
            bool haul = save != null && !MowerRewards.Collected(save);
            // Released by InputFocus.Pop in Finish.
            InputFocus.Push(this, true);
            PlayerHUD.Instance?.SetHidden(true);
            camGo = new GameObject("VictoryCam");
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 1200f;
            cam.depth = 20f;
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            mainCam = pc ? pc.mainCamera : Camera.main;
            if (mainCam) mainCam.enabled = false;
            // Slows gameplay only; every cutscene timer below uses unscaledDeltaTime, so camera
            // moves run at real speed.
            Time.timeScale = 0.35f;
            float t = 0f;
            Vector3 start = mainCam ? mainCam.transform.position : focus + new Vector3(0f, 2f, -14f);
            // A 2.6 s orbit in which the target point sweeps from -50° to 60° around the focus at
            // radius 15 and 2 units up. The camera blends from its start toward that moving point
            // over the first 0.6 s; at t = 0.3, SmoothStep gives 0.5, so it is halfway.
            while (t < 2.6f)
            {
                t += Time.unscaledDeltaTime;
                float ang = Mathf.Lerp(-50f, 60f, t / 2.6f) * Mathf.Deg2Rad;
                var end = focus + new Vector3(Mathf.Sin(ang) * 15f, 2f, -Mathf.Cos(ang) * 15f);
                camGo.transform.position = Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t / 0.6f)));
                // A random offset of up to 0.1 units on the look target gives a light shake.
                camGo.transform.LookAt(focus + Random.insideUnitSphere * 0.1f);
                yield return null;
            }
            Time.timeScale = 1f;
            card = TitleCard.Show("VICTORY!", "MOWNARCH 9000 DECOMMISSIONED", "Gardenia is yours. Every planet bows to Commander Zib.");
            AudioManager.PlayStinger("stinger_victory", 1f);
            var crop = arena ? arena.cropCircle : null;
            if (crop)
            {
                // Puts the crop circle 13 units behind the boss along -Z, or at the arena center
                // when there is no boss.
                Vector3 dest = boss
                    ? boss.transform.position + Vector3.back * 13f
                    : center;
                Vector3 away = dest - center;
                away.y = 0f;
                // Clamps the horizontal distance from the center to 24; a spot 30 units out is
                // pulled back to 24 along the same direction. The circle keeps its own height.
                if (away.magnitude > 24f) dest = center + away.normalized * 24f;
                var p = crop.transform.position;
                crop.transform.position = new Vector3(dest.x, p.y, dest.z);
                // Moves the center onto the circle so the pullback and the haul stage height use
                // it.
                center = new Vector3(dest.x, center.y, dest.z);
                crop.SetActive(true);
                // Near-zero X/Z scale lets the circle grow from a point while Y stays 1.
                crop.transform.localScale = new Vector3(0.01f, 1f, 0.01f);
            }
            Vector3 from = camGo.transform.position;
            var high = center + new Vector3(-24f, 50f, -40f);
            t = 0f;
            // A 4.6 s rise to 24 left, 50 up and 40 back of the center, while the look target
            // glides from the boss to the center.
            while (t < 4.6f)
            {
                t += Time.unscaledDeltaTime;
                float u = Mathf.SmoothStep(0f, 1f, t / 4.6f);
                camGo.transform.position = Vector3.Lerp(from, high, u);
                camGo.transform.LookAt(Vector3.Lerp(focus, center, u));
                if (crop)
                {
                    // Growth starts at t = 1 and reaches full size at t = 3.2; the 0.01 floor
                    // keeps the scale from being zero.
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1f) / 2.2f));
                    crop.transform.localScale = new Vector3(Mathf.Max(0.01f, k), 1f, Mathf.Max(0.01f, k));
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.2f);
            HideCard();
            if (crop) crop.transform.localScale = Vector3.one;
            if (haul && boss)
            {
                // From here Update accepts skip input.
                skippable = true;
                PlayerHUD.Instance?.SetHidden(true);
                yield return ClaimWreck(boss);
                // Stages the haul at the player, or 10 units behind the boss, at the crop circle's
                // height.
                Vector3 stage = pc ? pc.transform.position
                    : boss.transform.position + Vector3.back * 10f;
                stage.y = center.y;
                // If skip fired during ClaimWreck, ShowHaul never starts; Cleanup still removes
                // what ClaimWreck made.
                if (!skip) yield return ShowHaul(stage);
                Cleanup();
            }
            Destroy(camGo);
            Finish();
            PlayerHUD.Instance?.ShowToast(haul
                ? "The Mownarch's haul is yours (it's waiting back on the mothership)! Now head for the beam-up point at the south end of the lawn."
                : "The lawn is ours! Head for the beam-up point at the south end of the lawn.");
            // Triggers OnDestroy, which calls Cleanup and Finish again; the emptied list and the
            // finished flag make those calls no-ops.
            Destroy(gameObject);
        }
        private void Update()
        {
            // Any one of the four inputs latches skip, and it is never reset.
            if (skippable && !skip
                && (GameInput.Jump.WasPressedThisFrame() || GameInput.Interact.WasPressedThisFrame()
                    || GameInput.Pause.WasPressedThisFrame() || GameInput.UISubmit.WasPressedThisFrame()))
            {
                skip = true;
            }
        }
        /// <summary>
        /// Runs step every frame with the elapsed real seconds, so the last step can see t slightly
        /// past seconds. It stops early when skip is set, leaving animations wherever they were.
        /// </summary>
        private IEnumerator Hold(float seconds, System.Action<float> step = null)
        {
            float t = 0f;
            while (t < seconds && !skip)
            {
                t += Time.unscaledDeltaTime;
                step?.Invoke(t);
                yield return null;
            }
        }
        private void HideCard()
        {
            // Nulling the field makes repeated calls harmless.
            if (card) card.Hide();
            card = null;
        }
        /// <summary>
        /// Returns its argument so creating and registering an object fit in one expression.
        /// </summary>
        private T Track<T>(T o) where T : Object
        {
            spawned.Add(o);
            return o;
        }
        /// <summary>
        /// Hides the real boss visual and animates a stripped clone instead. The clone is made
        /// while the source is inactive, so removing behaviours and colliders before activation
        /// keeps any of them from running or colliding.
        /// </summary>
        private IEnumerator ClaimWreck(MowerBoss boss)
        {
            Vector3 wreckPos = boss.transform.position;
            var visual = boss.visual ? boss.visual.gameObject : null;
            GameObject wreck = null;
            if (visual)
            {
                visual.SetActive(false);
                wreck = Track(Instantiate(visual, visual.transform.position, visual.transform.rotation));
                // The clone has no parent, so copying lossyScale keeps its world size.
                wreck.transform.localScale = visual.transform.lossyScale;
                foreach (var mb in wreck.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(mb);
                foreach (var col in wreck.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
                wreck.SetActive(true);
            }
            var ufoPrefab = Resources.Load<GameObject>("Models/UFO");
            // Falls back to a built UFO when the prefab is missing.
            var ufo = Track(ufoPrefab ? Instantiate(ufoPrefab).transform : TitleBackdrop.BuildUfo(null)).transform;
            foreach (var col in ufo.GetComponentsInChildren<Collider>()) Destroy(col);
            ufo.localScale = Vector3.one * 7f;
            // The UFO hovers 26 units above the wreck and flies in from 60 left, 40 higher and 80
            // forward of that point.
            Vector3 hover = wreckPos + Vector3.up * 26f;
            Vector3 from = hover + new Vector3(-60f, 40f, 80f);
            ufo.position = from;
            var beam = Track(GameObject.CreatePrimitive(PrimitiveType.Cylinder));
            MaterialLibrary.SafeDestroy(beam.GetComponent<Collider>());
            var mat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.2f, 1f, 0.6f), 10f, -2f, 1.1f);
            beam.GetComponent<Renderer>().sharedMaterial = mat;
            beam.SetActive(false);
            var light = Track(new GameObject("ClaimLight").AddComponent<Light>());
            light.type = LightType.Point;
            light.range = 30f;
            // Starts dark; the second hold ramps it to 6.
            light.intensity = 0f;
            light.color = new Color(0.5f, 1f, 0.6f);
            light.transform.position = wreckPos + Vector3.up * 6f;
            Vector3 camPos = wreckPos + new Vector3(-22f, 9f, -26f);
            Vector3 camFrom = camGo.transform.position;
            AudioManager.Play2D("beam_arrive", 0.9f, 0.03f);
            yield return Hold(2.4f, t =>
            {
                float u = Mathf.SmoothStep(0f, 1f, t / 2.4f);
                ufo.position = Vector3.Lerp(from, hover, u);
                ufo.Rotate(0f, 90f * Time.unscaledDeltaTime, 0f);
                camGo.transform.position = Vector3.Lerp(camFrom, camPos, u);
                camGo.transform.LookAt(Vector3.Lerp(wreckPos + Vector3.up * 3f, wreckPos + Vector3.up * 12f, u));
            });
            // A skip here ends the stage; Run's Cleanup destroys the UFO, beam and light.
            if (skip) yield break;
            ufo.position = hover;
            beam.SetActive(true);
            beam.transform.position = (hover + wreckPos) * 0.5f;
            // Unity's cylinder primitive is 2 units tall, so a Y scale of half the gap spans it
            // exactly. A 26-unit gap gives a scale of 13, centred midway.
            beam.transform.localScale = new Vector3(13f, (hover.y - wreckPos.y) * 0.5f, 13f);
            AudioManager.Play2D("beam_up", 0.9f, 0.03f);
            card = TitleCard.Show("TROPHY CLAIMED", "THE MOWNARCH 9000", "Scrap it? Never. It's going in the trophy room.");
            Vector3 wreckStart = wreck ? wreck.transform.position : wreckPos;
            Vector3 wreckScale = wreck ? wreck.transform.localScale : Vector3.one;
            yield return Hold(4.2f, t =>
            {
                // The lift starts 0.4 s in and ends at 3.8 s. Scale shrinks quadratically to 5%;
                // at u = 0.5 it is Lerp(1, 0.05, 0.25) = 0.7625. The wreck bobs ±0.2 units
                // meanwhile.
                float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.4f) / 3.4f));
                // Reaches full intensity 6 at t = 0.5.
                light.intensity = Mathf.Min(1f, t * 2f) * 6f;
                ufo.Rotate(0f, 60f * Time.unscaledDeltaTime, 0f);
                if (wreck)
                {
                    wreck.transform.position = Vector3.Lerp(wreckStart, hover - Vector3.up * 2f, u) + Vector3.up * Mathf.Sin(t * 5f) * 0.2f;
                    wreck.transform.localScale = wreckScale * Mathf.Lerp(1f, 0.05f, u * u);
                    wreck.transform.Rotate(0f, 35f * u * Time.unscaledDeltaTime, 0f);
                }
                camGo.transform.LookAt(Vector3.Lerp(wreckPos + Vector3.up * 8f, hover, u * 0.7f));
            });
            if (wreck) wreck.SetActive(false);
            beam.SetActive(false);
            HideCard();
            // The beam and card are hidden before this check, so skipping leaves neither on
            // screen.
            if (skip) yield break;
            AudioManager.Play2D("launch", 0.8f, 0.03f);
            yield return Hold(1.1f, t =>
            {
                // Quadratic easing makes the departure accelerate, while the light fades from 6 to
                // 0 in 0.75 s.
                ufo.position = Vector3.Lerp(hover, hover + new Vector3(30f, 90f, 60f), Mathf.Pow(t / 1.1f, 2f));
                light.intensity = Mathf.Max(0f, 6f - t * 8f);
            });
        }
        /// <summary>
        /// Shows three cards in turn (gadget, wardrobe, bounty), each held by Hold and checked for
        /// skip between them.
        /// </summary>
        private IEnumerator ShowHaul(Vector3 stage)
        {
            var rootGo = Track(new GameObject("MowerHaul"));
            var root = rootGo.transform;
            var beamGo = Track(GameObject.CreatePrimitive(PrimitiveType.Cylinder));
            MaterialLibrary.SafeDestroy(beamGo.GetComponent<Collider>());
            beamGo.transform.position = stage + Vector3.up * 12f;
            // A 2-unit cylinder scaled to 24 tall, centred 12 up, runs from the stage floor to 24
            // above it.
            beamGo.transform.localScale = new Vector3(2.4f, 12f, 2.4f);
            var beamMat = MaterialLibrary.BeamInstance(new Color(1.2f, 2.2f, 0.6f, 0.7f), 10f, 2f, 1.3f);
            beamMat.SetFloat("_VerticalFade", 0f);
            beamGo.GetComponent<Renderer>().sharedMaterial = beamMat;
            var light = Track(new GameObject("HaulLight").AddComponent<Light>());
            light.type = LightType.Point;
            light.range = 12f;
            light.intensity = 5f;
            light.color = new Color(0.8f, 1f, 0.5f);
            light.transform.position = stage + Vector3.up * 2.5f;
            Vector3 camPos = stage + new Vector3(0f, 3f, -7.5f);
            Vector3 camFrom = camGo.transform.position;
            var gunPrefab = Resources.Load<GameObject>("Models/Weapons/Gun_blower");
            Transform gun = null;
            if (gunPrefab)
            {
                // Parented to root so the root's descent and spin carry the gun.
                gun = Track(Instantiate(gunPrefab, root)).transform;
                gun.localScale = Vector3.one * 7f;
                gun.localRotation = Quaternion.Euler(0f, 90f, 0f);
            }
            card = TitleCard.Show("NEW GADGET", "THE LEAF BLOWER",
                "Salvaged from the Mownarch. Hold fire to bowl humans over and send props flying.");
            AudioManager.PlayStinger("stinger_unlock", 0.9f);
            AudioManager.Play2D("abduct", 0.8f, 0.03f);
            yield return Hold(3.6f, t =>
            {
                // The gun drops from 14 to 2.4 above the stage over 1.8 s while spinning 90° per
                // second; the camera arrives in 1.2 s.
                float u = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t / 1.8f));
                root.position = Vector3.Lerp(stage + Vector3.up * 14f, stage + Vector3.up * 2.4f, u);
                root.Rotate(0f, 90f * Time.unscaledDeltaTime, 0f);
                camGo.transform.position = Vector3.Lerp(camFrom, camPos, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t / 1.2f)));
                camGo.transform.LookAt(root.position);
                // From t = 2.6 it emits gust effects, throttled to one per 0.22 s.
                if (t > 2.6f && gun) GustFxBurst(root.position, root.forward, ref lastGust);
            });
            HideCard();
            if (gun) gun.gameObject.SetActive(false);
            if (skip) yield break;
            // Returns null when the prefab is missing; the lambdas below check model before use.
            Transform model = DressedAlien(stage);
            card = TitleCard.Show("EXCLUSIVE WARDROBE", "THE LAWN LORD", "Mownarch's Crown, Gnome King Beard, Lawn Lord Regalia + the Mownarch Red and Fresh Cut skins.");
            AudioManager.Play2D("purchase", 0.9f, 0.03f);
            Vector3 camNear = stage + new Vector3(0f, 1.9f, -3.6f);
            yield return Hold(4.2f, t =>
            {
                // The model drops 3 units onto the stage in 1 s and sways ±40° around facing 180°.
                float u = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t / 1f));
                if (model)
                {
                    model.position = Vector3.Lerp(stage + Vector3.up * 3f, stage, u);
                    model.rotation = Quaternion.Euler(0f, 180f + Mathf.Sin(t * 1.3f) * 40f, 0f);
                }
                // Moves a fixed share of the remaining distance each frame, easing in rather than
                // following a set path.
                camGo.transform.position = Vector3.Lerp(camGo.transform.position, camNear, Time.unscaledDeltaTime * 2.5f);
                camGo.transform.LookAt(stage + Vector3.up * 1.1f);
            });
            HideCard();
            if (skip) yield break;
            // N0 adds group separators for the current culture, giving for example +50,000.
            card = TitleCard.Show("BOUNTY", $"+{50000:N0} XENO CREDITS",
                "The Mownarch is in your trophy room. Its haul is waiting on the mothership.");
            AudioManager.Play2D("score_tick", 1f, 0.03f);
            MowerAttacks.Confetti(stage + Vector3.up * 2.6f, 26);
            yield return Hold(3f, t =>
            {
                if (model) model.rotation = Quaternion.Euler(0f, 180f + Mathf.Sin(t * 1.3f) * 25f, 0f);
                camGo.transform.position = Vector3.Lerp(camGo.transform.position, stage + new Vector3(0f, 2.6f, -6f), Time.unscaledDeltaTime * 2f);
                camGo.transform.LookAt(stage + Vector3.up * 1.4f);
            });
            HideCard();
        }
        private static void GustFxBurst(Vector3 at, Vector3 dir, ref float last)
        {
            // ref lets this static method update the caller's timestamp field.
            if (Time.unscaledTime - last < 0.22f) return;
            last = Time.unscaledTime;
            GustInstance.Visual(at, dir);
        }
        /// <summary>
        /// Builds a display-only player model wearing the exclusive set; its colliders are removed.
        /// </summary>
        private Transform DressedAlien(Vector3 at)
        {
            var prefab = Resources.Load<GameObject>("Models/AlienPlayer");
            if (!prefab) return null;
            var go = Track(Instantiate(prefab));
            go.name = "LawnLord";
            go.transform.position = at + Vector3.up * 3f;
            go.transform.localScale = Vector3.one * 0.93f;
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            // Starts from the first skin colour, and any entry named "Fresh Cut" overrides it; the
            // last match wins.
            Color skin = Cosmetics.SkinColors[0].Item2;
            foreach (var (n, c) in Cosmetics.SkinColors) if (n == "Fresh Cut") skin = c;
            CosmeticDresser.Dress(go.transform, skin, "lawn_lord", "", 0);
            var head = Find(go.transform, "Head");
            // Each accessory uses its anchor when present, else the head.
            var crown = Cosmetics.Attach("Hat_mownarch_crown", Find(go.transform, "HatAnchor") ?? head);
            Cosmetics.Attach("Glasses_gnome_beard", Find(go.transform, "GlassesAnchor") ?? head);
            var antennae = Find(go.transform, "Antennae");
            // Antennae are hidden only when the crown attached and the cosmetics rules say the
            // crown doesn't keep them.
            if (antennae && crown && !Cosmetics.KeepsAntennae("mownarch_crown")) antennae.gameObject.SetActive(false);
            return go.transform;
        }
        /// <summary>
        /// Depth-first search that includes t itself and returns the first match, or null.
        /// </summary>
        private static Transform Find(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t)
            {
                var r = Find(c, n);
                if (r) return r;
            }
            return null;
        }
        private void Cleanup()
        {
            HideCard();
            foreach (var o in spawned)
            {
                if (o)
                {
                    // A tracked Component destroys its whole GameObject so host objects aren't
                    // left behind; entries already destroyed fail the check above.
                    if (o is Component c) Destroy(c.gameObject);
                    else Destroy(o);
                }
            }
            spawned.Clear();
        }
        private void Finish()
        {
            if (finished) return;
            finished = true;
            // Only acts if still slowed, which happens when the host is destroyed during the
            // orbit.
            if (Time.timeScale < 1f) Time.timeScale = 1f;
            if (mainCam && !mainCam.enabled) mainCam.enabled = true;
            PlayerHUD.Instance?.SetHidden(false);
            InputFocus.Pop(this);
        }
        private void OnDestroy()
        {
            Cleanup();
            Finish();
        }
    }
}
