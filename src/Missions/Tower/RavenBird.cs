/*
 * Drives a raven NPC that warns of nearby players and can be scared away, together with an
 * objective that counts departed ravens and a synthesizer that builds bell, caw and march clips
 * from code. On the host, a calm raven scans every 0.2 s. A nearby decoy that is resting makes it
 * take off, and otherwise a close, visible player makes it caw and emit a noise. Taking off
 * disables the raven's navigation, brain, animator and colliders so that `Fly` can move its
 * transform along a scripted arc until it deactivates itself. Remote clients only flap and
 * deactivate based on the synced position. `RavensLeaveObjective` polls each raven's `Gone`, and
 * `TowerSynth` caches each generated clip in a static field.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Tower
{
    /// <summary>
    /// A raven on the Tower grounds. Calm ravens caw at visible players close by, which makes
    /// a noise; a decoy gnome resting nearby scares it off over the Thames for good.
    /// Remote clients only mirror the host's flight.
    /// </summary>
    public class RavenBird : MonoBehaviour
    {
        /// <summary>
        /// Base horizontal caw range. It shrinks to 60% for barely visible targets.
        /// </summary>
        public float cawRange = 4.5f;            // players this close can startle it
        public float scareRadius = 5f;           // a decoy gnome this close scares it off
        /// <summary>
        /// Loudness passed to NoiseSystem.Emit with each caw.
        /// </summary>
        public float cawNoise = 11f;
        [Tooltip("Where they fly off to (over the river)")]
        public Vector3 flyTo = new Vector3(40, 45, -140);

        private NPCBrain brain;
        private Abductable ab;
        /// <summary>
        /// Bones found by name in Awake and swung by Flap. Either can be null if the name is
        /// absent.
        /// </summary>
        private Transform wingL, wingR;
        private Vector3 home;
        private float cawCooldown;
        private float scan;
        /// <summary>
        /// Flight timer. A negative value means the raven has not taken off, and 0 or more means it
        /// is in flight, so it also works as the take-off flag.
        /// </summary>
        private float flyT = -1f;
        private Vector3 flyFrom;

        private string[] cawLines = { "KRAAA!", "KRAA-KRAA!", "CRONK!", "KRAAAK?!" };

        /// <summary>
        /// True while flying, once deactivated, or while being abducted or already abducted, so a
        /// raven counts as gone from the moment it takes off.
        /// </summary>
        public bool Gone => flyT >= 0f || !gameObject.activeInHierarchy || (ab && (ab.IsAbducted || ab.IsAbducting));
        public bool Flying => flyT >= 0f && gameObject.activeInHierarchy;

        void Awake()
        {
            brain = GetComponent<NPCBrain>();
            ab = GetComponent<Abductable>();
            wingL = Find(transform, "Leg_BL");
            wingR = Find(transform, "Leg_BR");
            home = transform.position;
            if (brain)
            {
                // Maps the brain's voice events to raven text, and unknown events map to null.
                brain.VoiceLine = evt => evt == "bark" ? "KRAAA! KRAAA!" : evt == "hurt" ? "SQUAWK!"
                                    : evt == "daze" ? "...caw..." : evt == "startle" ? "KRAAK?!" : null;
                // Plays the synthesized caw for every voice event, at half volume for "idle". It
                // returns true for every event.
                brain.VoiceSound = evt =>
                {
                    TowerSynth.PlayAt(TowerSynth.Caw(), transform.position + Vector3.up * 0.4f,
                                      volume: evt == "idle" ? 0.5f : 0.9f, maxDist: 40f);
                    return true;
                };
            }
        }

        /// <summary>
        /// Depth-first search by exact name through the whole hierarchy, including `t` itself. The
        /// first match wins.
        /// </summary>
        static Transform Find(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t) { var r = Find(c, n); if (r) return r; }
            return null;
        }

        /// <summary>
        /// Only Routine or Investigate count as calm, so a raven that is alerted, stunned or
        /// otherwise busy neither scares nor caws.
        /// </summary>
        bool Calm => brain && brain.isActiveAndEnabled && (brain.State == BrainState.Routine || brain.State == BrainState.Investigate);

        void Update()
        {
            // Once airborne, the flight takes over every frame on any peer that started it.
            if (flyT >= 0f) { Fly(); return; }

            if (Net.Net.IsRemoteClient)
            {
                // Mirror the host's flight.
                if (transform.position.y > home.y + 1.2f) Flap();
                // Deactivates the mirrored raven once the synced position is more than 60 m from
                // home, standing in for the host's end of flight.
                if ((transform.position - home).magnitude > 60f) gameObject.SetActive(false);
                return;
            }

            cawCooldown -= Time.deltaTime;
            scan -= Time.deltaTime;
            if (scan > 0f || !Calm) return;
            // Throttles the costly scene-wide decoy search to 5 times a second.
            scan = 0.2f;

            // A decoy gnome nearby? Off it flies.
            foreach (var decoy in Object.FindObjectsByType<DecoyInstance>(FindObjectsSortMode.None))
            {
                var rb = decoy.GetComponent<Rigidbody>();
                // Skips decoys whose Rigidbody is non-kinematic. A decoy with no Rigidbody or a
                // kinematic one counts as resting.
                if (rb && !rb.isKinematic) continue;
                var flat = decoy.transform.position - transform.position;
                flat.y = 0;
                // Distance is measured horizontally only, so a decoy on a ledge above still scares
                // the raven.
                if (flat.magnitude <= scareRadius) { TakeOff(); return; }
            }
            // Decoys are checked even during the caw cooldown, but player checks are not.
            if (cawCooldown > 0f) return;

            // A visible player close by? Caw, weighted by visibility.
            foreach (var target in StealthTarget.All)
            {
                // Targets below 0.25 visibility are ignored completely.
                if (!target || !target.isActiveAndEnabled || target.Visibility < 0.25f) continue;
                var d = target.transform.position - transform.position;
                if (Mathf.Abs(d.y) > 2.5f) continue;
                d.y = 0;
                // The range scales with visibility. At visibility 0.25 it is 4.5 × 0.7 = 3.15 m,
                // and at full visibility it is 4.5 m.
                if (d.magnitude > cawRange * Mathf.Lerp(0.6f, 1f, target.Visibility)) continue;
                Caw();
                break;
            }
        }

        void Caw()
        {
            // Six-second cooldown, so one raven caws at most every 6 s, however many players are
            // near.
            cawCooldown = 6f;
            TowerSynth.PlayAt(TowerSynth.Caw(), transform.position + Vector3.up * 0.4f,
                              volume: 0.9f, maxDist: 45f);
            brain.Say(cawLines[Random.Range(0, cawLines.Length)], 1.6f);
            // Emits a Bark-kind noise at the raven with the raven as its source, so other
            // listeners of NoiseSystem can react.
            NoiseSystem.Emit(transform.position, cawNoise, NoiseKind.Bark, gameObject, true);
        }

        /// <summary>Scared off: flap off over the Thames and don't come home.</summary>
        public void TakeOff()
        {
            // Runs only once per raven, because `flyT` becomes non-negative. Remote clients never
            // start a flight themselves and only follow the synced position.
            if (flyT >= 0f || Net.Net.IsRemoteClient) return;
            flyT = 0f;
            flyFrom = transform.position;
            TowerSynth.PlayAt(TowerSynth.Caw(), transform.position + Vector3.up * 0.4f,
                              volume: 1f, maxDist: 50f);
            brain.Say("KRAAA!! (nope)", 2f);
            var agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            // The navigation agent, brain, animator and colliders are switched off so that only
            // Fly positions the raven and nothing collides with it in flight.
            if (agent) agent.enabled = false;
            brain.enabled = false;
            var anim = GetComponentInChildren<CharacterAnimator>();
            if (anim) anim.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            // Only the server announces the take-off, so the toast is not repeated per peer.
            if (Net.Net.IsServer) Toasts.All($"{brain.displayName} the raven flaps off over the Thames!");
        }

        void Fly()
        {
            flyT += Time.deltaTime;
            // Normalised flight progress over a fixed 7 s.
            float k = Mathf.Clamp01(flyT / 7f);
            // The x offset of `Sin(home.x) * 20` spreads ravens from different homes across ±20 m
            // of the destination.
            Vector3 to = flyTo + new Vector3(Mathf.Sin(home.x) * 20f, 0, 0);
            // Horizontal travel is eased by k², so it starts slowly. For example, at k = 0.5 it
            // has covered a quarter of the way.
            Vector3 pos = Vector3.Lerp(flyFrom, to, k * k);
            // Height instead follows sin(k·π/2), which reaches about 71% of the climb at k = 0.5,
            // so the bird rises before it travels.
            pos.y = flyFrom.y + (to.y - flyFrom.y) * Mathf.Sin(k * Mathf.PI * 0.5f); // climb out first
            Vector3 move = pos - transform.position;
            transform.position = pos;
            // Skips the turn for near-zero moves, where LookRotation would have no usable
            // direction.
            if (move.sqrMagnitude > 1e-5f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(move.normalized), Time.deltaTime * 6f);
            Flap();
            // Deactivating at the end makes `Gone` stay true even though `flyT` is no longer
            // advanced.
            if (k >= 1f) gameObject.SetActive(false);
        }

        void Flap()
        {
            // Wings swing ±70° at 22 rad/s about a 20° offset, mirrored between the left and right
            // wing.
            float f = Mathf.Sin(Time.time * 22f) * 70f;
            if (wingL) wingL.localRotation = Quaternion.Euler(0, 0, -f - 20f);
            if (wingR) wingR.localRotation = Quaternion.Euler(0, 0, f + 20f);
        }
    }

    /// <summary>"The ravens must leave the Tower." — every raven must be gone (abducted or
    /// flown off).</summary>
    public class RavensLeaveObjective : Objective
    {
        /// <summary>
        /// Null entries count as gone.
        /// </summary>
        public List<RavenBird> ravens = new List<RavenBird>();
        int gone;

        public int Gone => gone;

        public override string DisplayText =>
            Completed ? description : $"{description} ({gone}/{ravens.Count})";

        /// <summary>
        /// Counting runs on every peer so the display text updates, but completion is decided only
        /// by the server.
        /// </summary>
        void Update()
        {
            int g = 0;
            foreach (var r in ravens) if (!r || r.Gone) g++;
            gone = g;
            // An empty list never completes.
            if (Completed || !Net.Net.IsServer || ravens.Count == 0 || g < ravens.Count) return;
            Toasts.All("All the ravens have left the Tower. Legend says the kingdom will fall! ...any minute now...");
            Complete();
        }
    }

    /// <summary>Bell tones (struck-bronze partials), raven calls, a march melody over
    /// noise percussion, and a positional playback helper, built in code.</summary>
    public static class TowerSynth
    {
        /// <summary>
        /// Sample rate of 22,050 Hz for every generated clip.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// Bell clips are cached per requested index. A clip that has been destroyed fails the
        /// truthiness check and is rebuilt.
        /// </summary>
        static readonly Dictionary<int, AudioClip> bells = new Dictionary<int, AudioClip>();
        static AudioClip caw, march;

        /// <summary>A bronze tower bell, the n-th of a six-bell row.</summary>
        public static AudioClip Bell(int n)
        {
            if (bells.TryGetValue(n, out var c) && c) return c;
            int[] semis = { 12, 11, 9, 7, 5, 4 };
            // The base pitch is 293.66 Hz shifted by the chosen semitone offset and then halved.
            // For example, n = 0 takes 12 semitones, which gives 293.66 × 2 × 0.5 = 293.66 Hz.
            // Out-of-range indices reuse the nearest end bell.
            float basem = 293.66f * Mathf.Pow(2f, semis[Mathf.Clamp(n, 0, 5)] / 12f) * 0.5f;
            float dur = 2.6f;
            int n2 = (int)(Rate * dur);
            float[] d = new float[n2];
            // Eight inharmonic partials with their own amplitudes and decay rates. The higher ones
            // die away faster, so the tone mellows over the 2.6 s.
            float[] partial = { 0.5f, 1f, 1.183f, 1.506f, 2f, 2.514f, 2.662f, 3.011f };
            float[] pamp = { 0.5f, 0.8f, 0.45f, 0.3f, 0.65f, 0.2f, 0.18f, 0.12f };
            float[] pdecay = { 0.8f, 1.4f, 1.8f, 2.2f, 2.4f, 3.5f, 4f, 5f };
            for (int i = 0; i < n2; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int p = 0; p < partial.Length; p++)
                    s += Mathf.Sin(2 * Mathf.PI * basem * partial[p] * t) * pamp[p] * Mathf.Exp(-t * pdecay[p]);
                // A burst of noise that fades within a few milliseconds makes the strike sound.
                float strike = Mathf.Exp(-t * 60f) * (Random.value * 2 - 1) * 0.3f;
                // A 3 ms fade-in avoids an initial click, and the result is clamped to the valid
                // range from -1 to 1.
                d[i] = Mathf.Clamp((s * 0.22f + strike) * Mathf.Clamp01(t / 0.003f), -1f, 1f);
            }
            c = AudioClip.Create($"t6b_bell_{n}", n2, 1, Rate, false);
            c.SetData(d, 0);
            bells[n] = c;
            return c;
        }

        /// <summary>A raven's croak: a harsh dropping call.</summary>
        public static AudioClip Caw()
        {
            if (caw) return caw;
            // 16,537 / 22,050 is 0.75 s.
            int n = 16537; // 0.75s
            float[] d = new float[n];
            // A fixed seed makes the rasp noise the same every time the clip is rebuilt.
            var rng = new System.Random(6);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // two caws: a harsh drop from ~520 to ~390 Hz, each ~0.26s long
                float ct = t % 0.36f;
                float env = ct < 0.26f ? Mathf.Sin(Mathf.PI * ct / 0.26f) : 0f;
                // The pitch falls linearly within each caw, from 520 Hz to 520 − 0.26 × 500 = 390
                // Hz.
                float f0 = 520f - ct * 500f;
                // A square wave taken from the sign of a sine, plus a slightly detuned second
                // harmonic, gives the harsh timbre.
                float tone = Mathf.Sign(Mathf.Sin(2 * Mathf.PI * f0 * t)) * 0.5f
                           + Mathf.Sin(2 * Mathf.PI * f0 * 2.02f * t) * 0.3f;
                float rasp = (float)(rng.NextDouble() * 2 - 1);
                d[i] = (tone * 0.6f + rasp * 0.4f) * env * 0.45f;
            }
            caw = AudioClip.Create("t6b_caw", n, 1, Rate, false);
            caw.SetData(d, 0);
            return caw;
        }

        /// <summary>The guard march theme: a melody over noise-burst percussion.</summary>
        public static AudioClip March()
        {
            if (march) return march;
            // Each row of four phrases sums to eight eighths, so 32 eighths in total. A midi value
            // of 0 is a rest.
            int[,] mel = { // {midi, 1/8-beats}
                {79,1},{79,1},{81,1},{83,1},{79,2},{74,2},
                {76,1},{78,1},{79,1},{81,1},{79,2},{0,2},
                {83,1},{83,1},{84,1},{86,1},{83,2},{79,2},
                {81,1},{79,1},{78,1},{76,1},{74,4} };
            float beat = 0.2f; // 200ms per 1/8
            int total8 = 0;
            for (int i = 0; i < mel.GetLength(0); i++) total8 += mel[i, 1];
            // 32 eighths × 0.2 s gives 6.4 s, or 141,120 samples.
            int n = (int)(Rate * beat * total8);
            var d = new float[n];
            var rng = new System.Random(2);
            int pos = 0;
            for (int i = 0; i < mel.GetLength(0); i++)
            {
                int len = (int)(Rate * beat * mel[i, 1]);
                if (mel[i, 0] > 0)
                {
                    // MIDI to frequency with note 69 at 440 Hz. For example, 79 is 440 ×
                    // 2^(10/12), about 784 Hz.
                    float f = 440f * Mathf.Pow(2f, (mel[i, 0] - 69) / 12f);
                    for (int j = 0; j < len && pos + j < n; j++)
                    {
                        float t = j / (float)Rate;
                        // A 20 ms attack and a 30 ms release on each note avoid clicks between
                        // notes.
                        float env = Mathf.Clamp01(t / 0.02f) * Mathf.Clamp01((len - j) / (Rate * 0.03f));
                        // A small phase offset that follows a cosine gives the vibrato.
                        float vib = -0.005f / 33f * Mathf.Cos(t * 33f); // a warm violin wobble
                        d[pos + j] += (Mathf.Sin(2 * Mathf.PI * f * (t + vib)) * 0.8f
                                     + Mathf.Sin(2 * Mathf.PI * f * 2 * t) * 0.12f) * 0.22f * env;
                    }
                }
                // Rests still move the write position forward, so the timing stays aligned.
                pos += len;
            }
            // Noise-burst percussion: one or two hits per 1/8, a roll on the last two of every eight.
            int quarter = (int)(Rate * beat);
            for (int b = 0; b < total8; b++)
            {
                // Positions 6 and 7 of each group of eight get 4 hits, other even positions get 1,
                // and odd positions get 2.
                int hits = (b % 8) >= 6 ? 4 : (b % 2 == 0 ? 1 : 2);
                for (int h = 0; h < hits; h++)
                    for (int j = 0; j < quarter / hits; j++)
                    {
                        int idx = b * quarter + h * quarter / hits + j;
                        if (idx >= n) break;
                        float t = j / (float)Rate;
                        // The first hit in each step is louder than the following ones. The noise
                        // decays with a rate of 40 per second.
                        d[idx] += (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-t * 40f) * (h == 0 ? 0.3f : 0.18f);
                    }
            }
            // Melody and percussion are added together, so the sum is clamped afterwards.
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(d[i], -1f, 1f);
            march = AudioClip.Create("t6b_march", n, 1, Rate, false);
            march.SetData(d, 0);
            return march;
        }

        /// <summary>Strike a row of bells one after another without any scene setup:
        /// quick fire-and-forget 2D sources.</summary>
        public static void PlayRow(int[] row, float volume)
        {
            for (int i = 0; i < row.Length; i++)
            {
                // Each bell gets its own source, made spatial by PlayAt and then switched to 2D.
                // Each one starts 0.16 s after the previous one.
                var src = PlayAt(Bell(row[i]), Vector3.zero, volume, 50f);
                src.spatialBlend = 0f;
                src.PlayDelayed(i * 0.16f);
            }
        }

        /// <summary>Transient positional sound, self-destructing unless looped.</summary>
        public static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume,
                                         float maxDist = 60f, bool loop = false, Transform parent = null)
        {
            var go = new GameObject("T6B_Sfx");
            go.transform.position = pos;
            if (parent) go.transform.SetParent(parent, true);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 5f;
            src.maxDistance = maxDist;
            src.loop = loop;
            src.Play();
            // The destroy timer counts from creation, at the clip length plus a 1.5 s margin.
            // Looped sources stay until the caller removes them.
            if (!loop) Object.Destroy(go, clip.length + 1.5f);
            return src;
        }
    }
}
