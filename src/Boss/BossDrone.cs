/*
 * Represents one boss attack drone as a damageable scene object. Spawn builds it from a Resources
 * prefab, or from primitives when the prefab is absent, and registers it with Damageables;
 * OnDestroy unregisters it. Every frame Update moves the drone along a seeded orbit around the
 * arena centre and turns it towards the player. ReadyToFire lets a caller poll a shot cooldown. At
 * zero health the drone sends a death event and possibly a pickup event through BossArena.Send,
 * but removes itself only when Explode is called.
 */
using AlienGame.Core;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Boss
{
    /// <summary>An attack drone that circles the arena, turns to face the player and,
    /// when destroyed, may drop an energy cell or a health pack.</summary>
    public class BossDrone : MonoBehaviour, IDamageable, IHealthDisplay
    {
        public int Id { get; private set; }

        public int DamageId => Id;

        /// <summary>
        /// The seed sets the orbit radius, speed, starting angle and first-shot delay, so drones
        /// with different seeds spread out.
        /// </summary>
        private float seed;
        private float born;
        /// <summary>
        /// The full health is 60, which is also the divisor in HealthFraction.
        /// </summary>
        private float hp = 60f;
        private float nextShot;
        private Vector3 center;
        private BossArena arena;
        /// <summary>
        /// The drone flies straight at 12 units per second until it first gets within one unit of
        /// its orbit point, then follows it with smoothing.
        /// </summary>
        private bool spawnedIn;

        /// <summary>Where a shot starts.</summary>
        public Vector3 Muzzle => transform.position + transform.forward * .5f;

        public string HealthName => "ATTACK DRONE";
        public float HealthFraction => Mathf.Clamp01(hp / 60f);
        public bool ShowHealth => hp > 0f;
        public bool CanTakeDamage => hp > 0f;

        public static BossDrone Spawn(BossArena arena, int id, Vector3 at, float seed)
        {
            var go = new GameObject("BossDrone");
            var prefab = Resources.Load<GameObject>("Models/BossDrone");
            Transform vis = prefab
                ? Object.Instantiate(prefab, go.transform).transform
                : new GameObject("Visual").transform;
            if (!prefab)
            {
                vis.SetParent(go.transform, false);
                MaterialLibrary.Prim(PrimitiveType.Sphere, "Body", vis, Vector3.zero,
                    new Vector3(.9f, .4f, .9f), new Color(.3f, .3f, .38f), false, .012f);
                var eye = MaterialLibrary.Prim(PrimitiveType.Sphere, "Eye", vis,
                    new Vector3(0f, 0f, -.42f), Vector3.one * .2f,
                    new Color(1f, .15f, .1f), false, .012f);
                eye.GetComponent<Renderer>().sharedMaterial = MaterialLibrary.Toon(
                    new Color(1f, .15f, .1f), 0f, new Color(2f, .3f, .2f));
            }

            // The visual faces backwards relative to how the drone turns, so flip it.
            vis.localRotation = Quaternion.Euler(0f, 180f, 0f);
            vis.localScale = Vector3.one * 1.4f;
            // Colliders on the visual are removed, so hits register only on the 0.7 sphere added
            // to the root. Destroy on a component takes effect at the end of the frame.
            foreach (var c in vis.GetComponentsInChildren<Collider>())
                Destroy(c);
            go.name = "BossDrone_" + id;
            go.transform.position = at;
            var col = go.AddComponent<SphereCollider>();
            col.radius = .7f;
            var d = go.AddComponent<BossDrone>();
            d.Id = id;
            d.seed = seed;
            d.arena = arena;
            d.born = Time.time;
            // When the arena, boss or centre transform is missing, the drone orbits the world
            // origin.
            d.center = arena && arena.boss && arena.boss.arenaCenter
                ? arena.boss.arenaCenter.position : Vector3.zero;
            // For example, seed 3.7 gives 2.5 + 0.7, so the first shot is ready 3.2 seconds after
            // spawn.
            d.nextShot = Time.time + 2.5f + seed % 1f;
            Damageables.Register(d);
            return d;
        }

        private void OnDestroy()
        {
            Damageables.Unregister(this);
        }

        private void Update()
        {
            float t = Time.time - born;
            // For example, seed 3.7 gives 11 + 0.7 × 3 = 13.1 units.
            float radius = 11f + (seed % 3f) * 3f;
            // For example, seed 3.7 gives 0.45 + 0.1 = 0.55 radians per second.
            float speed = .45f + (seed % .3f);
            float ang = seed * 2.4f + t * speed;
            Vector3 goal = center + new Vector3(Mathf.Cos(ang) * radius,
                3.5f + Mathf.Sin(t * 1.7f + seed) * 1.2f, Mathf.Sin(ang) * radius);
            transform.position = spawnedIn
                ? Vector3.Lerp(transform.position, goal, Time.deltaTime * 3f)
                : Vector3.MoveTowards(transform.position, goal, Time.deltaTime * 12f);
            if ((transform.position - goal).sqrMagnitude < 1f) spawnedIn = true;

            // The drone aims one unit above the player's feet. It only turns, so firing direction
            // depends on whoever uses Muzzle.
            var pc = AlienGame.Player.PlayerController.Instance;
            if (pc)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(pc.transform.position + Vector3.up - transform.position),
                    Time.deltaTime * 4f);
        }

        /// <summary>True when this drone is alive and its shot cooldown has run out;
        /// starts the next cooldown.</summary>
        public bool ReadyToFire()
        {
            if (hp <= 0f || Time.time < nextShot) return false;
            // A successful call both reports readiness and starts the next 2.2 second cooldown, so
            // a second poll in the same frame returns false.
            nextShot = Time.time + 2.2f;
            return true;
        }

        public void TakeDamage(float amount)
        {
            // Once health reaches zero, later hits are ignored, so the death events are sent only
            // once.
            if (hp <= 0f) return;
            hp -= amount;
            if (hp > 0f) return;

            BossArena.Send(BossEvent.DroneDie, transform.position, Vector3.zero, Id, 0f);
            // The drop chances are 55% for kind 0, 30% for kind 1, and 15% for nothing. These are
            // the same kind values BossAttacks.Pickup uses for a cell and a pack.
            float r = Random.value;
            if (r < .55f)
                BossArena.Send(BossEvent.Pickup, transform.position, Vector3.zero, 0, 0f);
            else if (r < .85f)
                BossArena.Send(BossEvent.Pickup, transform.position, Vector3.zero, 1, 0f);
        }

        // Removes the drone with an explosion.
        public void Explode()
        {
            // Zeroing health first makes CanTakeDamage, ShowHealth and ReadyToFire fail for the
            // rest of the frame. Destroying the object then runs OnDestroy, which unregisters the
            // drone.
            hp = 0f;
            BossAttacks.Explosion(transform.position, 1.5f, false);
            Destroy(gameObject);
        }
    }
}
