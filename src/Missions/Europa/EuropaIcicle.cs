using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions.Europa
{
    /// <summary>
    /// An icicle driven by its HazardZone: it shakes on the warning, drops on the
    /// strike and shatters into shards, then regrows when the zone is off.
    /// </summary>
    public class EuropaIcicle : MonoBehaviour
    {
        public HazardZone zone;
        /// <summary>The icicle model (moved down when it falls)</summary>
        [Tooltip("The icicle model (moved down when it falls)")]
        public Transform icicle;
        public GameObject shards;
        public float dropHeight = 7f;

        private Vector3 home;
        private HazardZone.State last;
        private float fallT;

        private void Start()
        {
            // The home position is captured once, and every later Off and Warning frame places the
            // icicle relative to it.
            if (icicle) home = icicle.localPosition;
        }

        private void Update()
        {
            if (!zone || !icicle) return;
            var s = zone.Current;
            switch (s)
            {
                case HazardZone.State.Off:
                    icicle.localPosition = home;
                    // This regrows the icicle after a shatter. Scale rises from 0 toward 1 at 0.8
                    // per second, so a full regrow takes about 1.25 s.
                    icicle.localScale = Vector3.one * Mathf.MoveTowards(icicle.localScale.x, 1f, Time.deltaTime * 0.8f);
                    if (shards && shards.activeSelf) shards.SetActive(false);
                    break;
                case HazardZone.State.Warning:
                    icicle.localScale = Vector3.one;
                    // The shake offset is at most 0.06 on x and z. The two different frequencies
                    // keep the wobble from tracing a plain circle.
                    icicle.localPosition = home + new Vector3(Mathf.Sin(Time.time * 47f), 0f, Mathf.Cos(Time.time * 39f)) * 0.06f;
                    // The crack sound plays only on the first Warning frame, because last still
                    // holds the previous state here.
                    if (last != s)
                        AudioManager.PlayLocal("impact_ceramic", transform.position, 0.45f, 22f);
                    // fallT is zeroed here, so the strike that follows starts its fall from rest.
                    fallT = 0f;
                    break;
                default: // Strike
                    fallT += Time.deltaTime;
                    // The fall accelerates as 15·t² and is capped at dropHeight. With the default
                    // 7 the icicle lands after about 0.68 s.
                    float drop = Mathf.Min(dropHeight, 15f * fallT * fallT);
                    icicle.localPosition = home + Vector3.down * drop;
                    if (drop >= dropHeight)
                    {
                        icicle.localScale = Vector3.zero;
                        // Checking activeSelf means the shards turn on, and the shatter sound
                        // plays, only once per strike.
                        if (shards && !shards.activeSelf)
                        {
                            shards.SetActive(true);
                            AudioManager.PlayLocal("impact_ceramic", transform.position, 0.9f, 30f);
                        }
                    }
                    break;
            }
            last = s;
        }
    }

    /// <summary>
    /// Every avatar in the mission: in multiplayer the connected NetPlayers with their
    /// positions, single-player the local PlayerController. Shared by the Europa
    /// objective classes.
    /// </summary>
    public static class EuropaPlayers
    {
        public static void Positions(List<(object, Vector3)> into)
        {
            into.Clear();
            // This falls back to the local controller when networking is off or no NetPlayers
            // exist yet. Null players are skipped, and the player object itself is the key callers
            // use.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var p in Net.Net.Players)
                    if (p) into.Add((p, p.transform.position));
            }
            else if (PlayerController.Instance)
                into.Add((PlayerController.Instance, PlayerController.Instance.transform.position));
        }
    }

    /// <summary>
    /// Reveals the scientist's ice sculpture: the shown objects replace the hidden ones
    /// once the task is done or the objective is completed.
    /// </summary>
    public class EuropaSculptureReveal : MonoBehaviour
    {
        public HypnoTask task;
        public Objective objective;
        public GameObject[] show;
        public GameObject[] hide;
        public string toast = "The scientist carved a magnificent ALIEN out of the ice. Modern art!";
        private bool done;

        private void Start()
        {
            // The sculpture parts start hidden, so only the reveal below can show them.
            foreach (var o in show)
                if (o) o.SetActive(false);
        }

        private void Update()
        {
            // This reveals when either the task is done or the objective is completed. A missing
            // reference counts as not done, so if both are missing the sculpture is never
            // revealed.
            if (done || (!task || !task.IsDone) && (!objective || !objective.Completed)) return;
            // done latches, so the swap, sound and toast happen once.
            done = true;
            foreach (var o in show)
                if (o) o.SetActive(true);
            foreach (var o in hide)
                if (o) o.SetActive(false);
            AudioManager.PlayLocal("beam_arrive", transform.position + Vector3.up, 0.6f, 30f);
            // Only the server sends the toast, so it goes out once instead of once per machine. An
            // empty toast skips it.
            if (Net.Net.IsServer && !string.IsNullOrEmpty(toast)) Toasts.All(toast);
        }
    }

    /// <summary>
    /// While the local player is over the frozen lake, swaps in skating movement:
    /// a different acceleration and boosted walk and sprint speeds, restored on
    /// leaving. Purely local, so each player skates independently.
    /// </summary>
    public class EuropaSlipperyIce : MonoBehaviour
    {
        public float radius = 18f;
        public float maxHeight = 1.2f;
        public float acceleration = 1.8f;
        public float speedBoost = 1.35f;

        private bool skating;
        private bool told;
        private float origAccel, origWalk, origSprint;
        private PlayerController pc;

        public bool Inside(Vector3 p)
        {
            var d = p - transform.position;
            // Only a band from 0.5 below the centre to maxHeight above counts. Inside that band
            // the distance is measured flat on XZ.
            if (d.y < -0.5f || d.y > maxHeight) return false;
            d.y = 0f;
            return d.magnitude <= radius;
        }

        private void Update()
        {
            // If the controller instance changed, the old one gets its speeds back before the
            // switch, so boosted values never stay on a stale player.
            if (PlayerController.Instance != pc)
            {
                if (skating) Stop();
                pc = PlayerController.Instance;
            }
            if (!pc) return;
            bool inside = Inside(pc.transform.position);
            if (inside && !skating)
            {
                skating = true;
                // The originals are saved on entry and written back by Stop. For example, a walk
                // speed of 4 becomes 5.4 with the default 1.35 boost.
                origAccel = pc.acceleration; origWalk = pc.walkSpeed; origSprint = pc.sprintSpeed;
                pc.acceleration = acceleration;
                pc.walkSpeed = origWalk * speedBoost;
                pc.sprintSpeed = origSprint * speedBoost;
                // The hint shows once per component. If the player lacks input focus, told stays
                // false and the hint is tried again on the next entry.
                if (!told && Core.InputFocus.PlayerHasFocus)
                {
                    told = true;
                    PlayerHUD.Instance?.ShowToast("Wheee! You're skating. Momentum carries you on the lake.");
                }
            }
            else if (!inside && skating) Stop();
        }

        private void Stop()
        {
            skating = false;
            // skating is cleared even when the controller is gone, so the next entry saves fresh
            // originals.
            if (!pc) return;
            pc.acceleration = origAccel;
            pc.walkSpeed = origWalk;
            pc.sprintSpeed = origSprint;
        }

        /// <summary>
        /// Disabling mid-skate restores normal movement.
        /// </summary>
        private void OnDisable()
        {
            if (skating) Stop();
        }
    }

    /// <summary>
    /// A thin-ice slab that cycles solid, cracking and broken on a timer; while broken
    /// its walkable floor and intact visual are switched off.
    /// </summary>
    public class EuropaThinIce : MonoBehaviour
    {
        public enum State { Solid, Cracking, Broken }
        public float solidSeconds = 7f, crackSeconds = 2.2f, brokenSeconds = 4f;
        /// <summary>The walkable slab (disabled while broken)</summary>
        [Tooltip("The walkable slab (disabled while broken)")]
        public Collider floor;
        public GameObject intactVisual, crackedVisual, brokenVisual;

        /// <summary>
        /// -1 is a sentinel that matches no state. It makes the first Update apply floor and
        /// visuals, and lets that first apply skip the sounds.
        /// </summary>
        private State last = (State)(-1);

        public State Current
        {
            get
            {
                float total = solidSeconds + crackSeconds + brokenSeconds;
                // With the defaults the cycle is 13.2 s: solid for 0–7, cracking for 7–9.2, broken
                // for 9.2–13.2. phase shifts where each slab starts in that cycle.
                var t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, total);
                if (t < solidSeconds) return State.Solid;
                if (t < solidSeconds + crackSeconds) return State.Cracking;
                return State.Broken;
            }
        }

        /// <summary>Time offset into the cycle.</summary>
        public float phase;

        private void Update()
        {
            var s = Current;
            // The floor and visuals are only touched when the state changes.
            if (s == last) return;
            if (floor) floor.enabled = s != State.Broken;
            if (intactVisual) intactVisual.SetActive(s != State.Broken);
            if (crackedVisual) crackedVisual.SetActive(s == State.Cracking);
            if (brokenVisual) brokenVisual.SetActive(s == State.Broken);
            if (last != (State)(-1))
            {
                if (s == State.Cracking)
                    AudioManager.PlayLocal("impact_ceramic", transform.position, 0.5f, 22f);
                if (s == State.Broken)
                    AudioManager.PlayLocal("impact_soft", transform.position, 0.8f, 25f);
            }
            last = s;
        }
    }
}
