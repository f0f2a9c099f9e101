/*
 * Runs a destructible target that rises out of the ground, takes damage while armed and bursts
 * into an explosion, a splash and a temporary geyser when its health runs out. The server arms it
 * with a health value and applies damage. Clients only receive SetActive and SetClientFraction and
 * mirror the armed state and health bar from those. Show toggles the colliders and hose, and
 * Update animates the rise, valve spin, geyser and hose arc from the shown flag.
 */
using AlienGame.Net;


using AlienGame.Weapons;

using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// A breakable water main on the lawn. The synced SetActive toggle means
    /// the mower's EMP vent targeting finds them with no extra RPC.
    /// </summary>
    public class WaterMain : MonoBehaviour, IDamageable, IHealthDisplay
    {
        public int index;
        public Transform visual;
        public Transform valveWheel;
        public LineRenderer hose;
        public Transform hoseTarget;
        public GameObject brokenGeyser;
        bool armed;
        bool shown;
        float hp, maxHp;
        float rise;
        float geyserUntil;
        Vector3 restPos;
        Collider[] cols;

        /// <summary>
        /// Each main gets its own damage id by offsetting from its index.
        /// </summary>
        public int DamageId => 1650 + index;
        public bool CanTakeDamage => armed && hp > 0;
        public bool Alive => armed && hp > 0 ;

        void Awake()
        {
            Damageables.Register(this);
            cols = GetComponentsInChildren<Collider>();
            if (visual) restPos = visual.localPosition;
            if (brokenGeyser) brokenGeyser.SetActive(false);
            Show(false);
        }

        void OnDestroy() => Damageables.Unregister(this);

        public void Arm(float health)
        {
            maxHp = hp = health;
            armed = true;
            // The client-side bar resets to full until SetClientFraction reports otherwise.
            clientFraction = 1f;
            Show(true);
        }

        public void TakeDamage(float amount)
        {
            if (!CanTakeDamage) return;
            hp -= amount;
            if (hp <= 0f)
            {
                hp = 0f;
                armed = false;
                // Clearing armed before bursting makes CanTakeDamage false, so later hits are
                // ignored.
                Burst();
                Toasts.All("Water main busted!");
                Show(false);
            }
        }

        public void SetActive(bool on)
        {
            // Clients keep no real health. Turning off an armed main plays the burst locally, and
            // turning one on sets hp to 1 so Alive and ShowHealth read true.
            if (!Net.Net.IsServer)
            {
                if (armed && !on) Burst();
                armed = on;
                if (on && hp <= 0f) hp = 1f;
            }
            if (on != shown) Show(on);
        }

        void Show(bool on)
        {
            shown = on;
            if (cols != null) foreach (var c in cols) if (c) c.enabled = on;
            if (hose) hose.enabled = on;
            // Resetting rise drops the visual back to fully sunk, so it animates up again.
            if (on) rise = 0f;
        }

        void Burst()
        {
            MowerAttacks.Explosion(transform.position + Vector3.up * 3f, 3f);
            MowerAttacks.Splash(transform.position + Vector3.up * 0.5f, 4f);
            geyserUntil = Time.time + 6f;
        }

        void Update()
        {
            // Rises at 0.8 per second, taking 1.25 seconds, and sinks at 0.5 per second, taking 2
            // seconds. The visual sits up to 4.8 units below rest and shakes while rising.
            rise = Mathf.MoveTowards(rise, shown ? 1f : 0f, Time.deltaTime * (shown ? 0.8f : 0.5f));
            if (visual)
            {
                visual.localPosition = restPos
                    + Vector3.down * (1f - Mathf.SmoothStep(0f, 1f, rise)) * 4.8f
                    + (shown && rise < 1f ? Random.insideUnitSphere * 0.05f : Vector3.zero);
                visual.gameObject.SetActive(rise > 0.001f);
            }
            if (valveWheel && shown) valveWheel.Rotate(0f, 0f, 90f * Time.deltaTime, Space.Self);
            if (brokenGeyser) brokenGeyser.SetActive(Time.time < geyserUntil);
            if (hose && shown && hoseTarget)
            {
                Vector3 a = transform.position + Vector3.up * 2.4f;
                Vector3 b = hoseTarget.position + Vector3.up * 3f;
                int n = hose.positionCount;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    // The hose runs from above the main to above the target and bulges up to 6
                    // units at its middle, scaled by rise.
                    hose.SetPosition(i, Vector3.Lerp(a, b, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 6f * rise);
                }
            }
        }

        public float Fraction => maxHp > 0f ? hp / maxHp : 0f;
        public string HealthName => "WATER MAIN";
        /// <summary>
        /// The server uses hp/maxHp, and Fraction is 0 before Arm because maxHp is still 0.
        /// </summary>
        public float HealthFraction => !Net.Net.IsServer ? clientFraction : Fraction;
        public bool ShowHealth => armed && hp > 0f;
        float clientFraction = 1f;
        public void SetClientFraction(float f) { clientFraction = f; }
    }
}
