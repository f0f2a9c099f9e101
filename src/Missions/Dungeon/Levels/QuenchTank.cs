/*
 * Runs one coolant tank in the Titan fight: opening the valve empties a full tank, and the tank
 * then refills on a timer, or, from boss phase 3, only when cranked. Interact forwards to
 * InteractServer, which picks the new state and calls SetServer. SetServer only sends a
 * ForgeEvents.Tank event, and Current changes only inside Apply, which also starts the pour
 * effects. Update lets the server finish refill timers and, on every instance, eases the bar,
 * deluge, wheel and grate marker toward Current.
 */
using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Boss.Mower;
using AlienGame.Net;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Coolant tanks against the Titan. Crank (phase 3+) to refill;
    /// lure the Titan onto the grate, then open the valve.
    /// Server-authoritative via the DungeonNet protocol.</summary>
    public class QuenchTank : MonoBehaviour, IInteractable, IServerInteractable
    {
        public enum State { Full, Empty, Refilling }
        public int index;
        public ForgeTitanBoss boss;
        [Tooltip("Centre of the grate on the floor")]
        public Transform grate;
        public Renderer grateMark;
        [Tooltip("The coolant deluge (shown while it pours)")]
        public GameObject deluge;
        public float hitRadius = 3.6f;
        public float autoRefill = 13f;
        public float crankSeconds = 3.5f;
        public Transform wheel;            // local wheel spun while cranking
        [Tooltip("Coolant level bar on the tank (scaled on Y)")]
        public Transform level;
        float fill = 1f;

        public State Current { get; private set; } = State.Full;
        float refillAt, pourUntil, wheelSpin;
        Material markReady, markNow, markEmpty;

        public Vector3 DropPoint => grate ? grate.position : transform.position;
        public bool Ready => Current == State.Full;

        void Awake()
        {
            markReady = MaterialLibrary.Toon(new Color(0.2f, 0.6f, 0.8f), 0f, new Color(0.2f, 0.8f, 1.1f));
            markNow = MaterialLibrary.Toon(new Color(0.5f, 1f, 1f), 0f, new Color(1.2f, 2.6f, 3f));
            markEmpty = MaterialLibrary.Toon(new Color(0.15f, 0.15f, 0.18f), 0f, new Color(0.02f, 0.02f, 0.03f));
            if (deluge) deluge.SetActive(false);
        }

        /// <summary>
        /// From boss phase 3 on, an empty tank no longer refills by itself and must be cranked.
        /// </summary>
        bool Crank => boss && boss.Phase >= 3;

        public string GetPrompt(PlayerInteractor who)
        {
            if (!boss || !boss.Active || boss.Dead) return null;
            switch (Current)
            {
                case State.Full: return boss.OnGrate(this) ? "OPEN THE QUENCH VALVE - it's on the grate!" : "Open the quench valve (lure the Titan onto the grate first)";
                case State.Refilling: return "Refilling...";
                default: return Crank ? "Crank the pump to refill this tank" : "Tank empty - refilling by itself...";
            }
        }

        public bool CanInteract(PlayerInteractor who)
        {
            // A refilling tank can never be used, and an empty one only once cranking is allowed.
            return boss && boss.Active && !boss.Dead
                && (Current == State.Full || (Current == State.Empty && Crank));
        }

        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            // Repeats the boss and state checks instead of relying on the requesting client's
            // CanInteract.
            if (!boss || !boss.Active || boss.Dead) return;
            if (Current == State.Full)
            {
                // boss.Quenched decides whether the Titan was caught, and the event carries that
                // only as the hit flag.
                bool hit = boss.Quenched(this);
                SetServer(State.Empty, hit);
                refillAt = Time.time + autoRefill;
            }
            else if (Current == State.Empty && Crank)
            {
                SetServer(State.Refilling, false);
                refillAt = Time.time + crankSeconds;
            }
        }

        /// <summary>
        /// Packs the hit flag into the second vector's x as 1 or 0, the tank index as the int, and
        /// the state as a float.
        /// </summary>
        public void SetServer(State s, bool hit)
            => DungeonNet.Send(ForgeEvents.Tank, DropPoint, new Vector3(hit ? 1 : 0, 0, 0), index, (float)s);

        public void Apply(State s, bool hit)
        {
            var was = Current;
            Current = s;
            // Pour effects play only on a Full-to-Empty transition, so a repeated Apply with the
            // same state adds none. Refilling still resets the wheel timer.
            if (was == State.Full && s == State.Empty)
            {
                pourUntil = Time.time + 1.6f;
                wheelSpin = 1.5f;
                AudioManager.PlayLocal("emp", DropPoint + Vector3.up * 2f, 1f, 60f);
                StartCoroutine(Steam(hit));
            }
            if (s == State.Refilling) wheelSpin = crankSeconds;
            if (s == State.Full && was != State.Full) AudioManager.PlayLocal("power_on", transform.position + Vector3.up, 0.6f, 30f);
        }

        IEnumerator Steam(bool hit)
        {
            yield return new WaitForSeconds(0.35f);
            // A hit gives six larger puffs instead of three. Each puff is 0.6 higher than the last
            // and 0.12 seconds apart, after a 0.35 second delay.
            for (int i = 0; i < (hit ? 6 : 3); i++)
            {
                MowerAttacks.Puff(DropPoint + Vector3.up * (0.5f + i * 0.6f) + Random.insideUnitSphere * 1.2f,
                    hit ? 2.2f : 1.4f, new Color(0.9f, 0.95f, 1f), 2.5f);
                yield return new WaitForSeconds(0.12f);
            }
            // scald anyone standing on the grate
            var pc = PlayerController.Instance;
            if (pc)
            {
                float d = new Vector2(pc.transform.position.x - DropPoint.x, pc.transform.position.z - DropPoint.z).magnitude;
                // Only the local player is checked. With hitRadius 3.6, they are scalded within
                // 2.88 horizontally and 3 vertically of the grate.
                if (d < hitRadius * 0.8f && Mathf.Abs(pc.transform.position.y - DropPoint.y) < 3f)
                    DungeonAttacks.Hurt(10f, "SCALDING STEAM!");
            }
        }

        void Update()
        {
            if (Net.Net.IsServer && boss && boss.Active && !boss.Dead)
            {
                // Crankable tanks are skipped here, so an empty tank in phase 3 or later stays
                // empty until cranked.
                if (Current == State.Empty && !Crank && Time.time >= refillAt) SetServer(State.Full, false);
                else if (Current == State.Refilling && Time.time >= refillAt) SetServer(State.Full, false);
            }
            // Smooth the visible level toward the true state (cranks over time).
            float want = Current == State.Full ? 1f : Current == State.Refilling ? 1f : 0f;
            // While refilling, the bar fills over exactly crankSeconds. An empty tank drains at
            // 1.2 per second, and a full one rises at 1 per 1.5 seconds.
            float rate = Current == State.Refilling ? 1f / crankSeconds : (Current == State.Empty ? 1.2f : 1f / 1.5f);
            // An empty tank that refills by itself rises over autoRefill seconds, 13 by default.
            if (Current == State.Empty && !Crank && autoRefill > 0f) { want = 1f; rate = 1f / autoRefill; }
            // The pour overrides everything for 1.6 seconds; at 1.2 per second, a full bar empties
            // in about 0.83 seconds.
            if (Time.time < pourUntil) { want = 0f; rate = 1.2f; }
            fill = Mathf.MoveTowards(fill, want, Time.deltaTime * rate);
            if (level) level.localScale = new Vector3(level.localScale.x, Mathf.Max(0.02f, fill), level.localScale.z);
            if (deluge && deluge.activeSelf != (Time.time < pourUntil)) deluge.SetActive(Time.time < pourUntil);
            if (wheel && wheelSpin > 0f) { wheelSpin -= Time.deltaTime; wheel.Rotate(0, 0, 360f * Time.deltaTime, Space.Self); }
            if (grateMark)
            {
                bool active = boss && boss.Active && !boss.Dead;
                bool hot = active && Ready && boss.OnGrate(this);
                // A ready tank, or any tank while the fight is inactive, shows markReady. While
                // the boss is on the grate it blinks to markNow for 60% of every 0.25 seconds.
                // Otherwise the marker shows markEmpty.
                grateMark.sharedMaterial = !active || Ready ? (hot && Mathf.Repeat(Time.time * 4f, 1f) < 0.6f ? markNow : markReady) : markEmpty;
            }
        }
    }
}
