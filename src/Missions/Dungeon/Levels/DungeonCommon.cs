/*
 * Holds dungeon level components of two kinds: zones that act on the local player, which are low
 * gravity, a timed blizzard push and a chasm fall catch, and damageable objectives, which are
 * missile pods owned by HargroveMechBoss and shoot targets tied to a DungeonRoom. The zones read
 * only PlayerController.Instance, so each client applies them to its own player. The damageable
 * types register with Damageables while enabled, and they accept damage only when
 * Net.Net.IsServer. ShootTarget shares its completion through bit 2 of its NetEntity flags, and
 * each client plays the destruction effects once, in Update, when it sees Done. A missile pod
 * whose health runs out reports to its boss through PodDestroyedServer.
 */
using AlienGame.Player;
using AlienGame.Net;
using AlienGame.Weapons;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Audio;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// v arrives by value, so zeroing y returns a flattened copy and leaves the caller's vector
    /// untouched.
    /// </summary>
    static class HargroveVecExt { public static Vector3 FlatXZ(this Vector3 v){ v.y=0; return v; } }
    // LowGravityZone - floats the local player inside
    public class LowGravityZone : MonoBehaviour
    {
        public Vector3 size = new Vector3(20,20,20);
        public float gravity = -6f;
        /// <summary>
        /// Static, so it holds the most recent enter or exit of any zone rather than of this one.
        /// </summary>
        public static bool LocalInside { get; private set; }
        bool inside; float saved;
        /// <summary>
        /// Centred on the transform with size as the full extents; the transform's rotation and
        /// scale are ignored.
        /// </summary>
        public Bounds WorldBounds => new Bounds(transform.position, size);
        void Update()
        {
            var pc = PlayerController.Instance;
            if (!pc) return;
            // Tests a point half a unit above the player's origin.
            bool inBox = WorldBounds.Contains(pc.transform.position + Vector3.up * 0.5f);
            // Acting only on transitions means saved captures the player's gravity once on entry
            // and is restored once on exit.
            if (inBox != inside)
            {
                inside = inBox; LocalInside = inBox;
                if (inBox)
                {
                    saved = pc.gravity; pc.gravity = gravity;
                    UI.PlayerHUD.Instance?.ShowToast("LOW GRAVITY! The reactor field makes you float.");
                }
                else pc.gravity = saved;
            }
        }
        /// <summary>
        /// If the zone is disabled while the player is inside, the saved gravity is restored so the
        /// player is not left floating.
        /// </summary>
        void OnDisable(){ if (inside){ inside=false; LocalInside=false; var pc=PlayerController.Instance; if(pc) pc.gravity=saved; } }
        void OnDrawGizmos(){ Gizmos.color = new Color(0.6f,0.4f,1,0.2f); Gizmos.DrawCube(transform.position, size); }
    }

    // ======================================================================
    //  MissilePod
    // ======================================================================
    public class MissilePod : MonoBehaviour, IDamageable, IHealthDisplay
    {
        public enum PodState { Hidden, Armed, Down }
        public int index;
        public float maxHealth = 70f;
        public HargroveMechBoss boss;
        public Transform visual;
        public TextMesh countdown;
        public Renderer warnRing;
        public Light lamp;
        public PodState State { get; private set; }
        public float LaunchAt { get; private set; }
        /// <summary>
        /// The pods' ids follow the boss's id; with no boss the base is 2100, so index 2 gives
        /// 2103.
        /// </summary>
        public int DamageId => (boss ? boss.damageId : 2100) + 1 + index;
        /// <summary>
        /// A pod can be hit only while armed and after its drop-in animation has finished.
        /// </summary>
        public bool CanTakeDamage => State == PodState.Armed && landT >= 1f;
        public string HealthName => "Missile Pod";
        public float HealthFraction => Mathf.Clamp01(health / maxHealth);
        public bool ShowHealth => State == PodState.Armed;
        float health; float landT; Vector3 rest;
        Collider col;

        void Awake(){ col = GetComponent<Collider>(); if (visual) rest = visual.localPosition; Show(false); }
        void OnEnable(){ Damageables.Register(this); }
        void OnDisable(){ Damageables.Unregister(this); }
        /// <summary>
        /// The visual, collider, countdown, warning ring and lamp are always shown or hidden
        /// together.
        /// </summary>
        void Show(bool on){ if (visual) visual.gameObject.SetActive(on); if (col) col.enabled = on; if (countdown) countdown.gameObject.SetActive(on); if (warnRing) warnRing.gameObject.SetActive(on); if (lamp) lamp.enabled = on; }
        public void TakeDamage(float amount)
        {
            if (!Net.Net.IsServer || !CanTakeDamage) return;
            health -= amount;
            // The pod does not change its own state here; the boss is told once health is at or
            // below zero.
            if (health <= 0 && boss) boss.PodDestroyedServer(this);
        }
        public void Deploy(float seconds)
        {
            State = PodState.Armed; LaunchAt = Time.time + seconds;
            // Health grows 25% for each extra player, with a count of zero treated as one; 3
            // players give 70 × 1.5 = 105.
            health = maxHealth * (1 + 0.25f * (Mathf.Max(1, Net.Net.PlayerCount) - 1));
            landT = 0; Show(true);
        }
        public void Down(bool launched)
        {
            // Only an armed pod can go down, so repeated calls do nothing.
            if (State != PodState.Armed) return;
            State = PodState.Down;
            MowerAttacks.Explosion(transform.position + Vector3.up * 0.8f, launched ? 1.2f : 1.8f, 0, null);
            AudioManager.PlayLocal(launched ? "launch" : "impact_metal", transform.position, 0.9f, 50f);
            Show(false);
        }
        void Update()
        {
            if (State != PodState.Armed || !visual) return;
            if (landT < 1f)
            {
                // landT runs from 0 to 1 over 0.7 s, and the visual drops from 14 units above its
                // rest position along 1 - landT²; at landT 0.5 it is 10.5 units up.
                landT = Mathf.Min(1, landT + Time.deltaTime / 0.7f);
                visual.localPosition = rest + Vector3.up * 14f * (1 - landT * landT);
                // The dust puff and rumble fire once, on the frame the pod lands.
                if (landT >= 1f) { MowerAttacks.Puff(transform.position, 1.6f, new Color(0.8f, 0.75f, 0.6f), 0.8f); Core.Rumble.Pulse(0.3f, 0.4f, 0.15f); }
            }
            float left = Mathf.Max(0, LaunchAt - Time.time);
            if (countdown)
            {
                // CeilToInt shows 3 at 2.1 s left. Update only shows the countdown; nothing here
                // launches the pod at LaunchAt.
                countdown.text = Mathf.CeilToInt(left).ToString();
                countdown.color = left < 3f ? new Color(1, 0.25f, 0.2f) : new Color(1, 0.85f, 0.3f);
            }
            // The lamp blinks with a 50% duty cycle at 2 Hz, rising to 6 Hz in the last 3 seconds.
            if (lamp) lamp.intensity = (Mathf.Repeat(Time.time * (left < 3 ? 6 : 2), 1) < 0.5f) ? 4f : 0.3f;
            var cam = Camera.main;
            // The text is turned to face along the camera-to-text direction, which is how a
            // TextMesh reads from the front.
            if (countdown && cam) countdown.transform.rotation = Quaternion.LookRotation(countdown.transform.position - cam.transform.position);
        }
    }

    // ======================================================================
    //  ShootTarget
    // ======================================================================
    public class ShootTarget : MonoBehaviour, IDamageable, IHealthDisplay, IRoomTask, IServerInteractable
    {
        public DungeonRoom room;
        public string displayName = "Uplink Dish";
        public float maxHealth = 120f;
        [Tooltip("Unique per level")] public int damageId = 2150;
        public GameObject visual;
        public GameObject wreck;
        /// <summary>
        /// Done is true when it was set locally or when flag bit 2 has arrived on the NetEntity,
        /// which is how clients learn of it.
        /// </summary>
        public bool Done => done || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;
        public int DamageId => damageId;
        /// <summary>
        /// With no room the target is always hittable; otherwise it is hittable only while the room
        /// is engaged.
        /// </summary>
        public bool CanTakeDamage => !Done && (!room || room.Engaged);
        public string HealthName => displayName;
        /// <summary>
        /// The Max guard keeps a maxHealth of 0 from dividing by zero.
        /// </summary>
        public float HealthFraction => Mathf.Clamp01(health / Mathf.Max(1f, maxHealth));
        public bool ShowHealth => !Done && (!room || room.Engaged);
        NetEntity entity; float health; bool done; bool shown;

        /// <summary>
        /// Health is taken from maxHealth once, here, so later changes to maxHealth do not refill
        /// it.
        /// </summary>
        void Awake(){ entity = GetComponent<NetEntity>(); health = maxHealth; }
        void OnEnable(){ Damageables.Register(this); }
        void OnDisable(){ Damageables.Unregister(this); }
        public void InteractServer(ulong byClient){}
        public void TakeDamage(float amount)
        {
            if (!Net.Net.IsServer || Done) return;
            health -= amount;
            if (health <= 0) CompleteServer();
        }
        public void CompleteServer()
        {
            // Completion is idempotent, whether it comes from damage or from a direct call.
            if (Done) return;
            done = true; health = 0;
            if (entity) entity.flags |= 2;
        }
        void Update()
        {
            // shown makes the explosion, wreck swap and toast play once on each client, the server
            // included.
            if (shown || !Done) return; shown = true;
            MowerAttacks.Explosion(transform.position + Vector3.up * 0.5f, 1.4f, 0, null);
            AudioManager.PlayLocal("impact_metal", transform.position, 0.9f, 40f);
            if (visual) visual.SetActive(false);
            if (wreck) wreck.SetActive(true);
            // Every child collider is disabled, so the wreck no longer blocks or takes hits.
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            UI.PlayerHUD.Instance?.ShowToast(displayName + " destroyed!");
        }
    }

    // ======================================================================
    //  BlizzardGust - timed horizontal sweep
    // ======================================================================
    public class BlizzardGust : MonoBehaviour
    {
        public Bounds zone;
        public Vector3 direction = Vector3.right;
        public float speed = 2.6f;
        public float onSeconds = 2.4f, offSeconds = 3.6f, warnSeconds = 1.3f;
        public float phase;
        public GameObject[] activeVisuals, warnVisuals;
        CharacterController cc;
        public enum State { Off, Warning, On }
        public State Current
        {
            get
            {
                float cycle = onSeconds + offSeconds;
                // The state comes from level time plus phase, wrapped into one cycle; with the
                // defaults the cycle is 6 s, On covers 0-2.4, Warning covers 4.7-6, and t = 5
                // gives Warning.
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, cycle);
                if (t < onSeconds) return State.On;
                if (t > cycle - warnSeconds) return State.Warning;
                return State.Off;
            }
        }
        public bool Inside(Vector3 p) => p.x >= zone.min.x && p.x <= zone.max.x && p.z >= zone.min.z && p.z <= zone.max.z && p.y >= zone.min.y && p.y <= zone.max.y;
        State last;
        /// <summary>
        /// Setting the visuals in Start keeps them from showing the default state before the first
        /// change is seen.
        /// </summary>
        void Start(){ ShowState(Current); }
        void ShowState(State s)
        {
            if (activeVisuals != null) foreach (var g in activeVisuals) if (g) g.SetActive(s == State.On);
            if (warnVisuals != null) foreach (var g in warnVisuals) if (g) g.SetActive(s == State.Warning);
        }
        void LateUpdate()
        {
            var st = Current;
            if (st != last)
            {
                ShowState(st);
                // The sound plays once on entering Warning, not on every frame of it.
                if (st == State.Warning) AudioManager.PlayLocal("gravity_end", zone.center, 0.5f, 40f);
                last = st;
            }
            if (st != State.On) return;
            var pc = PlayerController.Instance;
            // No push is applied while the player does not have input focus.
            if (!pc || !InputFocus.PlayerHasFocus) return;
            if (!Inside(pc.transform.position)) return;
            // The CharacterController is cached and fetched again if the player object changes.
            if (!cc || cc.gameObject != pc.gameObject) cc = pc.GetComponent<CharacterController>();
            if (!cc || !cc.enabled) return;
            // Dropping y keeps the push horizontal; a purely vertical direction normalizes to zero
            // and gives no push.
            var d = direction; d.y = 0;
            cc.Move(d.normalized * speed * Time.deltaTime);
            Missions.Planets.HealthHUD.Warn("BLIZZARD GUST!");
        }
    }

    // ======================================================================
    //  CrevasseFall - fall-catch bottom of a chasm
    // ======================================================================
    public class CrevasseFall : MonoBehaviour
    {
        [Tooltip("World box of the chasm (x/z used)")] public Bounds zone;
        public float catchY = -7f;
        public Transform respawn;
        public float damage = 15f;
        public int Falls { get; private set; }
        void Update()
        {
            var pc = PlayerController.Instance;
            if (!pc || !respawn) return;
            Vector3 p = pc.transform.position;
            // Only x and z of the zone are checked, while catchY sets the height; the catch fires
            // at or below catchY.
            if (p.y > catchY || p.x < zone.min.x || p.x > zone.max.x || p.z < zone.min.z || p.z > zone.max.z) return;
            Falls++;
            DungeonAttacks.Hurt(damage, "YOU FELL INTO THE CREVASSE!");
            // The player is placed 0.1 above the respawn point and turned to the respawn's yaw.
            pc.Teleport(respawn.position + Vector3.up * 0.1f, respawn.eulerAngles.y);
            AudioManager.PlayLocal("beam_arrive", respawn.position, 0.6f, 20f);
        }
    }
}
