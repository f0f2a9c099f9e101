/*
 * Holds the sporeling hive's networked objects and their shared event channel. HiveEvents routes
 * every DungeonDirector.CustomEvent call to a static list of handlers; BurnableRoots uses it so
 * the server can broadcast throttled HP to clients. BurnableRoots and NutrientPod take damage only
 * on the server and register with Damageables while enabled. NutrientPod derives its spore-shield
 * rhythm from the level clock and its index, so peers agree without messages, and HiveWobble
 * animates props with a per-position seed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss.Mower;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.AI;

namespace AlienGame.Missions.Dungeon.Levels
{
    // The Hive's own events, multiplexed onto DungeonDirector.CustomEvent so nothing
    // else in the dungeon code has to know they exist. Handlers are a static list; when
    // another handler has taken over DungeonDirector.CustomEvent, the next Listen
    // drops the old handlers and installs the dispatcher again.
    public static class HiveEvents
    {
        public const byte RootsHp = 101;      // server -> all: i=tangle id, a.x=hp, a.y=max hp
        public const byte PodHp = 110;
        public const byte PodBurst = 111;
        public const byte PodRegrow = 112;
        public const byte Burrow = 113;
        public const byte Wilt = 114;
        public const byte Goo = 115;
        public const byte Fog = 116;

        /// <summary>
        /// Payload meaning depends on kind; RootsHp's layout is given above.
        /// </summary>
        public delegate void Handler(byte kind, Vector3 a, Vector3 b, int i, float f);
        private static readonly List<Handler> handlers = new List<Handler>();
        private static Action<byte, Vector3, Vector3, int, float> installed;

        private static void Install()
        {
            // Still our dispatcher, so keep the registered handlers.
            if (installed != null && DungeonDirector.CustomEvent == installed) return;
            // Someone else replaced CustomEvent, so handlers registered under the old dispatcher
            // are dropped before reinstalling; handlers registered earlier must call Listen again.
            handlers.Clear();
            installed = Dispatch;
            DungeonDirector.CustomEvent = installed;
        }

        public static void Listen(Handler h)
        {
            Install();
            // A handler registered twice is only called once per event.
            if (!handlers.Contains(h)) handlers.Add(h);
        }

        public static void Forget(Handler h) => handlers.Remove(h);

        private static void Dispatch(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Walking backwards lets a handler remove itself while the list is being walked.
            for (int n = handlers.Count - 1; n >= 0; n--)
            {
                // Skips slots emptied when a handler removed more than one entry.
                if (n >= handlers.Count) continue;
                // Each handler is isolated: an exception is logged and the rest still run.
                try { handlers[n]?.Invoke(kind, a, b, i, f); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    // A sporeling-hive root tangle blocking a hive path. Dealt enough damage (tangle HP
    // scales with the party size) and it shrivels away, audibly and visibly, and stays
    // gone; the path stays open for the rest of the run.
    public class BurnableRoots : MonoBehaviour, IDamageable, IHealthDisplay, IRoomTask,
        IInteractable, Net.IServerInteractable
    {
        [Tooltip("The roots' look (shrivels away when burnt)")]
        public Transform visual;
        [Tooltip("Solid colliders that block the passage")]
        public Collider[] blockers;
        public NavMeshObstacle carve;
        public string displayName = "Root Tangle";
        public float maxHealth = 180f;

        private NetEntity ne;
        private float hp;
        private float sendAt;
        private bool done, shownBurnt;

        public float Health => hp;
        public bool Done => done || (ne && (ne.flags & 2) != 0);
        public Vector3 Position => transform.position;
        /// <summary>
        /// Offsets the id into its own range; without a NetEntity the low 16 bits of the instance
        /// id are used.
        /// </summary>
        public int DamageId => 140000 + (ne ? ne.id : (GetInstanceID() & 0xffff));
        public bool CanTakeDamage => !Done;
        public string HealthName => displayName;
        public float HealthFraction => maxHealth > 0 ? Mathf.Clamp01(hp / maxHealth) : 0;
        public bool ShowHealth => !Done;

        private void Awake()
        {
            ne = GetComponent<NetEntity>();
            hp = maxHealth;
            // Subscribed in Awake and dropped in OnDestroy, so disabled tangles still follow HP
            // updates.
            HiveEvents.Listen(OnEvent);
        }

        private void Start()
        {
            // Only the server scales HP; clients learn the scaled maximum from RootsHp. Four
            // players give 1 + 0.35 × 3 = 2.05, so 180 becomes 369.
            if (Net.Net.IsServer)
            {
                // Scale with party size so more players really do chop through it faster.
                maxHealth *= 1f + 0.35f * (Mathf.Max(1, Net.Net.PlayerCount) - 1);
                hp = maxHealth;
            }
        }

        private void OnEnable() => Damageables.Register(this);
        private void OnDisable() => Damageables.Unregister(this);
        private void OnDestroy() => HiveEvents.Forget(OnEvent);

        public string GetPrompt(PlayerInteractor who) => Done ? null
            : "Hive roots! Burn them with your laser";
        /// <summary>
        /// The prompt still shows, but the tangle can only be cleared by damage.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => false;
        public void Interact(PlayerInteractor who) { }
        public void InteractServer(ulong byClient) { }

        public void TakeDamage(float amount)
        {
            if (!Net.Net.IsServer || Done) return;
            hp -= amount;
            if (hp <= 0f) { hp = 0f; CompleteServer(); }
            // Sends at most once every 0.15 s, but the killing hit is always sent so clients see
            // zero.
            if (Time.time >= sendAt || hp <= 0f)
            {
                sendAt = Time.time + 0.15f;
                DungeonNet.Send(HiveEvents.RootsHp, new Vector3(hp, maxHealth, 0f),
                    transform.position, ne ? ne.id : 0, 0f);
            }
        }

        public void CompleteServer()
        {
            if (Done) return;
            done = true;
            hp = 0f;
            if (ne) ne.flags |= 2;
        }

        private void OnEvent(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Clients only; the id must match this tangle's NetEntity id, or 0 on both sides.
            if (kind != HiveEvents.RootsHp || Net.Net.IsServer) return;
            if ((ne ? ne.id : 0) != i) return;
            hp = a.x;
            maxHealth = Mathf.Max(1f, a.y);
        }

        private void Update()
        {
            // Plays once on each peer when Done first reads true, whether set locally or by the
            // net flag.
            if (Done && !shownBurnt) { shownBurnt = true; StartCoroutine(Burn()); }
        }

        private IEnumerator Burn()
        {
            // Passage opens at once, before the shrink animation finishes.
            foreach (var c in blockers) if (c) c.enabled = false;
            if (carve) carve.enabled = false;
            AudioManager.PlayLocal("impact_ceramic", transform.position + Vector3.up * 2f, 0.8f, 40f);
            for (int i = 0; i < 6; i++)
                MowerAttacks.Puff(transform.position + new Vector3(
                    UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(0.3f, 3.6f),
                    UnityEngine.Random.Range(-0.4f, 0.4f)), 1.2f,
                    new Color(1f, 0.55f, 0.2f), 1.2f);
            Vector3 s0 = visual ? visual.localScale : Vector3.one;
            float t = 0f;
            // Over 1.2 s the roots shrink to 60 % width and 2 % height, then the visual is hidden.
            while (t < 1.2f && visual)
            {
                t += Time.deltaTime;
                float u = Mathf.SmoothStep(0f, 1f, t / 1.2f);
                visual.localScale = new Vector3(
                    s0.x * Mathf.Lerp(1f, 0.6f, u), s0.y * Mathf.Lerp(1f, 0.02f, u),
                    s0.z * Mathf.Lerp(1f, 0.6f, u));
                yield return null;
            }
            if (visual) visual.gameObject.SetActive(false);
        }
    }

    // A nutrient pod feeding the queen. On the server it owns its HP and reports hits
    // to the queen; SetAlive swaps the root material and the flow line. While the queen
    // runs shield waves, each pod is periodically covered by a spore shield.
    public class NutrientPod : MonoBehaviour, IDamageable, Weapons.IHealthDisplay
    {
        public int index;
        public SporolingQueenBoss queen;
        public Transform bulb;
        public Renderer[] rootSegments;
        public LineRenderer flow;
        public Renderer shield;
        public Renderer warnRing;
        public Light glow;
        public Material rootAlive;
        public Material rootDead;
        public float maxHealth = 240f;
        [Header("Spore shield rhythm (phase 2+)")]
        public float shieldPeriod = 7f;
        public float shieldOn = 3f;
        public float shieldWarn = 1.2f;

        public float Health { get; set; }
        public bool Alive { get; private set; } = true;
        /// <summary>
        /// Pods take the ids just after the queen's, one per index; 2040 is the base without a
        /// queen.
        /// </summary>
        public int DamageId => (queen ? queen.damageId : 2040) + 1 + index;
        /// <summary>
        /// Damage is refused while shielded, dead, or while the queen is inactive or dead.
        /// </summary>
        public bool CanTakeDamage => queen && queen.Active && !queen.Dead
                                     && Alive && !Shielded;
        public string HealthName => Shielded ? "Nutrient Pod (SPORE SHIELD)" : "Nutrient Pod";
        public float HealthFraction => maxHealth > 0 ? Mathf.Clamp01(Health / maxHealth) : 0f;
        public bool ShowHealth => queen && queen.Active && !queen.Dead && Alive;
        // Deterministic off the level clock, with each pod's cycle offset by its index
        // so the pods don't shield all at once.
        public bool Shielded => queen && queen.ShieldWaves && Alive
                                && ShieldClock < shieldOn;
        private bool ShieldWarning => queen && queen.ShieldWaves && Alive
                                      && ShieldClock > shieldPeriod - shieldWarn;
        /// <summary>
        /// With the defaults each index is shifted by 7 / 2.6 ≈ 2.7 s; a pod is shielded for clock
        /// 0 to 3 and warns from 5.8 to 7.
        /// </summary>
        private float ShieldClock => Mathf.Repeat(
            Time.timeSinceLevelLoad + index * (shieldPeriod / 2.6f), shieldPeriod);

        private void Awake()
        {
            Health = maxHealth;
            if (bulb) bulb0 = bulb.localScale;
            if (shield) shield.enabled = false;
            if (warnRing) warnRing.enabled = false;
        }

        private void OnEnable() => Damageables.Register(this);
        private void OnDisable() => Damageables.Unregister(this);

        public void TakeDamage(float amount)
        {
            // Health is only lowered here; any death or clamping is left to the queen's handler.
            if (!Net.Net.IsServer || !CanTakeDamage) return;
            Health -= amount;
            if (queen) queen.PodHitServer(this);
        }

        public void SetAlive(bool on)
        {
            if (Alive == on) return;
            Alive = on;
            if (rootSegments != null) foreach (var r in rootSegments)
                if (r) r.sharedMaterial = on ? rootAlive : rootDead;
            if (flow) flow.enabled = on;
        }

        private float aliveK = 1f;
        private Vector3 bulb0;
        private void Update()
        {
            // Wilting runs at 2.2 per second (under 0.5 s) and recovery at 0.8 per second (1.25
            // s).
            aliveK = Mathf.MoveTowards(aliveK, Alive ? 1f : 0f,
                Time.deltaTime * (Alive ? 0.8f : 2.2f));
            if (bulb)
            {
                float breathe = Alive ? 1f + Mathf.Sin(Time.time * 3f + index) * 0.05f : 1f;
                float sag = Mathf.Lerp(0.3f, 1f, aliveK);
                bulb.localScale = new Vector3(bulb0.x * sag * breathe,
                    bulb0.y * Mathf.Lerp(0.2f, 1f, aliveK) * breathe, bulb0.z * sag * breathe);
            }
            if (glow) glow.intensity = Mathf.Lerp(0f, 2.2f, aliveK) * (Shielded ? 1.5f : 1f);
            bool s = Shielded;
            if (shield)
            {
                shield.enabled = s;
                if (s) shield.transform.localScale = Vector3.one * (4.2f
                    + Mathf.Sin(Time.time * 9f) * 0.12f);
            }
            if (warnRing)
            {
                // Warning flash, six times a second, while the shield is about to start.
                bool w = ShieldWarning;
                // Lit for 60 % of each sixth of a second.
                warnRing.enabled = w && (Mathf.Repeat(Time.time * 6f, 1f) < 0.6f);
            }
        }
    }

    // Dungeon set dressing for the sporeling hive: breathes, flaps, bobs or spins,
    // seeded from its position.
    public class HiveWobble : MonoBehaviour
    {
        public Mode mode;
        public float speed = 1.5f;
        public float amount = 0.06f;
        public enum Mode { Breathe, Flap, Bob, Spin }
        private Vector3 s0, p0;
        private Quaternion r0;
        private float seed;
        private void Awake()
        {
            s0 = transform.localScale; p0 = transform.localPosition; r0 = transform.localRotation;
            // World x and z give nearby props different phases within one sine cycle.
            seed = (transform.position.x * 0.37f + transform.position.z * 0.71f) % 6.28f;
        }
        private void Update()
        {
            float w = Mathf.Sin(Time.time * speed + seed);
            switch (mode)
            {
                case Mode.Breathe:
                    // Widens while flattening: x and z grow by amount × w while y shrinks by 60 %
                    // of that.
                    transform.localScale = new Vector3(s0.x * (1 + w * amount), s0.y * (1 - w * amount * 0.6f),
                        s0.z * (1 + w * amount));
                    break;
                case Mode.Flap:
                    // Width swings between 55 % and 100 % of the original, twice per sine cycle
                    // because of Abs.
                    transform.localScale = new Vector3(s0.x * (0.55f + 0.45f * Mathf.Abs(w)), s0.y, s0.z);
                    break;
                case Mode.Bob:
                    transform.localPosition = p0 + Vector3.up * w * amount;
                    break;
                case Mode.Spin:
                    // Turns speed × 57 degrees per second about the local y axis, about 85.5 with
                    // the default speed.
                    transform.localRotation = r0 * Quaternion.Euler(0, Time.time * speed * 57f, 0);
                    break;
            }
        }
    }
}
