using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b BRACE FOR IMPACT: the bridge's storm shield panel (a blocking collider with glowing
    /// panes). When the rods objective completes the panel flickers out with a zap, goes dark and
    /// stops blocking.
    /// </summary>
    public class StormShield : MonoBehaviour
    {
        public Objective rodsObjective;
        public Collider blocker;
        public Renderer[] panes;
        public Light glow;
        public TextMesh sign;

        private bool down;
        /// <summary>
        /// Below zero the shield is still up. From zero it counts seconds into the flicker-out.
        /// </summary>
        private float dying = -1f;
        private AudioSource humSrc;

        private void Start()
        {
            // looping shield hum
            humSrc = StormSynth.PlayAt(StormSynth.Hum(), transform.position + Vector3.up * 1.5f, 0.35f, 14f, true, transform);
        }

        private void Update()
        {
            if (down) return;
            if (dying < 0f)
            {
                if (glow) glow.intensity = 3f + Mathf.PerlinNoise(Time.time * 10f, 0.5f) * 2f;
                // Setting dying to 0 leaves this branch, so the zap plays once.
                if (rodsObjective && rodsObjective.Completed) { dying = 0f; StormSynth.PlayAt(StormSynth.Zap(),
                    transform.position + Vector3.up, 1f, 30f); }
                return;
            }
            dying += Time.deltaTime;
            // 13 flicker cycles per second, with the panes lit for 55% of each.
            bool flick = Mathf.Repeat(dying * 13f, 1f) > 0.45f;
            if (panes != null) foreach (var p in panes) if (p) p.enabled = flick && dying < 1.2f;
            // After 1.2 s everything goes dark for good. down stops all further updates.
            if (dying >= 1.2f)
            {
                down = true;
                if (blocker) blocker.enabled = false;
                if (panes != null) foreach (var p in panes) if (p) p.enabled = false;
                if (glow) glow.enabled = false;
                if (sign) sign.text = "BRIDGE\nSHIELD OFFLINE";
                // The hum loops, so PlayAt never schedules its removal. It has to be destroyed
                // here.
                if (humSrc) Destroy(humSrc.gameObject);
            }
        }
    }
}
