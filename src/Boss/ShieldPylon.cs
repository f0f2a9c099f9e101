using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Boss
{
    /// <summary>
    /// One of the three "shield pylons" around the Overlord. Inactive (invisible, no colliders) until the boss
    /// raises his shield; then they are armed with their own health and tethered - once all three are
    /// destroyed the shield falls. Damage ids 10-12.
    /// </summary>
    public class ShieldPylon : MonoBehaviour, IDamageable, IHealthDisplay
    {
        /// <summary>
        /// Ids 10, 11, 12 for index 0-2 keep pylons apart from the boss at 1.
        /// </summary>
        public int DamageId => 10 + index;
        public bool CanTakeDamage => armed && hp > 0;
        public bool Alive => armed && hp > 0;
        public int index;
        public Transform visual;
        public LineRenderer tether;
        public Transform tetherTarget;

        bool armed;
        float hp, maxHp, clientFraction = 1f;
        Vector3 restPos;
        Collider[] cols;

        void Awake()
        {
            Damageables.Register(this);
            cols = GetComponentsInChildren<Collider>();
            if (visual) restPos = visual.localPosition;
            SetActive(false);
        }

        void OnDestroy() { Damageables.Unregister(this); }

        public void Arm(float health)
        {
            // Re-arming resets health each shield phase, so pylons can be reused.
            maxHp = hp = health;
            armed = true;
            clientFraction = 1;
            SetActive(true);
        }

        public void TakeDamage(float amount)
        {
            if (!CanTakeDamage) return;
            hp -= amount;
            if (hp <= 0)
            {
                // Armed is cleared here but the visual stays on; the server only hides it through
                // SetActive.
                hp = 0;
                armed = false;
                BossAttacks.Explosion(transform.position + Vector3.up * 2.4f, 3f, false, 0f);
                Toasts.All("Shield pylon destroyed!");
            }
        }

        public void SetActive(bool on)
        {
            // Clients carry no real health, so arming or disarming sets armed directly and plays
            // the break explosion when a live pylon is switched off.
            if (!Net.Net.IsServer)
            {
                if (armed && !on) BossAttacks.Explosion(transform.position + Vector3.up * 2.4f, 3f, false, 0f);
                armed = on;
                // A placeholder hp of 1 makes Alive and ShowHealth true on clients.
                if (on && hp <= 0) hp = 1; // mirror on
            }
            if (visual) visual.gameObject.SetActive(on);
            if (cols != null) foreach (var col in cols) if (col) col.enabled = on;
            if (tether) tether.enabled = on;
        }

        void Update()
        {
            if (!armed || !visual) return;
            visual.localPosition = restPos + Vector3.up * (Mathf.Sin(Time.time * 2f + index) * 0.08f);
            if (tether && tetherTarget)
            {
                tether.SetPosition(0, transform.position + Vector3.up * 2.45f);
                tether.SetPosition(1, tetherTarget.position + Vector3.up * 2.5f);
            }
        }

        /// <summary>
        /// Zero before first arming avoids dividing by zero.
        /// </summary>
        public float Fraction => maxHp > 0 ? hp / maxHp : 0f;
        public string HealthName => "SHIELD PYLON";
        /// <summary>Clients only mirror a placeholder health, so they show the fraction set by the server.</summary>
        public float HealthFraction => Net.Net.IsServer ? Fraction : clientFraction;
        public bool ShowHealth => armed && hp > 0;
        /// <summary>Clients' HUD reads the boss-broadcast fraction instead of their local mirror.</summary>
        public void SetClientFraction(float f) => clientFraction = f;
    }
}
