/*
 * Covers the volcano mission's presentation and its crystal objective. VolcanoSynth builds mono
 * clips at 22050 Hz from fixed formulas and fixed noise seeds, caches each clip in a static field
 * on first request, and plays it through a temporary 3D AudioSource. TextureScroll churns lava
 * materials. TowerAlarm and VeinHarvestObjective react to objectives. VolcanoBackdrop runs a fixed
 * eruption cycle off level time. VolcanoHazardFx mirrors a HazardZone's cycle in lights, scales
 * and sounds by recomputing the cycle position itself from the zone's timings.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Volcano
{
    // Procedural volcano audio. Every clip is synthesized once, cached,
    // and played through PlayAt().
    public static class VolcanoSynth
    {
        /// <summary>
        /// Every clip length is Rate times seconds, e.g. 1.1 s gives 24255 samples.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// One cache slot per chime step; the array length sets Chime's clamp range of 0 to 7.
        /// </summary>
        static readonly AudioClip[] chimes = new AudioClip[8];
        static AudioClip chord, boom, whistle, siren, sizzle, hiss;

        /// <summary>
        /// Wraps the samples as a one-channel, non-streamed clip, so it lasts d.Length / Rate
        /// seconds.
        /// </summary>
        static AudioClip Make(string name, float[] d)
        {
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }
        /// <summary>
        /// Xorshift step on the caller's seed, mapped to -1..1; each clip starts from its own fixed
        /// seed, so its noise is identical every run.
        /// </summary>
        static float Noise(ref uint s) { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s / (float)uint.MaxValue) * 2 - 1; }

        // Glass chime, pitch per step.
        public static AudioClip Chime(int step)
        {
            // Out-of-range steps clamp instead of throwing, so -3 plays step 0 and 20 plays step
            // 7.
            step = Mathf.Clamp(step, 0, chimes.Length - 1);
            if (chimes[step]) return chimes[step];
            // Semitone offsets above 523.25 Hz; step 3 is 7 semitones, giving 523.25 * 2^(7/12),
            // about 784 Hz.
            int[] steps = { 0, 2, 4, 7, 9, 12, 14, 16 };
            float f = 523.25f * Mathf.Pow(2f, steps[step] / 12f);
            float len = 1.1f;
            int n = (int)(Rate * len);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Ramps up over the first 4 ms to avoid a click, then decays as e^(-4.2t), leaving
                // about 1.5% at 1 s.
                float env = Mathf.Exp(-t * 4.2f) * Mathf.Clamp01(t / 0.004f);
                // Two inharmonic partials at 2.76x and 5.4x die out faster than the fundamental.
                float v = Mathf.Sin(2 * Mathf.PI * f * t) + 0.45f * Mathf.Sin(2 * Mathf.PI * f * 2.76f * t) * Mathf.Exp(-t * 6f)
                    + 0.25f * Mathf.Sin(2 * Mathf.PI * f * 5.4f * t) * Mathf.Exp(-t * 10f);
                d[i] = v * 0.32f * env;
            }
            return chimes[step] = Make("v14b_chime" + step, d);
        }

        // Chord: C5 E5 G5 C6 E6, long bell decay with a shimmer on the attack.
        public static AudioClip Chord()
        {
            if (chord) return chord;
            int n = (int)(Rate * 2.2f);
            var d = new float[n];
            float[] fs = { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f };
            uint rng = 77;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 1.6f) * Mathf.Clamp01(t / 0.01f);
                float v = 0;
                for (int k = 0; k < fs.Length; k++)
                    v += Mathf.Sin(2 * Mathf.PI * fs[k] * (1 + 0.002f * k) * t) * (1 - k * 0.12f);
                // The noise decays as e^(-9t), so it only colours the first few tenths of a
                // second.
                float shimmer = Noise(ref rng) * Mathf.Exp(-t * 9f) * 0.6f;
                d[i] = Mathf.Clamp((v * 0.12f + shimmer) * env, -1, 1);
            }
            return chord = Make("v14b_chord", d);
        }

        // Eruption: sub rumble + brown-noise burst.
        public static AudioClip Boom()
        {
            if (boom) return boom;
            int n = (int)(Rate * 2.6f);
            var d = new float[n];
            uint rng = 1234;
            float b = 0, lp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 1.8f) * Mathf.Clamp01(t / 0.010f);
                // Two one-pole low-pass stages darken white noise into a rumble; the 9x gain below
                // restores the level the filtering removes.
                b += (Noise(ref rng) - b) * 0.03f;
                lp += (b - lp) * 0.05f;
                // Sine whose frequency term is 48 - 12t Hz, and which decays faster than the
                // noise.
                float sub = Mathf.Sin(2 * Mathf.PI * (48f - t * 12f) * t) * Mathf.Exp(-t * 3.5f);
                d[i] = Mathf.Clamp((lp * 9f + sub * 0.8f) * env, -1, 1);
            }
            return boom = Make("v14b_boom", d);
        }

        // Incoming bomb: falling pitch sweep, then a short thud.
        public static AudioClip Whistle()
        {
            if (whistle) return whistle;
            float len = 1.6f;
            int n = (int)(Rate * len);
            var d = new float[n];
            uint rng = 99;
            float ph = 0, doppler = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The first 1.3 s of the 1.6 s clip is the sweep; the remaining 0.3 s is the thud.
                float sweepT = t / 1.30f;
                if (sweepT < 1)
                {
                    // Glides linearly from 1400 Hz to 380 Hz. Phase is accumulated per sample, so
                    // the glide has no jumps. The fade-in reaches full level after a third of the
                    // sweep.
                    float f = Mathf.Lerp(1400f, 380f, sweepT);
                    ph += f / Rate;
                    d[i] = Mathf.Sin(2 * Mathf.PI * ph) * 0.18f * Mathf.Clamp01(sweepT * 3);
                }
                else
                {
                    float dt = t - 1.30f;
                    // Smoothed noise plus a 70 Hz sine, decaying from the moment the sweep ends.
                    doppler += (Noise(ref rng) - doppler) * 0.2f;
                    d[i] = (doppler * 2.2f + Mathf.Sin(2 * Mathf.PI * 70f * dt) * 0.7f) * Mathf.Exp(-dt * 12f);
                }
            }
            return whistle = Make("v14b_whistle", d);
        }

        // Alarm siren: slow pitch sweep, clean loop.
        public static AudioClip Siren()
        {
            if (siren) return siren;
            float len = 3.0f;
            int n = (int)(Rate * len);
            var d = new float[n];
            float ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Works out to 660 + 140 * sin(...). The -π/2 offset makes it start at 520 Hz,
                // peak at 800 Hz at 1.5 s and return to 520 Hz at 3 s, so the loop has no pitch
                // jump.
                float f = 520f + 280f * Mathf.Sin(2 * Mathf.PI * t / len - Mathf.PI / 2) * 0.5f + 140f;
                ph += f / Rate;
                float v = Mathf.Sin(2 * Mathf.PI * ph) * 0.6f + Mathf.Sin(2 * Mathf.PI * ph * 2) * 0.2f;
                d[i] = v * 0.35f;
            }
            return siren = Make("v14b_siren", d);
        }

        // Quenching sizzle: pink noise with a crack.
        public static AudioClip Sizzle()
        {
            if (sizzle) return sizzle;
            int n = (int)(Rate * 1.4f);
            var d = new float[n];
            uint rng = 4321;
            float pink = 0, prev = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = Noise(ref rng);
                // Leaky difference of successive noise samples filters the noise before mixing.
                pink = 0.92f * (pink + w - prev); prev = w;
                // A second draw above 0.985 adds a spike, about 0.75% of samples or roughly 230
                // clicks over 1.4 s.
                float crackle = Noise(ref rng) > 0.985f ? 0.8f : 0;
                // Fades in over 50 ms and out over the last 0.3 s, reaching zero exactly at the
                // clip's end.
                float env = Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((1.4f - t) / 0.3f);
                d[i] = (pink * 0.22f + crackle * 0.4f) * env;
            }
            return sizzle = Make("v14b_sizzle", d);
        }

        // Vent hiss: filtered noise over a low hum.
        public static AudioClip Hiss()
        {
            if (hiss) return hiss;
            int n = (int)(Rate * 2.2f);
            var d = new float[n];
            uint rng = 555;
            float lp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Light smoothing (0.35) keeps most of the noise's brightness, unlike Boom's heavy
                // filtering.
                lp += (Noise(ref rng) - lp) * 0.35f;
                float env = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((2.2f - t) / 0.6f);
                d[i] = (lp * 0.55f + Mathf.Sin(2 * Mathf.PI * 60f * t) * 0.15f) * env;
            }
            return hiss = Make("v14b_hiss", d);
        }

        /// <summary>
        /// Spawns a fresh GameObject with a fully 3D source at pos; with a parent, the world
        /// position is kept. Returns null for a missing clip. One-shot sources destroy themselves
        /// 0.2 s after the clip ends. Looping ones stay, and the caller must destroy the returned
        /// source's GameObject, as TowerAlarm does.
        /// </summary>
        public static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDist = 60f, bool loop = false, Transform parent = null)
        {
            if (!clip) return null;
            var go = new GameObject("V14B_Sfx");
            go.transform.position = pos;
            if (parent) go.transform.SetParent(parent, true);
            var a = go.AddComponent<AudioSource>();
            a.clip = clip; a.volume = volume; a.spatialBlend = 1f;
            // Linear rolloff: full volume within 4 m, fading to silence at maxDist.
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 4f; a.maxDistance = maxDist;
            a.loop = loop; a.Play();
            if (!loop) Object.Destroy(go, clip.length + 0.2f);
            return a;
        }
    }

    // Emissive texture lava. Scrolls the texture offset with wrapping, so
    // the lava slowly churns, with an optional emission pulse.
    public class TextureScroll : MonoBehaviour
    {
        public Vector2 speed = new Vector2(0f, 0.05f);
        [Tooltip("Optional brightness pulse of the emission (0 = none)")]
        public float pulse = 0;

        /// <summary>
        /// Renderer.material gives this component its own material instance, which OnDestroy
        /// releases.
        /// </summary>
        Material m;
        Vector2 offset;
        /// <summary>
        /// Read once in Start; the pulse scales this stored value, so frames never compound the
        /// change.
        /// </summary>
        Color baseEmission;

        void Start()
        {
            var r = GetComponent<Renderer>();
            // Without a renderer the component turns itself off and Update never runs.
            if (!r) { enabled = false; return; }
            m = r.material;
            if (m.HasProperty("_EmissionColor"))
                baseEmission = m.GetColor("_EmissionColor");
        }

        void Update()
        {
            if (!m) return;
            offset += speed * Time.deltaTime;
            // Wrapping keeps the offset within 0..1; on a repeating texture, 1.2 looks the same as
            // 0.2.
            offset.x = Mathf.Repeat(offset.x, 1f);
            offset.y = Mathf.Repeat(offset.y, 1f);
            // Sets the _BaseMap offset when the shader has that property, and the main texture
            // offset in every case.
            if (m.HasProperty("_BaseMap")) m.SetTextureOffset("_BaseMap", offset);
            m.mainTextureOffset = offset;
            // Emission swings between (1 - pulse) and (1 + pulse) times the base, e.g. 0.7x to
            // 1.3x for pulse 0.3. The x-position term puts pieces at different spots out of step.
            if (pulse > 0 && m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", baseEmission * (1f + pulse * Mathf.Sin(Time.time * 1.3f + transform.position.x * 0.1f)));
        }

        void OnDestroy()
        {
            if (m) Destroy(m);
        }
    }

    /// <summary>
    /// On the first frame its objective reads completed, sounds a looping siren, switches on
    /// flashing lights, spins the beacon and tells panickers to shout. After sirenSeconds the siren
    /// is removed while the lights keep going.
    /// </summary>
    public class TowerAlarm : MonoBehaviour
    {
        public Objective objective;
        public Transform beacon;
        public Light[] lights;
        public TextMesh board;
        public NPCBrain[] panickers;
        [Tooltip("The siren wails this long, then the lights keep flashing quietly")]
        public float sirenSeconds = 24f;

        /// <summary>
        /// Set by Trigger and never cleared, so the alarm fires once per component lifetime.
        /// </summary>
        bool on;
        float onAt;
        AudioSource siren;

        void Start()
        {
            // Lights start dark; only Trigger enables them.
            if (lights != null) foreach (var l in lights) if (l) l.enabled = false;
        }

        void Update()
        {
            if (!on && objective && objective.Completed) Trigger();
            if (!on) return;
            // PlayAt never removes looping sources, so this destroys the siren after sirenSeconds;
            // nulling the field stops the check from repeating.
            if (siren && Time.time - onAt > sirenSeconds) { Destroy(siren.gameObject); siren = null; }
            if (beacon) beacon.Rotate(0f, 400f * Time.deltaTime, 0f, Space.Self);
            if (lights != null)
                for (int i = 0; i < lights.Length; i++)
                    if (lights[i])
                        lights[i].intensity = 6f * Mathf.Max(0f, Mathf.Sin(Time.time * 8f + i));
        }

        void Trigger()
        {
            on = true;
            onAt = Time.time;
            if (lights != null) foreach (var l in lights) if (l) l.enabled = true;
            // Parented to the tower with world position kept, so the siren moves with it.
            siren = VolcanoSynth.PlayAt(VolcanoSynth.Siren(), transform.position + Vector3.up * 18f, 0.7f, 120f, true, transform);
            if (board) board.text = "!! ERUPTION ALERT !!\nEVACUATE TO LANDING PAD";

            // The scripted panic: each active, non-hypnotized NPC shouts a line.
            if (Net.Net.IsServer && panickers != null)
            {
                var lines = new[]
                {
                    "ERUPTION?! Not on my shift!", "Everybody to the landing pad!",
                    "I KNEW that volcano looked shifty!", "Save the crystals! No - save ME!",
                };
                // Lines are dealt out in order and wrap with i % 4, so the fifth panicker repeats
                // the first line.
                for (int i = 0; i < panickers.Length; i++)
                    if (panickers[i] && panickers[i].isActiveAndEnabled && !panickers[i].IsHypnotized)
                        panickers[i].Say(lines[i % lines.Length], 3.5f);
            }
        }

        void OnDestroy()
        {
            // Removes the looping siren if the alarm is destroyed before sirenSeconds have passed.
            if (siren) Destroy(siren.gameObject);
        }
    }

    // Volcano backdrop, purely decorative: once per period the fountain and
    // smoke burst, a distant boom plays, the controller rumbles and the
    // crater light flares up.
    public class VolcanoBackdrop : MonoBehaviour
    {
        public float period = 19f;
        public float flashSeconds = 3.5f;
        public Light craterLight;
        public ParticleSystem fountain;
        public ParticleSystem smoke;

        /// <summary>
        /// Fallback when no crater light is assigned; Start replaces it with the light's own
        /// intensity.
        /// </summary>
        float baseIntensity = 8f;
        /// <summary>
        /// -1 makes the first Update register as a new cycle.
        /// </summary>
        int lastCycle = -1;

        void Start()
        {
            if (craterLight) baseIntensity = craterLight.intensity;
        }

        void Update()
        {
            // The 4 s shift brings the first eruption to timeSinceLevelLoad = period - 4, which is
            // 15 s with the defaults.
            float t = Time.timeSinceLevelLoad + 4f;
            int cycle = Mathf.FloorToInt(t / period);
            float phase = t - cycle * period;
            if (cycle != lastCycle)
            {
                lastCycle = cycle;
                // The very first Update always changes cycle; this check keeps a burst from
                // playing as the level loads.
                if (Time.timeSinceLevelLoad > 1f)
                {
                    if (fountain) fountain.Emit(120);
                    if (smoke) smoke.Emit(25);
                    var cam = Camera.main;
                    // Places the boom 30 m from the camera toward the volcano, so it stays within
                    // the 80 m range at any distance. Without a main camera it plays at the
                    // volcano.
                    var src = cam ? cam.transform.position + (transform.position - cam.transform.position).normalized * 30 : transform.position;
                    VolcanoSynth.PlayAt(VolcanoSynth.Boom(), src, 0.55f, 80f);
                    Rumble.Pulse(0.15f, 0.3f, 0.6f);
                }
            }
            if (craterLight)
            {
                float i = phase < flashSeconds
                    ? Mathf.Lerp(3.2f, 1f, phase / flashSeconds) : 1f;
                craterLight.intensity = baseIntensity * i * (0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 2f, 0.3f));
            }
        }
    }

    // Look and sound of one volcanic hazard, driven by its HazardZone's
    // cycle: a vent's fire column, a falling lava bomb, or a heat glow.
    public class VolcanoHazardFx : MonoBehaviour
    {
        public enum Kind { Vent, Bomb, Heat }

        public Kind kind;
        public HazardZone zone;
        [Tooltip("Vent: fire column scaled up while active")]
        public Transform column;
        [Tooltip("Bomb: the rock that falls during the warning")]
        public Transform bomb;
        public float bombDropHeight = 38f;
        public Vector3 bombDrift = new Vector3(6f, 0f, 3f);
        [Tooltip("Flashes while active")]
        public Light activeLight;
        [Tooltip("Pulses during the warning")]
        public Light warnLight;
        [Tooltip("Warning marker, pulsed in size")]
        public Transform warnMarker;
        public ParticleSystem burst;

        /// <summary>
        /// Defaults for missing lights; Start overwrites them with the editor intensities that the
        /// flicker scales.
        /// </summary>
        float activeBase = 6f;
        float warnBase = 3f;
        Vector3 markerScale = Vector3.one;
        Vector3 columnScale = Vector3.one;
        /// <summary>
        /// Previous frame's state, used to detect the frame the zone enters On.
        /// </summary>
        HazardZone.State last;
        /// <summary>
        /// True once the whistle has played in the current warning.
        /// </summary>
        bool whistled;

        void Start()
        {
            if (!zone) zone = GetComponent<HazardZone>();
            if (activeLight) activeBase = activeLight.intensity;
            if (warnLight) warnBase = warnLight.intensity;
            if (warnMarker) markerScale = warnMarker.localScale;
            if (column) columnScale = column.localScale;
        }

        /// <summary>
        /// Rebuilds the zone's cycle position from level time plus zone.phase, giving a value in
        /// 0..period. The ramps below treat On as the cycle's first onSeconds and Warning as its
        /// last warnSeconds.
        /// </summary>
        float Cycle(out float period)
        {
            period = zone.onSeconds + zone.offSeconds;
            // Written as !(period > 0) so a NaN period also returns 0.
            if (!(period > 0f)) return 0f;
            return Mathf.Repeat(Time.timeSinceLevelLoad + zone.phase, period);
        }

        bool PlayerNear(float r)
        {
            var p = PlayerController.Instance;
            // Compares squared distances; false when there is no player.
            return p && (p.transform.position - transform.position).sqrMagnitude < r * r;
        }

        void Update()
        {
            if (!zone) return;
            // A disabled zone counts as Off, so its effects switch off with it.
            var state = zone.isActiveAndEnabled ? zone.Current : HazardZone.State.Off;
            float cycle = Cycle(out float period);
            // Warning progress 0..1 across the last warnSeconds. With on 4, off 6 and warn 2, the
            // period is 10, and cycle 9 gives (9 - 8) / 2 = 0.5.
            float warnT = state == HazardZone.State.Warning && zone.warnSeconds > 0f
                ? Mathf.Clamp01((cycle - (period - zone.warnSeconds)) / zone.warnSeconds) : 0f;
            float onT = state == HazardZone.State.On && zone.onSeconds > 0f
                ? Mathf.Clamp01(cycle / zone.onSeconds) : 0f;

            if (state == HazardZone.State.Warning && kind != Kind.Heat)
            {
                var p = PlayerController.Instance;
                // Warns only a player inside the zone, tested 0.3 m above the feet, on every
                // Warning frame; heat zones never warn.
                if (p && zone.Contains(p.transform.position + Vector3.up * 0.3f))
                    HealthHUD.Warn(kind == Kind.Bomb ? "LAVA BOMB INCOMING - MOVE!" : "VENT ABOUT TO ERUPT - MOVE!");
            }

            if (warnLight)
            {
                warnLight.enabled = state == HazardZone.State.Warning;
                // Flickers between 0.2x and 1.0x of the base intensity.
                warnLight.intensity = warnBase * (0.6f + 0.4f * Mathf.Sin(Time.time * 18f));
            }
            if (warnMarker)
            {
                float s = state == HazardZone.State.Warning
                    ? 0.85f + 0.25f * warnT + 0.08f * Mathf.Sin(Time.time * 20f) : 1f;
                warnMarker.localScale = new Vector3(markerScale.x * s, markerScale.y, markerScale.z * s);
            }
            if (activeLight)
            {
                activeLight.enabled = state == HazardZone.State.On;
                activeLight.intensity = activeBase * (0.75f + 0.35f * Mathf.PerlinNoise(Time.time * 9f, transform.position.x));
            }

            switch (kind)
            {
                case Kind.Vent:
                    if (column)
                    {
                        // Height reaches full within the first sixth of On and falls to 0.2 by its
                        // end. For example, onT 0.1 gives 0.6 and onT 0.9 gives 0.7.
                        float h = state == HazardZone.State.On
                            ? Mathf.Clamp01(onT * 6f) * Mathf.Clamp01((1f - onT) * 5f + 0.2f) : 0f;
                        float w = 0.9f + 0.15f * Mathf.PerlinNoise(Time.time * 7f, transform.position.z);
                        // Y scale stays above zero; below 1% height the column is hidden anyway.
                        column.localScale = new Vector3(columnScale.x * w, columnScale.y * Mathf.Max(0.001f, h), columnScale.z * w);
                        column.gameObject.SetActive(h > 0.01f);
                    }
                    // Fires only on the frame the zone enters On, and only with the player within
                    // 40 m.
                    if (state == HazardZone.State.On && last != HazardZone.State.On && PlayerNear(40f))
                    {
                        VolcanoSynth.PlayAt(VolcanoSynth.Hiss(), transform.position + Vector3.up, 0.8f, 40f);
                        if (burst) burst.Emit(30);
                    }
                    break;

                case Kind.Bomb:
                    if (bomb)
                    {
                        // The rock is visible during Warning and the first half of On.
                        bool show = state == HazardZone.State.Warning || (state == HazardZone.State.On && onT < 0.5f);
                        if (bomb.gameObject.activeSelf != show) bomb.gameObject.SetActive(show);
                        if (state == HazardZone.State.Warning)
                        {
                            // Squared progress makes the fall slow at first and fast at the end.
                            // It runs from bombDropHeight + 0.4 up, offset by bombDrift, down to
                            // 0.4 m above the zone centre.
                            float fall = warnT * warnT;
                            bomb.position = transform.position + bombDrift * (1f - fall)
                                + Vector3.up * (0.4f + bombDropHeight * (1f - fall));
                            bomb.Rotate(240f * Time.deltaTime, 120f * Time.deltaTime, 0f, Space.Self);
                            // (1 - warnT) * warnSeconds is the time left in the warning. The
                            // whistle starts with 1.3 s remaining, the length of Whistle's sweep,
                            // so its thud arrives as the warning ends.
                            if (!whistled && (1f - warnT) * zone.warnSeconds <= 1.3f && PlayerNear(55f))
                            {
                                whistled = true;
                                VolcanoSynth.PlayAt(VolcanoSynth.Whistle(), transform.position + Vector3.up * 2f, 0.7f, 55f);
                            }
                        }
                        else if (state == HazardZone.State.On)
                        {
                            // During On the rock rests 0.3 m above the zone until it hides at onT
                            // 0.5.
                            bomb.position = transform.position + Vector3.up * 0.3f;
                        }
                    }
                    // Re-arms the whistle for the next warning.
                    if (state != HazardZone.State.Warning) whistled = false;
                    if (state == HazardZone.State.On && last != HazardZone.State.On && burst) burst.Emit(40);
                    break;

                case Kind.Heat:
                    // Heat zones keep the active light on in every state, overriding the On-only
                    // switch above.
                    if (activeLight) activeLight.enabled = true;
                    break;
            }
            last = state;
        }
    }

    // The crystal vein objective: one pry per crystal shard.
    public class VeinHarvestObjective : Objective
    {
        public List<Collectible> shards = new List<Collectible>();
        public List<Light> veinLights = new List<Light>();
        /// <summary>
        /// Indices already counted; the set makes each shard count once although every frame
        /// rechecks all of them.
        /// </summary>
        readonly HashSet<int> taken = new HashSet<int>();
        public int Done => taken.Count;

        void Update()
        {
            for (int i = 0; i < shards.Count; i++)
            {
                if (taken.Contains(i) || !shards[i] || !shards[i].IsCollected) continue;
                taken.Add(i);
                // The matching light, if there is one, drops to 15% of its current intensity; the
                // two lists may differ in length.
                if (i < veinLights.Count && veinLights[i]) veinLights[i].intensity *= 0.15f;
                // Progress toasts come only from the server and skip the final shard, which gets
                // the completion message instead.
                if (Net.Net.IsServer && !Completed && taken.Count < shards.Count)
                    Toasts.All($"Crystal shard pried loose! ({taken.Count}/{shards.Count})");
            }
            // Only the server completes the objective, and an empty shard list never completes.
            if (Net.Net.IsServer && !Completed && shards.Count > 0 && taken.Count >= shards.Count)
            {
                Toasts.All("The mine's best crystals are on their way to the mothership.");
                Complete();
            }
        }

        /// <summary>
        /// Until completion, appends the count, e.g. "(2/5)".
        /// </summary>
        public override string DisplayText => Completed ? description : $"{description} ({taken.Count}/{shards.Count})";
    }
}
