using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// An enemy that isn't all there: in the light it's solid and takes full damage; out of it, only a share of the
    /// damage lands.
    /// "Solid" means in the light, or within a quarter second of having been in it.
    /// </summary>
    public class PhantomEnemy : DungeonEnemy, IDamageable
    {
        /// <summary>
        /// Example: a 40-point hit out of the light lands as 10 at the default 0.25.
        /// </summary>
        [Tooltip("Share of damage that lands while it's phased (out of the light)")]
        public float phasedFactor = 0.25f;

        public Color glow = new Color(0.35f, 1f, 0.8f);
        [Tooltip("Chest height (where the light check is made)")]
        public float chestHeight = 1.1f;

        private GhostLook look;
        private float solidUntil;

        /// <summary>
        /// Checks the light live as well as the grace window, so a hit in the same frame the enemy
        /// steps into light counts in full before LateUpdate refreshes the window.
        /// </summary>
        public bool Solid => Time.time < solidUntil || SpectralLight.Lit(transform.position + Vector3.up * chestHeight);

        /// <summary>
        /// This hides the base method rather than overriding it. Calls made through a DungeonEnemy
        /// reference reach the base unscaled.
        /// </summary>
        public new void TakeDamage(float amount) { base.TakeDamage(Solid ? amount : amount * phasedFactor); }

        private void LateUpdate()
        {
            // Built lazily on the first LateUpdate. It falls back to the root transform when there
            // is no "Visual" child.
            if (look == null)
            {
                Transform parts = transform.Find("Visual");
                look = new GhostLook(parts ? parts : transform, glow, 0.55f);
            }
            // Once dead, the look keeps whatever state it last had.
            if (Dead) return;
            // The 0.25 s grace keeps the enemy solid briefly after it leaves the light.
            if (SpectralLight.Lit(transform.position + Vector3.up * chestHeight)) solidUntil = Time.time + 0.25f;
            look.Set(Time.time < solidUntil);
        }
    }

    /// <summary>
    /// A portrait whose eyes follow the current camera, and which glows while that camera is near.
    /// </summary>
    public class PortraitEyes : MonoBehaviour
    {
        [Tooltip("How far a pupil may slide (local units of the pupil's parent)")]
        public float reach = 0.035f;
        public UnityEngine.Transform[] pupils;
        public float glowWithin = 5f;
        public Color glow = new Color(0.4f, 1f, 0.7f);

        private Vector3[] rest;
        private Renderer[] rends;
        private Material calm;
        private Material lit;
        private bool glowing;

        private void Awake()
        {
            // These arrays stay parallel to pupils. A null pupil leaves a zero rest and a null
            // renderer at its index.
            rest = new Vector3[pupils.Length];
            rends = new Renderer[pupils.Length];
            for (int i = 0; i < pupils.Length; i++)
            {
                if (pupils[i])
                {
                    rest[i] = pupils[i].localPosition;
                    rends[i] = pupils[i].GetComponent<Renderer>();
                }
            }
            // The first pupil's material is the calm look. If it is missing, calm stays null and
            // the glow swap never runs.
            calm = rends.Length > 0 && rends[0] ? rends[0].sharedMaterial : null;
            lit = MaterialLibrary.Toon(glow, 0f, glow * 2.5f);
        }

        private void LateUpdate()
        {
            PlayerController pc = PlayerController.Instance;
            Camera cam = pc ? pc.mainCamera : Camera.main;
            if (!cam) return;
            Vector3 look = cam.transform.position;
            for (int i = 0; i < pupils.Length; i++)
            {
                Transform p = pupils[i];
                if (!p || !p.parent) continue;
                Vector3 local = p.parent.InverseTransformPoint(look) - rest[i];
                // distant cameras must not aim the pupils far off-axis — compare directions
                Vector2 want = new Vector2(local.x, local.y);
                // Damps the aim by depth. A camera 10 units ahead divides the offset by 6, so an
                // offset of (2, 0) becomes 0.33. A camera behind the pupil is not damped.
                if (local.z > 0.01f) want /= Mathf.Max(1f, local.z * 0.6f);
                // Continuing the example, 0.33 × 0.05 ≈ 0.017, which is inside the 0.035 reach.
                want = Vector2.ClampMagnitude(want * 0.05f, reach);
                // The easing factor scales with frame time, at about 6 per second.
                p.localPosition = Vector3.Lerp(p.localPosition, rest[i] + new Vector3(want.x, want.y, 0f), Time.deltaTime * 6f);
            }

            // Compared squared, so the default 5 becomes 25.
            bool near = (cam.transform.position - transform.position).sqrMagnitude < glowWithin * glowWithin;
            if (near != glowing && calm)   // gated: don't swap every LateUpdate
            {
                glowing = near;
                foreach (Renderer r in rends) if (r) r.sharedMaterial = near ? lit : calm;
            }
        }
    }

    /// <summary>
    /// A séance table: the planchette jitters around on its own. Once all candles are lit the table rises, the
    /// crystal pulses and lights up, a sound plays once and the message is shown.
    /// </summary>
    public class SeanceTable : MonoBehaviour
    {
        public LampSwitch[] candles;
        public Transform planchette;
        public Transform tableTop;
        public Renderer crystal;
        public Light crystalLight;
        public string message = "The spirits whisper: \"The Admiral fears the light... only his true self casts a shadow.\"";

        private Vector3 planchetteRest, topRest;
        private bool spoken;
        private float rise;

        private void Awake()
        {
            if (planchette) planchetteRest = planchette.localPosition;
            if (tableTop) topRest = tableTop.localPosition;
            if (crystalLight) crystalLight.enabled = false;
        }

        private void Update()
        {
            int lit = 0;
            foreach (LampSwitch c in candles) if (c && c.Done) lit++;
            // An empty candle list never counts as done. The result is recomputed every frame, so
            // unlighting a candle stops the rise and bob, while spoken still blocks a repeat sound
            // and message.
            bool said = candles.Length > 0 && lit == candles.Length;

            float t = Time.timeSinceLevelLoad;
            if (planchette)
            {   // the planchette scoots around on its own — slowly before the candles are lit, faster after
                float amp = said ? 0.32f : 0.18f, freq = said ? 2.4f : 0.6f;
                planchette.localPosition = planchetteRest + new Vector3(Mathf.Sin(t * freq) * amp, 0f, Mathf.Sin(t * freq * 1.7f) * amp * 0.6f);
                planchette.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * freq * 0.8f) * 50f, 0f);
            }
            if (said)
            {
                // Reaches full rise 2 s after the last candle is lit.
                rise = Mathf.MoveTowards(rise, 1f, Time.deltaTime * 0.5f);
                // At full rise the top sits 0.35 higher and bobs ±0.04. The bob grows with rise.
                if (tableTop) tableTop.localPosition = topRest + Vector3.up * (rise * 0.35f + Mathf.Sin(t * 2f) * 0.04f * rise);
                if (crystal) crystal.transform.localScale = Vector3.one * (0.42f + Mathf.Sin(t * 5f) * 0.03f);
                if (crystalLight) { crystalLight.enabled = true; crystalLight.intensity = 2.5f + Mathf.Sin(t * 7f) * 0.8f; }
                if (!spoken)
                {
                    spoken = true;
                    if (crystal) crystal.sharedMaterial = MaterialLibrary.Toon(new Color(0.5f, 1f, 0.8f), 0f, new Color(1f, 2.5f, 1.8f));
                    AudioManager.PlayLocal("hypno_done", transform.position, 0.8f, 30f);
                    PlayerHUD.Instance?.ShowToast(message);
                }
            }
        }
    }
}
