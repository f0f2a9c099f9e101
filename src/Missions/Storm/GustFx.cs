using AlienGame.Missions.Planets;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// Wind gust visuals for the s15b storm: streak particles while the gust blows, windsocks that
    /// swing with its strength along the push direction, HUD warnings for the local player standing
    /// in the zone, and a gust sound when it starts. Attach to the same object as a HazardZone.
    /// </summary>
    public class GustFx : MonoBehaviour
    {
        public HazardZone zone;
        public ParticleSystem streaks;
        public Transform[] socks;

        private HazardZone.State last;

        private void Start()
        {
            if (!zone) zone = GetComponent<HazardZone>();
        }

        private void Update()
        {
            if (!zone) return;
            // A disabled or inactive zone counts as Off, so the streaks stop, the socks droop and
            // no rising edge can fire while it is switched off.
            var s = zone.isActiveAndEnabled ? zone.Current : HazardZone.State.Off;

            // HUD warning for the local player standing in the gust
            var p = PlayerController.Instance;
            // Tests a point 0.8 m above the player's origin, and only while the zone is live.
            bool near = p && zone.isActiveAndEnabled && zone.Contains(p.transform.position + Vector3.up * 0.8f);
            if (near && s == HazardZone.State.Warning) HealthHUD.Warn("GUST INCOMING - HOLD ON!");
            else if (near && s == HazardZone.State.On) HealthHUD.Warn("WIND GUST!");

            if (streaks)
            {
                var em = streaks.emission;
                em.enabled = s == HazardZone.State.On;
            }

            if (socks != null)
            {
                // Sock pitch is Lerp(70, 4, amount): On gives 4°, Warning 30.4°, Off 60.1°. A ±5°
                // wobble runs at 6 + 10·amount rad/s.
                float amount = s == HazardZone.State.On ? 1f : s == HazardZone.State.Warning ? 0.6f : 0.15f;
                // A near-zero push falls back to forward so normalizing never divides by zero. Yaw
                // is 0 along +Z.
                var dir = zone.push.sqrMagnitude > 0.01f ? zone.push.normalized : Vector3.forward;
                float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                foreach (var k in socks)
                {
                    if (!k) continue;
                    k.rotation = Quaternion.Euler(Mathf.Lerp(70f, 4f, amount) + Mathf.Sin(Time.time * (6f + 10f * amount)) * 5f,
                        yaw, 0f);
                }
            }

            // rising edge: gust sound when the local player is within 50 m
            if (s == HazardZone.State.On && last != HazardZone.State.On && p &&
                (p.transform.position - transform.position).sqrMagnitude < 50f * 50f)
                StormSynth.PlayAt(StormSynth.Gust(), transform.position + Vector3.up * 2f, 0.8f, 45f);
            // Stored after the rising-edge check. Updating it earlier would hide the edge and the
            // gust sound would never play.
            last = s;
        }
    }
}
