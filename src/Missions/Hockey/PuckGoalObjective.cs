/*
 * Each frame checks whether the puck lies inside the goal box. Every machine plays the horn and
 * lamp when the puck enters. Only the server counts goals, raises the goalie bot's level and
 * respots the puck after a short delay. The server also respots a puck that leaves the rink or
 * sits still far from its spot. A puck with gravity off counts as carried, and a puck that entered
 * the box while carried does not score.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;

namespace AlienGame.Missions.Hockey
{
    /// <summary>The match: shoot the puck into the goalie bot's net. Each goal raises the bot's level; after the
    /// required number the objective completes. The server decides goals; everyone sees and hears the celebration.</summary>
    public class PuckGoalObjective : Objective
    {
        public Rigidbody puck;
        public Transform puckSpot;
        [Tooltip("Inside of the net: a box of halfExtents in this transform's local space")] public Transform goalZone;
        public Vector3 halfExtents = new Vector3(1.25f, 0.75f, 0.5f);
        public GoalieBot bot;
        public Light goalLight;
        public Renderer goalLamp;
        public int required = 1;

        public int Goals { get; private set; }
        public override string DisplayText => Completed ? description : $"{description} ({Goals}/{required})";

        /// <summary>Rink area (x/z half extents around the world origin) the puck must stay in</summary>
        [Tooltip("Rink area (x/z half extents around the world origin) the puck must stay in")] public Vector2 rinkHalf = new Vector2(20.5f, 10.5f);

        private bool wasInside;
        private bool enteredCarried;
        /// <summary>
        /// respawnAt at -1 means no respot is pending; a positive value is the time when the server
        /// respots.
        /// </summary>
        private float outsideTimer, lampTimer, idleTimer, respawnAt = -1f;
        private Material lampOff, lampOn;

        private void Start()
        {
            if (goalLamp) { lampOff = goalLamp.sharedMaterial; lampOn = new Material(lampOff); lampOn.SetColor("_EmissionColor", new Color(4f, 0.3f, 0.2f)); }
            if (goalLight) goalLight.enabled = false;
        }

        private bool Carried => puck && !puck.useGravity;

        private bool InGoal()
        {
            if (!puck || !goalZone) return false;
            // The puck's position is converted into goalZone's local space, so the box turns and
            // scales with that transform and halfExtents are measured in it.
            Vector3 l = goalZone.InverseTransformPoint(puck.position);
            return Mathf.Abs(l.x) < halfExtents.x && Mathf.Abs(l.y) < halfExtents.y && Mathf.Abs(l.z) < halfExtents.z;
        }

        private void Update()
        {
            if (!puck) return;
            float dt = Time.deltaTime;
            bool inside = InGoal();
            if (inside && !wasInside)
            {
                enteredCarried = Carried;
                // The server or host stays silent when a carried puck enters, while a remote
                // client celebrates any entry.
                if (!enteredCarried || Net.Net.IsRemoteClient) Celebrate();
            }
            wasInside = inside;

            if (lampTimer > 0f)
            {
                lampTimer -= dt;
                // While the lamp timer runs its 2.4 seconds, the light flickers between intensity
                // 3 and 9.
                if (goalLight) goalLight.intensity = 6f + Mathf.Sin(Time.time * 18f) * 3f;
                if (lampTimer <= 0f) { if (goalLight) goalLight.enabled = false; if (goalLamp && lampOff) goalLamp.sharedMaterial = lampOff; }
            }

            if (!Net.Net.IsServer) return;

            // While a respot is pending, the server skips scoring, so a puck resting in the net
            // counts only once.
            if (respawnAt > 0f)
            {
                if (Time.time >= respawnAt) Respot();
                return;
            }

            if (inside && !Carried)
            {
                // A puck that entered while carried gets only this toast, even after it is dropped
                // inside the box. After completion, goals no longer count but the puck is still
                // respotted.
                if (enteredCarried) Toasts.All("No goal! You can't carry it in - grab the puck and right-click to SHOOT.");
                else if (!Completed)
                {
                    Goals++;
                    if (bot) bot.Level = Goals;
                    // Example with required 3: goals one and two toast that the robot gets
                    // angrier; the third toasts "3/3 - HAT TRICK!" and completes.
                    if (Goals >= required) { Toasts.All("GOAL!!! " + (required > 1 ? $"{Goals}/{required} - HAT TRICK! " : "") + "The robot's circuits are fried."); Complete(); }
                    else Toasts.All($"GOAL!!! {Goals}/{required} - the robot gets angrier...");
                }
                respawnAt = Time.time + 1.6f;
                return;
            }

            // bookkeeping: puck left the rink, or just sat there
            var p = puck.position;
            bool outside = Mathf.Abs(p.x) > rinkHalf.x || Mathf.Abs(p.z) > rinkHalf.y || p.y < -1f || p.y > 14f;
            // The timer resets on any frame when the puck is in bounds or carried, so it must stay
            // out for 2.5 seconds in a row.
            outsideTimer = outside && !Carried ? outsideTimer + dt : 0f;
            if (outsideTimer > 2.5f) Respot();
            // Idle means not carried, moving slower than about 0.22 units per second and more than
            // 9 units from the spot. After 10 such seconds the puck is respotted.
            bool idle = !Carried && puck.linearVelocity.sqrMagnitude < 0.05f && puckSpot && (p - puckSpot.position).magnitude > 9f;
            idleTimer = idle ? idleTimer + dt : 0f;
            if (idleTimer > 10f) { idleTimer = 0f; Respot(); }
        }

        private void Celebrate()
        {
            Vector3 at = goalZone ? goalZone.position : puck.position;
            HockeySynth.PlayAt(HockeySynth.GoalHorn(), at + Vector3.up * 3f, 0.9f, 90f, false, null);
            lampTimer = 2.4f;
            if (goalLight) goalLight.enabled = true;
            if (goalLamp && lampOn) goalLamp.sharedMaterial = lampOn;
        }

        public void Respot()
        {
            respawnAt = -1f; outsideTimer = 0f;
            // The timers always clear. A puck that is carried at this moment is flagged as
            // carried-in, so it cannot score by being dropped into the net, and it is left where
            // it is.
            if (Carried) enteredCarried = true;
            if (!puck || !puckSpot) return;
            // never touch a puck someone's carrying/shooting
            if (!puck.useGravity) return;
            puck.linearVelocity = puck.angularVelocity = Vector3.zero;
            puck.position = puckSpot.position;
            puck.transform.position = puckSpot.position;
            puck.rotation = Quaternion.identity;
        }
    }
}
