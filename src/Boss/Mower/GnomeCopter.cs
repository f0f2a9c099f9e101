/*
 * Spawns and runs a small flying enemy that first flies straight to a point on a wide orbit around
 * the arena centre, then follows that orbit while turning to face the local player. Spawn builds
 * the object, falling back to primitives when no model loads, and registers it with Damageables;
 * OnDestroy unregisters it. An outside caller is expected to poll ReadyToFire, fire when it
 * returns true, and call Recoil to kick the visual. Lethal damage sends a death event and a random
 * pickup, while Explode plays the effects and destroys the object.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    // A tiny gnome-pilot copter drill-hovering in a wide circle around the arena center.
    public class GnomeCopter : MonoBehaviour, IDamageable, IHealthDisplay
    {
        public const float MaxHp = 70f;
        public int Id { get; private set; }
        public int DamageId => Id;
        public bool CanTakeDamage => hp > 0f;
        /// <summary>
        /// Muzzle sits 0.7 units ahead of and 0.3 units below the pivot, so shots leave from under
        /// the nose.
        /// </summary>
        public Vector3 Muzzle => transform.position + transform.forward * 0.7f + Vector3.down * 0.3f;
        public string HealthName => "GNOME-COPTER";
        public float HealthFraction => Mathf.Clamp01(hp / MaxHp);
        public bool ShowHealth => hp > 0f;

        float hp = MaxHp;
        float seed, born, nextShot;
        float recoil;
        Vector3 center;
        /// <summary>
        /// Latches true the first time the copter comes within 1 unit of its orbit point; it
        /// switches the movement mode and gates firing.
        /// </summary>
        bool spawnedIn;

        Transform rotor, vis;

        public static GnomeCopter Spawn(MowerArena arena, int id, Vector3 at, float seed)
        {
            // If the resource is missing, a blue capsule body with a red cylinder hat stands in,
            // so the enemy is still visible and hittable.
            var model = Resources.Load<GameObject>("Models/B16B_GnomeCopter");
            var go = new GameObject($"GnomeCopter_{id}");
            Transform visT;
            if (model) visT = Object.Instantiate(model, go.transform).transform;
            else
            {
                visT = new GameObject("Visual").transform;
                visT.SetParent(go.transform, false);
                MaterialLibrary.Prim(PrimitiveType.Capsule, "Body", visT, Vector3.zero, new Vector3(0.8f, 0.6f, 0.8f),
                    new Color(0.2f, 0.35f, 0.85f));
                MaterialLibrary.Prim(PrimitiveType.Cylinder, "Hat", visT, new Vector3(0, 0.75f, 0), new Vector3(0.5f, 0.35f, 0.5f),
                    new Color(0.9f, 0.1f, 0.1f));
            }
            visT.localScale = Vector3.one * 1.25f;   // a bit bigger than the imported model
            // Colliders on the visual are removed so the single capsule added below on the root is
            // what takes hits.
            foreach (var c in visT.GetComponentsInChildren<Collider>()) Destroy(c);
            go.transform.position = at;
            var col = go.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0, -0.1f, 0); col.height = 2.4f; col.radius = 0.7f;
            go.layer = 11;
            var g = go.AddComponent<GnomeCopter>();
            g.Id = id; g.seed = seed; g.born = Time.time; g.vis = visT;
            g.center = arena ? arena.Center : Vector3.zero;
            // First shot comes 2.8 to 3.8 s after spawning for a non-negative seed, so copters
            // spawned together don't fire in unison.
            g.nextShot = Time.time + 2.8f + seed % 1f;
            // If several children are named Rotor, the last one found is the one that spins.
            foreach (var t in visT.GetComponentsInChildren<Transform>()) if (t.name == "Rotor") g.rotor = t;
            Damageables.Register(g);
            AudioManager.PlayLocal("launch", at, 0.6f, 50f);
            return g;
        }

        void OnDestroy() => Damageables.Unregister(this);

        void Update()
        {
            float life = Time.time - born;
            // drill-hover a wide circle around the arena center
            float radius = 13f + (seed % 3f) * 3f;
            // Seed picks the start angle, the angular speed (0.38 to 0.68 rad/s) and the
            // direction: a seed whose remainder mod 2 is above 1 circles one way, any other the
            // opposite way.
            float ang = seed * 2.4f + life * (0.38f + seed % 0.3f) * (seed % 2f > 1f ? 1 : -1);
            Vector3 want = center + new Vector3(Mathf.Cos(ang) * radius, 6.5f + Mathf.Sin(life * 1.5f + seed) * 1.5f,
                Mathf.Sin(ang) * radius);
            // Before arriving, MoveTowards flies at a steady 11 units/s; after that, Lerp follows
            // the moving orbit point smoothly.
            transform.position = spawnedIn ? Vector3.Lerp(transform.position, want, Time.deltaTime * 2.5f)
                : Vector3.MoveTowards(transform.position, want, Time.deltaTime * 11f);
            if ((transform.position - want).sqrMagnitude < 1f) spawnedIn = true;
            var pp = PlayerController.Instance;
            if (pp)
            {
                // It aims one unit above the player's pivot, and the vertical part is scaled to
                // 40% so the copter pitches only a little toward targets above or below it.
                var dir = pp.transform.position + Vector3.up - transform.position; dir.y *= 0.4f;
                if (dir.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 4f);
            }
            if (rotor) rotor.Rotate(0, 1400f * Time.deltaTime, 0, Space.Self);
            // A recoil of 1 decays to 0 in 0.25 s, pushing the visual back by up to 0.4 units on
            // top of a small vertical bob.
            recoil = Mathf.MoveTowards(recoil, 0f, Time.deltaTime * 4f);
            if (vis) vis.localPosition = Vector3.back * recoil * 0.4f + Vector3.up * Mathf.Sin(life * 5f + seed) * 0.08f;
        }

        /// <summary>
        /// Calling this consumes the shot: a true result restarts the 2.6 s cooldown, so the caller
        /// must fire whenever it gets true.
        /// </summary>
        public bool ReadyToFire()
        {
            if (hp <= 0f || Time.time < nextShot || !spawnedIn) return false;
            nextShot = Time.time + 2.6f; return true;
        }

        public void Recoil()
        {
            recoil = 1f;
            AudioManager.PlayLocal("zap", transform.position, 0.35f, 40f);
        }

        // Gnome copters have no shield — a tap will do, and they drop a little something when they go.
        public void TakeDamage(float amount)
        {
            // The early return keeps extra hits on an already dead copter from sending a second
            // death event or drop.
            if (hp <= 0f) return;
            hp -= amount;
            if (hp > 0f) return;
            MowerArena.Send(MowerEvent.CopterDie, transform.position, Vector3.zero, Id, 0f);
            // Drop roll: below 0.5 sends pickup type 0 (50%), 0.5 to 0.85 sends type 1 (35%), and
            // the remaining 15% drops nothing.
            float drop = Random.value;
            if (drop < 0.5f) MowerArena.Send(MowerEvent.Pickup, transform.position, Vector3.zero, 0, 0f);
            else if (drop < 0.85f) MowerArena.Send(MowerEvent.Pickup, transform.position, Vector3.zero, 1, 0f);
        }

        /// <summary>
        /// Zeroing hp first makes CanTakeDamage false right away; Destroy then triggers OnDestroy,
        /// which unregisters the copter.
        /// </summary>
        public void Explode()
        {
            hp = 0f;
            MowerAttacks.Explosion(transform.position, 1.6f, 0f);
            MowerAttacks.Confetti(transform.position, 14);
            Destroy(gameObject);
        }
    }
}
