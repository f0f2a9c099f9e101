using AlienGame.Core;
using AlienGame.Missions.Planets;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>
    /// The surface of Europa is below freezing: standing out in the open slowly kills you unless you're near a
    /// heat lamp. Purely local, so there is nothing to sync. The rule sits on one gameplay object and reads the
    /// volumes, so the designer can resize the cold surface and the warm zones without touching this script.
    /// </summary>
    public class EuropaColdExposure : MonoBehaviour
    {
        public string label = "FREEZING! Stand under a heat lamp";
        public float damagePerSecond = 2.5f;
        [Tooltip("Seconds outside before the cold starts to bite")] public float graceSeconds = 3f;
        [Tooltip("Only this volume is cold (the surface); the under-ice tunnel is heated")]
        public Bounds coldArea = new Bounds(Vector3.up * 10f, new Vector3(400f, 30f, 400f));
        [Tooltip("Heat lamps: xyz = centre, w = radius")] public Vector4[] warmSpheres = new Vector4[0];
        [Tooltip("Heated interiors")] public Bounds[] warmBoxes = new Bounds[0];

        float outside;
        float tick;

        public bool IsWarm(Vector3 p)
        {
            foreach (var s in warmSpheres)
            {
                var d = p - (Vector3)s;
                // Height counts at half, so a lamp reaches twice as far vertically. With w = 4, a
                // point 8 m overhead still counts as warm.
                d.y *= 0.5f;
                if (d.sqrMagnitude <= s.w * s.w) return true;
            }
            foreach (var b in warmBoxes) if (b.Contains(p)) return true;
            return false;
        }

        public bool IsCold(Vector3 p) => coldArea.Contains(p) && !IsWarm(p);

        void Update()
        {
            var pc = PlayerController.Instance;
            var env = PlanetEnvironment.Instance;
            var h = env ? env.Health : null;
            // No player, knocked out, or another UI in focus resets the grace timer.
            if (!pc || !h || h.Dead || !InputFocus.PlayerHasFocus) { outside = 0f; return; }
            var m = MissionController.Instance;
            if (m && m.Ended) return;

            // Sampled 1 m above the feet.
            var p = pc.transform.position + Vector3.up;
            if (!IsCold(p)) { outside = 0f; return; }
            outside += Time.deltaTime;
            if (outside < graceSeconds) return;

            // Called every frame while freezing, because each warning expires after 0.4 s.
            HealthHUD.Warn(label);
            tick -= Time.deltaTime;
            if (tick <= 0f)
            {
                // Damage lands in half-second ticks of half the per-second rate: at 2.5/s that is
                // 1.25 every 0.5 s. The first tick lands as the grace period ends.
                tick = 0.5f;
                h.Damage(damagePerSecond * 0.5f);
            }
        }
    }
}
