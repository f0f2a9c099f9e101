/*
 * Plays the end-of-campaign sequence as one Start coroutine. It awards the completion bonus,
 * builds the UI and a fleet of 24 UFOs, then runs timed phases in order: camera approach, the
 * fleet flying in on curved paths, beams while the shell dissolves, the title reveal with
 * fireworks, a held caption, scrolling credits and a return prompt. Each phase is a loop that adds
 * Time.deltaTime and yields once per frame. From the beam phase on, OrbitFleet runs every frame to
 * swing the UFOs and re-aim their beams. Finish then releases input focus and, on the server,
 * returns to the hub.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.Audio;
using AlienGame.UI;

namespace AlienGame.Missions
{
    // The victory. A fleet of UFOs arrives and the alien shell
    // dissolves to reveal the planet — then credits roll and returns to the mothership.
    public class FinaleDirector : MonoBehaviour
    {
        public Transform earth;
        public Renderer alienShell;          // the shell's own renderer to dissolve
        public Transform cam;
        float shellDissolve = 1f;
        Canvas ui;
        Text title, sub, credits, prompt;
        CanvasGroup titleGroup;
        /// <summary>
        /// ufos, ufoStart, ufoOrbit and beams are filled together in BuildFleet, so index i names
        /// the same UFO in all four lists.
        /// </summary>
        readonly List<Transform> ufos = new List<Transform>();
        readonly List<Vector3> ufoStart = new List<Vector3>();
        readonly List<Vector3> ufoOrbit = new List<Vector3>();
        readonly List<LineRenderer> beams = new List<LineRenderer>();

        /// <summary>
        /// Reused for every SetShell call; it is created in Start, before the first SetShell.
        /// </summary>
        private MaterialPropertyBlock mpb;

        /// <summary>
        /// Added by AwardBonus and also printed in the credits text.
        /// </summary>
        public const int CompletionBonus = 25000;

        IEnumerator Start()
        {
            // Popped again in Finish.
            InputFocus.Push(this, trap: false);
            mpb = new MaterialPropertyBlock();
            AudioManager.StopMusic();
            AudioManager.PlayStinger("finale", 1f);
            // Runs before BuildUI so the credits text, built there, shows a balance that already
            // includes the bonus on first completion.
            AwardBonus();
            BuildUI();
            BuildFleet();
            SetShell(1f);
            // Yielding the nested coroutine waits out its four seconds before the fleet phase
            // starts.
            yield return MoveCam(new Vector3(0f, 6f, -60f), new Vector3(0f, 2f, -26f), 4f);

            sub.text = "The mothership's fleet arrives...";
            float t = 0;
            while (t < 5f)
            {
                t += Time.deltaTime;
                float e = Mathf.SmoothStep(0, 1, t / 5f);
                for (int i = 0; i < ufos.Count; i++)
                {
                    // Staggers the arrivals: at e = 0.5, UFO 0 is at k = 0.65 and UFO 23 at 0.374.
                    // At e = 1, UFO 23 gets 1.3 − 0.276 = 1.024, clamped to 1, so every UFO ends
                    // on its orbit point.
                    float k = Mathf.Clamp01(e * 1.3f - i * 0.012f);
                    // Lifting the midpoint by 8 makes each flight path arc upward.
                    Vector3 ctrl = Vector3.Lerp(ufoStart[i], ufoOrbit[i], 0.5f) + Vector3.up * 8f;
                    ufos[i].position = Bezier(ufoStart[i], ctrl, ufoOrbit[i], k);
                    ufos[i].Rotate(0, 360f * Time.deltaTime, 0, Space.Self);
                }
                // Starts from MoveCam's end point, so the camera does not jump between phases.
                cam.position = Vector3.Lerp(new Vector3(0, 2, -26), new Vector3(-14, 6, -22), e);
                cam.LookAt(earth);
                yield return null;
            }

            // Beams down.
            sub.text = "Initiating planetary hypnosis...";
            // OrbitFleet only updates enabled beams, so they start tracking from this point on.
            foreach (var b in beams) b.enabled = true;
            AudioManager.PlayUI("beam_start"); 
            t = 0;
            while (t < 6f)
            {
                t += Time.deltaTime;
                // Dissolve eases from 1 to 0 over six seconds; SetShell hides the renderer only
                // once the value is at most 0.001.
                SetShell(1f - Mathf.SmoothStep(0, 1, t / 6f));
                OrbitFleet();
                // Rotating the position about the world Y axis circles the camera around the
                // origin at 6 degrees per second.
                cam.position = Quaternion.Euler(0, Time.deltaTime * 6f, 0) * cam.position;
                cam.LookAt(earth);
                yield return null;
            }

            // Reveal.
            sub.text = "";
            title.text = "EARTH IS OURS!";
            AudioManager.PlayStinger("stinger_victory");
            // Runs as its own coroutine for 14 seconds, so bursts continue through the 5-second
            // reveal and into the held caption and credits.
            StartCoroutine(Fireworks(14f));
            t = 0;
            while (t < 5f)
            {
                t += Time.deltaTime;
                // Fully opaque after half a second.
                titleGroup.alpha = Mathf.Clamp01(t * 2f);
                // t is capped at 0.6, so the sine covers 0 to π once. The scale peaks at 1.35 at
                // 0.3 s and settles back to 1 at 0.6 s.
                float pulse = 1f + Mathf.Sin(Mathf.Min(t, 0.6f) / 0.6f * Mathf.PI) * 0.35f;
                title.rectTransform.localScale = Vector3.one * pulse;
                // The hue cycles every 1/0.3 ≈ 3.3 s and stays within 0.25 to 0.6.
                title.color = Color.HSVToRGB(Mathf.Repeat(t * 0.3f, 1f) * 0.35f + 0.25f, 0.8f, 1f);
                OrbitFleet();
                cam.position = Quaternion.Euler(0, Time.deltaTime * 8f, 0) * cam.position;
                cam.LookAt(earth);
                yield return null;
            }

            sub.text = "Every human has been hypnotized. Mostly. The lawns are finally ours.";
            // Keeps the fleet orbiting and the camera circling during the pause.
            yield return Hold(3.5f);
            titleGroup.alpha = 0;
            sub.text = "";

            // Credits.
            credits.gameObject.SetActive(true);
            var rt = credits.rectTransform;
            // The credits are anchored at the screen bottom with a top pivot, so y is the height
            // of the text's top edge. At −700 the text starts below the screen.
            float y = -700f;
            // The scroll ends once the bottom edge is 200 above the screen bottom. With a 2400
            // height at 70 units/s, that is (2600 + 700) / 70 ≈ 47 s unless a skip input arrives
            // first.
            while (y < rt.sizeDelta.y + 200f && !SkipPressed())
            {
                y += Time.deltaTime * 70f;
                rt.anchoredPosition = new Vector2(0, y);
                OrbitFleet();
                cam.position = Quaternion.Euler(0, Time.deltaTime * 4f, 0) * cam.position;
                cam.LookAt(earth);
                yield return null;
            }
            prompt.text = InputHints.UsingGamepad ? "Press (A) to return to the mothership" : "Press any key to return to the mothership";
            float wait = 0;
            // Waits up to 20 seconds for input before leaving on its own.
            while (!SkipPressed() && wait < 20f) { wait += Time.deltaTime; OrbitFleet(); yield return null; }
            Finish();
        }

        /// <summary>
        /// Set by the first Finish call, so later calls do nothing.
        /// </summary>
        bool done;
        void Finish()
        {
            if (done) return; done = true;
            AlienGame.Core.InputFocus.Pop(this);
            // Only the server triggers the return to the hub.
            if (Net.Net.IsServer) GameManager.Instance.ReturnToHub();
        }

        void AwardBonus()
        {
            var d = GameManager.Instance ? GameManager.Instance.Save : null;
            // campaignComplete makes the reward one-time per save, and nothing is awarded when
            // there is no GameManager or save.
            if (d == null || d.campaignComplete) return;
            d.campaignComplete = true;
            d.UnlockWeapon("laser");
            d.credits += CompletionBonus;
            d.totalCreditsEarned += CompletionBonus;
            // Persists the flag, the unlock and the credits together.
            GameManager.Instance.SaveGame();
        }

        /// <summary>
        /// True on the frame any keyboard key, the gamepad's south or start button, or the left
        /// mouse button goes down; absent devices are ignored.
        /// </summary>
        static bool SkipPressed()
        {
            var k = UnityEngine.InputSystem.Keyboard.current;
            var g = UnityEngine.InputSystem.Gamepad.current;
            var m = UnityEngine.InputSystem.Mouse.current;
            return (k != null && k.anyKey.wasPressedThisFrame)
                || (g != null && (g.buttonSouth.wasPressedThisFrame || g.startButton.wasPressedThisFrame))
                || (m != null && m.leftButton.wasPressedThisFrame);
        }

        /// <summary>
        /// Waits s seconds while keeping the fleet orbiting and the camera circling at 6 degrees
        /// per second.
        /// </summary>
        IEnumerator Hold(float s) { float t = 0; while (t < s) { t += Time.deltaTime; OrbitFleet(); cam.position = Quaternion.Euler(0, Time.deltaTime * 6f, 0) * cam.position; cam.LookAt(earth); yield return null; } }
        /// <summary>
        /// SmoothStep clamps t / dur, so even when t overshoots dur, the last frame lands exactly
        /// on `to`.
        /// </summary>
        IEnumerator MoveCam(Vector3 from, Vector3 to, float dur)
        {
            float t = 0;
            while (t < dur) { t += Time.deltaTime; cam.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0, 1, t / dur)); cam.LookAt(earth); yield return null; }
        }
        /// <summary>
        /// Quadratic Bezier built from nested lerps; at t = 0.5 it gives 0.25a + 0.5b + 0.25c.
        /// </summary>
        static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t) => Vector3.Lerp(Vector3.Lerp(a, b, t), Vector3.Lerp(b, c, t), t);

        void Update()
        {
            // Spins the planet 6 degrees per second every frame, independent of the finale
            // coroutine.
            if (earth) earth.Rotate(0, 6f * Time.deltaTime, 0, Space.World);
        }

        /// <summary>
        /// Pushes a clamped 0–1 value into the shader's _Dissolve property and hides the renderer
        /// once the value is 0.001 or below.
        /// </summary>
        void SetShell(float dissolve)
        {
            shellDissolve = dissolve;
            if (!alienShell) return;
            // Reading the existing block first keeps any other per-renderer overrides when it is
            // written back.
            alienShell.GetPropertyBlock(mpb);
            mpb.SetFloat("_Dissolve", Mathf.Clamp01(dissolve));
            alienShell.SetPropertyBlock(mpb);
            // The property block changes this renderer only, leaving the shared material
            // untouched.
            alienShell.enabled = dissolve > 0.001f;
        }

        void OrbitFleet()
        {
            // Even-indexed UFOs turn at +12 degrees per second and odd ones at −8.4, so the two
            // halves of the fleet counter-rotate about the world Y axis.
            float a = Time.deltaTime * 12f;
            for (int i = 0; i < ufos.Count; i++)
            {
                ufos[i].position = Quaternion.Euler(0, a * (i % 2 == 0 ? 1f : -0.7f), 0) * ufos[i].position;
                ufos[i].Rotate(0, 300f * Time.deltaTime, 0, Space.Self);
                if (beams[i].enabled)
                {
                    beams[i].SetPosition(0, ufos[i].position);
                    // The beam ends 9.6 units from the planet's centre, on the side facing the
                    // UFO.
                    beams[i].SetPosition(1, earth.position + (ufos[i].position - earth.position).normalized * 9.6f);
                }
            }
        }

        void BuildFleet()
        {
            Color green = new Color(0.4f, 1f, 0.5f);
            for (int i = 0; i < 24; i++)
            {
                var u = new GameObject("UFO").transform;
                u.SetParent(transform, false);
                MaterialLibrary.Prim(PrimitiveType.Sphere, "Disc", u, Vector3.zero, new Vector3(2.4f, 0.45f, 2.4f), new Color(0.75f, 0.78f, 0.85f), false, 0.012f);
                MaterialLibrary.Prim(PrimitiveType.Sphere, "Dome", u, new Vector3(0, 0.3f, 0), new Vector3(1f, 0.7f, 1f), new Color(0.5f, 0.9f, 1f), false, 0.012f);
                // Six lights spaced 60 degrees apart on a 1.05 radius ring under the disc.
                for (int k = 0; k < 6; k++)
                {
                    float a = k * Mathf.PI / 3f;
                    var l = MaterialLibrary.Prim(PrimitiveType.Sphere, "Light", u, new Vector3(Mathf.Cos(a) * 1.05f, -0.05f, Mathf.Sin(a) * 1.05f), Vector3.one * 0.2f, green, false);
                    l.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(green, 0, green * 4f);
                }
                // UFOs 0–11 form an inner ring of radius 15 and UFOs 12–23 an outer ring of radius
                // 19.
                float orbitR = i < 12 ? 15f : 19f;
                // Each ring places a UFO every 30 degrees; the outer ring is shifted 0.26 rad so
                // it sits between the inner positions.
                float theta = i * Mathf.PI / 6f + (i >= 12 ? 0.26f : 0f);
                // Height is −4, 0 or +4 by i % 3, plus −1 on the inner ring or +3 on the outer.
                // For example, i = 0 gives −5 and i = 13 gives 3.
                Vector3 orbit = new Vector3(Mathf.Cos(theta) * orbitR, ((i % 3) - 1) * 4f + (i >= 12 ? 3f : -1f), Mathf.Sin(theta) * orbitR);
                // Random start points far along −Z make the fleet approach from a different spread
                // on each run.
                Vector3 start = new Vector3(Random.Range(-60f, 60f), Random.Range(10f, 40f), Random.Range(-160f, -90f));
                u.position = start;
                ufos.Add(u); ufoStart.Add(start); ufoOrbit.Add(orbit);
                var beamObj = new GameObject("Beam");
                beamObj.transform.SetParent(u, false);
                var lr = beamObj.AddComponent<LineRenderer>();
                lr.positionCount = 2; lr.startWidth = 0.9f; lr.endWidth = 2.2f;
                lr.sharedMaterial = MaterialLibrary.Beam(new Color(0.4f, 1.8f, 0.8f, 0.7f), 10f, -3f, 0.8f);
                // Stays off until the beam phase enables it.
                lr.enabled = false;
                beams.Add(lr);
            }
        }

        /// <summary>
        /// Spawns a burst every 0.25–0.6 s, picked at random, for the given duration; 14 s yields
        /// roughly 23 to 56 bursts.
        /// </summary>
        IEnumerator Fireworks(float duration)
        {
            float t = 0;
            while (t < duration)
            {
                // Placed on a shell 12–20 units around the planet, with a random hue.
                Burst(earth.position + Random.onUnitSphere * Random.Range(12f, 20f), Color.HSVToRGB(Random.value, 0.8f, 1f));
                AudioManager.PlayUI(Random.value < 0.5f ? "zap" : "pickup", 0.5f);
                float dt = Random.Range(0.25f, 0.6f);
                t += dt;
                yield return new WaitForSeconds(dt);
            }
        }

        /// <summary>
        /// Builds a one-shot particle firework of 90 particles that destroys its GameObject when
        /// finished, plus a short light flash.
        /// </summary>
        void Burst(Vector3 pos, Color c)
        {
            var go = new GameObject("Firework");
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system playing, and duration cannot be changed while it
            // plays, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.duration = 1f; m.loop = false; m.startLifetime = 1.6f; m.startSpeed = 9f; m.startSize = 0.5f;
            m.startColor = new ParticleSystem.MinMaxGradient(c, Color.white);
            m.gravityModifier = 0.4f; m.simulationSpace = ParticleSystemSimulationSpace.World; m.stopAction = ParticleSystemStopAction.Destroy;
            // A zero rate means the only emission is the single 90-particle burst at time 0.
            var em = ps.emission; em.rateOverTime = 0; em.SetBursts(new[] { new ParticleSystem.Burst(0f, 90) });
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.2f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Particles turn from white to the burst colour by 20% of their life and fade out over
            // the last 40%.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(c, 0.2f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = MaterialLibrary.Beam(c * 2f, 1f, 0f, 1.5f);
            ps.Play();
            var lt = go.AddComponent<Light>(); lt.color = c; lt.range = 18f; lt.intensity = 3f;
            // Removes only the Light after 0.4 s; the GameObject itself goes through the Destroy
            // stop action.
            Destroy(lt, 0.4f);
        }

        void BuildUI()
        {
            ui = UIFactory.CreateCanvas("FinaleCanvas", 50, transform);
            title = UIFactory.Text("Title", ui.transform, "", 120, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 120), new Vector2(1600, 200));
            title.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(5, -5);
            titleGroup = title.gameObject.AddComponent<CanvasGroup>();
            // Hidden until the reveal phase ramps the alpha.
            titleGroup.alpha = 0;
            sub = UIFactory.Text("Sub", ui.transform, "", 40, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(sub.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 160), new Vector2(1600, 80));
            sub.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(3, -3);
            prompt = UIFactory.Text("Prompt", ui.transform, "", 30, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.8f));
            UIFactory.Place(prompt.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 60), new Vector2(1200, 50));

            // Without a save, the credits-banked lines are left out.
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            var sb = new StringBuilder();
            sb.Append("<size=90><b><color=#7CFF8A>TAKE ME TO YOUR LAWN</color></b></size>\n\n\n");
            sb.Append("<size=46>Game created by</size>\n<size=72><b>Rowan T. Pell</b></size>\n\n\n\n");
            sb.Append("<size=44><color=#7CFF8A>THE INVASION</color></size>\n\n");
            // One credits line per mission, in catalog order.
            foreach (var m in MissionCatalog.All)
                sb.Append($"<size=34>{m.number}. {m.title}  -  {m.location}</size>\n");
            sb.Append("\n\n\n");
            sb.Append("<size=44><color=#7CFF8A>SPECIAL THANKS</color></size>\n\n");
            sb.Append("<size=34>Every dad who mowed his lawn at midnight\n");
            sb.Append("Bozo the Clown (still missing)\n");
            sb.Append("Daisy, Buttercup, Moolissa and Clarabelle\n");
            sb.Append("Sir Oinksalot\n");
            sb.Append("Agent Zorp, for not talking\n");
            sb.Append("Mallory the Moose\n");
            sb.Append("The five world leaders, now very relaxed</size>\n\n\n\n");
            if (save != null) sb.Append($"<size=40>Credits banked: <color=#FFD040>{save.credits:N0}</color></size>\n" +
                                        $"<size=34>(includes the +{CompletionBonus:N0} conquest bonus!)</size>\n\n\n\n");
            sb.Append("<size=44><color=#FF5050>NEW WEAPON UNLOCKED</color></size>\n<size=36><b>DISINTEGRATOR LASER</b></size>\n<size=30>Hold fire to melt anything on Earth. Find it in your weapon wheel.</size>\n\n\n\n");
            sb.Append("<size=56><b>Thanks for playing!</b></size>\n\n<size=34>The humans never stood a chance.</size>");
            credits = UIFactory.Text("Credits", ui.transform, sb.ToString(), 34, TextAnchor.UpperCenter, Color.white);
            // With a bottom-centre anchor and a top pivot, anchoredPosition.y is the top edge's
            // height above the screen bottom, which the scroll loop relies on.
            credits.rectTransform.anchorMin = credits.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            credits.rectTransform.pivot = new Vector2(0.5f, 1f);
            // The fixed 2400 height also sets how long the credits scroll.
            credits.rectTransform.sizeDelta = new Vector2(1400f, 2400f);
            credits.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(3, -3);
            // Hidden until the credits phase activates it.
            credits.gameObject.SetActive(false);
        }
    }
}
