using System.Collections.Generic;
using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Stealth
{
    /// <summary>
    /// How visible an alien is. Being in the light makes you visible; the shadows
    /// let you hide. Cloak makes you very hard to see. Crouching reduces it a bit.
    /// </summary>
    public class StealthTarget : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever target has a PlayerController, with the last Awake winning. It is
        /// cleared only by that same target's OnDestroy.
        /// </summary>
        public static StealthTarget Player { get; private set; }
        public static readonly List<StealthTarget> All = new List<StealthTarget>();

        [Tooltip("Base visibility in total darkness (night missions ~0.35, daytime 1)")]
        public static float AmbientVisibility = 0.40f;

        public float Visibility { get; private set; } = 1f;
        public float LightLevel { get; private set; }

        PlayerController pc;
        Cloak cloak;
        float sampleTimer;

        // For remote-player proxies there's no local PlayerController/Cloak: the player's synced
        // Crouching/Cloaked/Visibility are read here instead.
        public Net.NetPlayer Remote { get; set; }
        bool Crouched => Remote ? Remote.Crouching.Value : (pc && pc.IsCrouching);

        // Crouched reads a lower body, so eye/chest points come down a bit too.
        public Vector3 HeadPoint => transform.position + Vector3.up * (Crouched ? 0.9f : 1.5f);
        public Vector3 ChestPoint => transform.position + Vector3.up * (Crouched ? 0.6f : 1.0f);

        void Awake()
        {
            pc = GetComponent<PlayerController>();
            cloak = GetComponent<Cloak>();
            if (pc) Player = this;
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);
        void OnDestroy() { if (Player == this) Player = null; }

        void Update()
        {
            if (Remote)
            {
                // Remote proxies take the synced value. Cloak caps it at 0.12, under the cameras'
                // 0.13 cutoff.
                Visibility = Remote.Cloaked.Value ? Mathf.Min(Remote.Visibility.Value, 0.12f) : Remote.Visibility.Value;
                return;
            }

            sampleTimer -= Time.deltaTime;
            if (sampleTimer <= 0f)
            {
                // Lights are sampled every 0.1 s rather than every frame, because each one may
                // raycast.
                sampleTimer = 0.1f;
                float lit = 0f;
                Vector3 cp = ChestPoint;
                foreach (var l in StealthLight.All) lit = Mathf.Max(lit, l.Illumination(cp));
                LightLevel = lit;
            }

            // A dark corner genuinely hides you.
            float vis = Mathf.Lerp(AmbientVisibility, 1f, LightLevel);
            if (pc && pc.IsCrouching) vis *= 0.6f;
            if (pc && pc.IsSprinting) vis = Mathf.Min(1f, vis * 1.3f);   // running = you're seen more easily
            if (cloak && cloak.IsActive)
                vis *= (pc && pc.HorizontalSpeed > 4f) ? 0.35f : 0.1f;   // cloaked + moving: still read as motion; cloaked + still: nearly gone
            Visibility = Mathf.Clamp01(vis);
        }

        /// <summary>Closest active target to a point, or null.</summary>
        public static StealthTarget Nearest(Vector3 p)
        {
            StealthTarget best = null;
            float bestSqr = float.MaxValue;
            foreach (var t in All)
            {
                if (!t || !t.isActiveAndEnabled) continue;
                // Comparing squared distances gives the same order without a square root.
                float d = (t.transform.position - p).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = t; }
            }
            return best;
        }
    }
}
