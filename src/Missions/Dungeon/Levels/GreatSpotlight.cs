using UnityEngine;
using Unity.Netcode;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Audio;

namespace AlienGame.Missions.Dungeon.Levels
{
    // A telescope turned into a spotlight for the boss arena. Fire it up and its
    // beam throws a pool of spectral light onto the floor, which circles the
    // telescope and steers towards the boss for as long as it shines, then the
    // lamp recharges.
    public class GreatSpotlight : MonoBehaviour, IInteractable, IServerInteractable
    {
        public PhantomAdmiralBoss boss;
        public float duration = 8f;
        public float recharge = 18f;
        public float degPerSecond = 32f;       // how fast the pool turns around the telescope
        public float minR = 6f, maxR = 18f;    // the pool circles between these radii around the telescope
        [Tooltip("Centre of the telescope (the pool circles round it)")]
        public Transform pivot;
        [Tooltip("Telescope head that turns to follow the pool")]
        public Transform head;
        public Transform lens;
        public SpectralLight pool;
        public Transform beam;
        public Transform ring;
        public Light spot;
        public Renderer screen;

        float until, readyAt;
        Vector3 foot;
        Material readyMat, waitMat;

        public bool Shining { get { return Time.time < until; } }
        /// <summary>
        /// Recharge counts from the end of the shine: with 8 s and 18 s, it is ready again 26 s
        /// after Begin.
        /// </summary>
        public bool Ready { get { return !Shining && Time.time >= readyAt; } }
        public Vector3 Footprint { get { return foot; } }

        void Awake()
        {
            readyMat = MaterialLibrary.Toon(new Color(0.4f, 1f, 0.6f), 0f, new Color(0.8f, 2.4f, 1.2f));
            waitMat = MaterialLibrary.Toon(new Color(0.8f, 0.3f, 0.2f), 0f, new Color(1.2f, 0.3f, 0.2f));
            Show(false);
        }

        public string GetPrompt(PlayerInteractor who)
        {
            if (!boss || !boss.Active || boss.Dead) return null;
            if (Shining) return null;
            return Ready ? "Fire up the Great Telescope's lamp" : "The lamp is recharging...";
        }
        public bool CanInteract(PlayerInteractor who) { return boss && boss.Active && !boss.Dead && Ready; }

        public void Interact(PlayerInteractor who) { GameActions.InteractEntity(this); }

        public void InteractServer(ulong byClient)
        {
            if (!boss || !boss.Active || boss.Dead || !Ready) return;
            // The server only asks the boss; Begin runs when the boss relays it.
            boss.SendSpot(duration);
        }

        public void Begin(float seconds)
        {
            until = Time.time + seconds;
            readyAt = until + recharge;
            // start the pool at the inner radius, on the bearing from the telescope to this object
            Vector3 c = pivot.position;
            Vector3 d = transform.position - c; d.y = 0;
            foot = c + d.normalized * minR;
            AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 2f, 1f, 80f);
            AudioManager.PlayLocal("beam_start", lens ? lens.position : c, 1f, 80f);
            Show(true);
        }

        public void Cut()
        {
            // Only the shine is cut; readyAt keeps its value from Begin, so the wait for Ready
            // stays the same.
            if (Shining) { until = Time.time; Show(false); }
        }

        void Show(bool on)
        {
            if (pool) pool.on = on;
            if (beam) beam.gameObject.SetActive(on);
            if (ring) ring.gameObject.SetActive(on);
            if (spot) spot.enabled = on;
        }

        void Update()
        {
            if (screen) screen.sharedMaterial = (Ready && boss && boss.Active) ? readyMat : waitMat;
            bool hot = Shining;
            // The beam's active state marks what was last shown, so expiry hides everything once.
            if (beam && beam.gameObject.activeSelf != hot) Show(hot);
            if (!hot || !pivot) return;
            // steer the pool round the telescope towards the boss
            Vector3 pc = pivot.position;
            // With no boss, the pool holds its current bearing.
            Vector3 want = boss ? (boss.transform.position - pc) : (foot - pc);
            want.y = 0;
            Vector3 cur = foot - pc; cur.y = 0;
            float wantR = Mathf.Clamp(want.magnitude, minR, maxR);                          // closer when he's closer
            // Radius changes at 3.5 m per second within minR and maxR.
            float curR = Mathf.MoveTowards(cur.magnitude, wantR, 3.5f * Time.deltaTime);    // and the pool seeks it
            // It turns at most degPerSecond, so 180° takes about 5.6 s at 32. A near-zero target
            // keeps the current direction.
            Vector3 dir = Vector3.RotateTowards(cur.normalized, want.sqrMagnitude > 0.01f ? want.normalized : cur.normalized, degPerSecond * Mathf.Deg2Rad * Time.deltaTime, 0f);
            // The footprint stays at pivot height.
            foot = pc + dir * curR; foot.y = pc.y;
            if (pool) pool.transform.position = foot + Vector3.up * 1.2f;
            if (ring) ring.position = foot + Vector3.up * 0.04f;
            if (head) head.rotation = Quaternion.Slerp(head.rotation, Quaternion.LookRotation(new Vector3(dir.x, 0, dir.z)), Time.deltaTime * 8f);
            Vector3 from = lens ? lens.position : pc + Vector3.up * 8f;
            if (beam)
            {
                Vector3 v = foot - from;
                beam.position = from + v * 0.5f;
                beam.rotation = Quaternion.FromToRotation(Vector3.up, v.normalized);
                // Half the length on y suits a mesh two units long on its up axis, centred on its
                // origin.
                beam.localScale = new Vector3(beam.localScale.x, v.magnitude * 0.5f, beam.localScale.z);
            }
            if (spot) { spot.transform.position = from; spot.transform.rotation = Quaternion.LookRotation(foot - from); }
        }
    }
}
