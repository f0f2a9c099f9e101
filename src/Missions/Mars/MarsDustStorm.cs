using UnityEngine;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Missions.Planets;
using AlienGame.Player;
using AlienGame.UI;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Recurring dust storm: for <see cref="onSeconds"/> out of every <see cref="onSeconds"/> + <see cref="offSeconds"/> the sky blows out
    /// (with a warning phase and siren before it), the fog turns rust-red, sand particles follow the local player, the wind swells,
    /// and the local player takes <see cref="damagePerSecond"/> while outside every shelter volume.
    /// </summary>
    public class MarsDustStorm : MonoBehaviour
    {
        /// <summary>
        /// Defaults give a 64 s cycle: storm from 0 to 14 s, clear from 14 to 56 s, warning from 56
        /// to 64 s.
        /// </summary>
        public float onSeconds = 14, offSeconds = 50, warnSeconds = 8;
        /// <summary>
        /// Phase shifts the cycle. With phase 50 the level opens clear, the warning starts at 6 s
        /// and the storm at 14 s.
        /// </summary>
        public float phase;
        [Tooltip("Volumes that count as indoors (domes, garage, airlock, storm shelters)")]
        public Collider[] shelters;
        public float damagePerSecond = 6;
        public Color stormFog = new Color(0.62f, 0.30f, 0.16f);
        public float stormFogEnd = 38f;
        [Tooltip("Storm particles that follow the local player")]
        public ParticleSystem sand;
        public GameObject[] activeVisuals;
        public GameObject[] warnVisuals;

        public HazardZone.State Current
        {
            get
            {
                float period = onSeconds + offSeconds;
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);
                if (t < onSeconds) return HazardZone.State.On;
                if (t > period - warnSeconds) return HazardZone.State.Warning;
                return HazardZone.State.Off;
            }
        }

        /// <summary>
        /// With the defaults at cycle time 60 s this returns 4.
        /// </summary>
        public float SecondsToStorm
        {
            get
            {
                float period = onSeconds + offSeconds;
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);
                // during the storm there's nothing to count down; otherwise the rest of the period until the next one
                return t < onSeconds ? 0 : period - t;
            }
        }

        Color baseFog; float baseFogStart, baseFogEnd;
        /// <summary>
        /// k is the visual thickness, hurt is the time left until the next damage tick, and sirenAt
        /// is the time of the next warning beep.
        /// </summary>
        float k, hurt, sirenAt;
        AudioSource wind;
        Image tint;

        /// <summary>
        /// 0..1: how thick the storm looks right now.
        /// </summary>
        public float Intensity => k;

        void Start()
        {
            // remember the scene's fog so the storm blends from it and OnDestroy can restore it
            baseFog = RenderSettings.fogColor; baseFogStart = RenderSettings.fogStartDistance; baseFogEnd = RenderSettings.fogEndDistance;
            // The wind starts silent and non-positional. Update drives its volume from k.
            wind = MarsAudio.Loop(MarsAudio.Wind(), transform, 0f, false);
            var cv = UIFactory.CreateCanvas("StormVeil", 4, transform);
            tint = UIFactory.Image("Veil", cv.transform, new Color(0.72f, 0.36f, 0.18f, 0f));
            UIFactory.Stretch(tint.rectTransform, 0);
            // The full-screen veil must not catch clicks meant for UI underneath it.
            tint.raycastTarget = false;
        }

        /// <summary>
        /// The scene's fog comes back when the storm object goes away.
        /// </summary>
        void OnDestroy() { RenderSettings.fogColor = baseFog; RenderSettings.fogStartDistance = baseFogStart; RenderSettings.fogEndDistance = baseFogEnd; }

        /// <summary>
        /// Is this world point inside any of our enabled exclusion zones?
        /// </summary>
        public bool Sheltered(Vector3 p)
        {
            if (shelters == null) return false;
            foreach (var c in shelters)
            {
                // inside (or within 2cm of) the volume
                if (c && c.enabled && (c.ClosestPoint(p) - p).sqrMagnitude < 0.0004f) return true;
            }
            return false;
        }

        void Update()
        {
            var s = Current;
            bool on = s == HazardZone.State.On;
            if (activeVisuals != null)
                foreach (var g in activeVisuals) if (g && g.activeSelf != on) g.SetActive(on);
            if (warnVisuals != null)
                foreach (var g in warnVisuals) if (g && g.activeSelf != (s == HazardZone.State.Warning)) g.SetActive(s == HazardZone.State.Warning);

            // k reaches full storm in 2.5 s and takes 4 s to clear.
            k = Mathf.MoveTowards(k, on ? 1f : 0f, Time.deltaTime / (on ? 2.5f : 4f));
            RenderSettings.fogColor = Color.Lerp(baseFog, stormFog, k);
            // At full storm, fog starts 4 m from the camera.
            RenderSettings.fogStartDistance = Mathf.Lerp(baseFogStart, 4f, k);
            RenderSettings.fogEndDistance = Mathf.Lerp(baseFogEnd, stormFogEnd, k);
            // Wind never falls silent: 0.05 when clear, 0.6 at full storm.
            if (wind) wind.volume = 0.05f + k * 0.55f;
            if (tint)
            {
                // rolling pulse: storms breathe, and the veil is thinner when you're taking cover
                var p = PlayerController.Instance;
                // Shelter is tested 0.9 m above the player's pivot, not at the feet.
                bool under = p && Sheltered(p.transform.position + Vector3.up * 0.9f);
                // At full storm outside, alpha is 0.42 with a ±10% pulse; under cover it is 0.12.
                float a = k * (under ? 0.12f : 0.42f) * (0.9f + 0.1f * Mathf.Sin(Time.time * 7f));
                tint.color = new Color(0.72f, 0.36f, 0.18f, a);
            }

            var pc = PlayerController.Instance;
            if (sand)
            {
                if (pc) sand.transform.position = pc.transform.position + Vector3.up * 3f;
                var emission = sand.emission;
                // Up to 900 particles per second at full storm.
                emission.rateOverTime = k * 900;
            }

            if (s == HazardZone.State.Warning && Time.time >= sirenAt)
            {
                // One beep every 1.4 s through the warning phase.
                sirenAt = Time.time + 1.4f;
                AudioManager.PlayUI("alarm_beep", 0.35f);
            }

            // damage the local player (PlanetEnvironment's health takes precedence when there is one)
            var env = PlanetEnvironment.Instance;
            var h = env ? env.Health : (pc ? pc.GetComponent<PlayerHealth>() : null);
            // No warnings or damage while dead, or while the player lacks input focus.
            if (!pc || !h || h.Dead || !InputFocus.PlayerHasFocus) return;
            var m = MissionController.Instance;
            if (m && m.Ended) return;
            bool inside = Sheltered(pc.transform.position + Vector3.up * 0.9f);
            // The warning only counts down and never damages. It rounds up, so 3.2 s shows as 4s.
            if (s == HazardZone.State.Warning && !inside)
            {
                HealthHUD.Warn($"DUST STORM IN {Mathf.CeilToInt(SecondsToStorm)}s - TAKE SHELTER!");
                return;
            }
            // Resetting the timer means the first exposed frame of any new exposure hits at once.
            if (!on || inside) { hurt = 0; return; }

            HealthHUD.Warn("DUST STORM! GET UNDER COVER!");
            hurt -= Time.deltaTime;
            // Damage comes in half-second ticks. At 6 per second that is 3 every 0.5 s.
            if (hurt <= 0) { hurt = 0.5f; h.Damage(damagePerSecond * 0.5f); }
        }
    }
}
