/*
 * Runs a timed barrel race for one hypnotized Elver on the server. Each frame it either scans the
 * cached NPC list for a racer standing in the start gate, or tracks the current racer. The racer
 * must sweep round each barrel in list order and then return to the gate. Racer, NextBarrel, sweep
 * and inside are shared between LookForRacer, Update, Disqualify and Finish. The racer's walk
 * speed is raised on pickup and restored on either exit. Once Completed, every instance hides the
 * completion objects and the markers exactly once.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// The rodeo's Barrel Race. Hypnotize an Elver and bring it to the start gate, steer it
    /// around the barrels in order (sweeping far enough round each while staying close to it),
    /// then bring it home through the gate before the time limit runs out. Wandering off a
    /// barrel's ring loses the sweep so far.
    /// </summary>
    public class BarrelRaceObjective : Objective
    {
        /// <summary>
        /// The same gate starts the race and finishes it, and gateRadius measures both on the flat
        /// XZ plane.
        /// </summary>
        public Transform startGate;
        /// <summary>
        /// Barrels must be rounded in list order; only barrels[NextBarrel] is ever tested.
        /// </summary>
        public List<Transform> barrels = new List<Transform>();
        public float gateRadius = 2.6f;
        [Tooltip("How close the racer must stay to a barrel while going around it")]
        public float roundRadius = 4.2f;
        [Tooltip("Degrees swept around a barrel to count it")]
        public float sweepNeeded = 220f;
        public float timeLimit = 75f;
        public float racerSpeed = 3.4f;
        public TextMesh scoreboard;
        [Tooltip("Optional glowing ring per barrel, lit for the barrel that's next")]
        public List<GameObject> nextMarkers = new List<GameObject>();
        public NPCBrain[] crowd;
        public GameObject[] hideOnComplete;

        public NPCBrain Racer { get; private set; }
        public int NextBarrel { get; private set; }
        public float RaceTime { get; private set; }
        public float Swept => Mathf.Abs(sweep);
        /// <summary>
        /// Min caps the shown barrel number, so with 3 barrels and all rounded it reads 3/3 rather
        /// than 4/3.
        /// </summary>
        public override string DisplayText => Completed ? description
            : (Racer ? string.Format("{0} (barrel {1}/{2}, {3:0}s)", description, Mathf.Min(NextBarrel + 1, barrels.Count), barrels.Count, RaceTime)
                     : description);

        /// <summary>
        /// sweep is signed degrees around the current barrel and lastAngle is the previous bearing
        /// from it. boardTimer throttles scoreboard writes and also acts as a one-shot flag once
        /// completed.
        /// </summary>
        float savedWalk, sweep, lastAngle, boardTimer;
        bool inside;
        /// <summary>
        /// Filled once in Start, so NPCs created later can never become racers.
        /// </summary>
        NPCBrain[] candidates;
        float scanTimer;

        static readonly string[] Cheers = { "YEEE-HAW!", "Look at 'em go!", "Ride 'em, cowboy!", "Is... is that the clown?", "WOOOO!" };

        void Start()
        {
            candidates = FindObjectsByType<NPCBrain>(FindObjectsSortMode.None);
            SetMarker(-1);
            Board(scoreboard ? "BARREL RACE\nNEXT RIDER: ???" : null);
        }

        void Update()
        {
            if (Completed)
            {
                // boardTimer is never left negative during a race, so setting it to -1 makes this
                // cleanup run once.
                if (boardTimer >= 0f)
                {
                    boardTimer = -1f;
                    SetMarker(-1);
                    if (hideOnComplete != null)
                        foreach (GameObject g in hideOnComplete) if (g) g.SetActive(false);
                }
                return;
            }
            // Only the server picks racers, times them and judges progress.
            if (!Net.Net.IsServer) return;

            if (!Racer)
            {
                LookForRacer();
                return;
            }

            RaceTime += Time.deltaTime;
            // Checked before the time limit and progress, so losing hypnosis ends the race even on
            // a frame the gate is reached.
            if (!Racer.isActiveAndEnabled || !Racer.IsHypnotized)
            {
                Disqualify(Racer.displayName + " snapped out of it! Barrel race reset.");
                return;
            }
            if (RaceTime > timeLimit)
            {
                Disqualify("Time! Too slow for the barrel race. Try again!");
                return;
            }

            Vector3 flat = Racer.transform.position;
            if (NextBarrel < barrels.Count)
            {
                Transform b = barrels[NextBarrel];
                Vector3 d = flat - b.position;
                d.y = 0f;
                float dist = d.magnitude;
                if (dist <= roundRadius)
                {
                    // Bearing of the racer from the barrel in degrees, in the range -180 to 180.
                    float ang = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
                    // DeltaAngle takes the short way round, so moving from 170 to -170 adds +20
                    // rather than -340. The first frame inside only records a bearing and adds
                    // nothing.
                    if (inside) sweep += Mathf.DeltaAngle(lastAngle, ang);
                    lastAngle = ang;
                    inside = true;
                    // Abs lets either direction count, but reversing subtracts; going 120 one way
                    // then 50 back leaves 70.
                    if (Mathf.Abs(sweep) >= sweepNeeded)
                    {
                        NextBarrel++;
                        sweep = 0f;
                        inside = false;
                        SetMarker(NextBarrel < barrels.Count ? NextBarrel : -1);
                        // NextBarrel has already been incremented, so rounding index 0 reads
                        // "Barrel 1 rounded! On to barrel 2!".
                        Toasts.All(NextBarrel < barrels.Count
                            ? string.Format("Barrel {0} rounded! On to barrel {1}!", NextBarrel, NextBarrel + 1)
                            : "Last barrel! Bring 'em home to the gate!");
                        Cheer();
                    }
                }
                else if (dist > roundRadius + 1.5f)
                {
                    // Dropping inside also means re-entering starts from a fresh bearing instead
                    // of a stale one.
                    inside = false;        // wandered off the ring - no sweep credit
                    sweep = 0f;
                }
            }
            else
            {
                // Only reached after the last barrel, so passing through the gate earlier does not
                // finish.
                Vector3 gd = flat - startGate.position;
                gd.y = 0f;
                if (gd.magnitude <= gateRadius)
                {
                    Finish();
                    return;
                }
            }

            // Rewrites the scoreboard at most every 0.2 s rather than every frame.
            boardTimer -= Time.deltaTime;
            if (boardTimer <= 0f)
            {
                boardTimer = 0.2f;
                Board(string.Format("{0}\n{1:00.0}s   BARREL {2}/{3}", Racer.displayName.ToUpper(), RaceTime, Mathf.Min(NextBarrel + 1, barrels.Count), barrels.Count));
            }
        }

        void LookForRacer()
        {
            scanTimer -= Time.deltaTime;
            // Scans five times a second, and not at all without a start gate.
            if (scanTimer > 0f || !startGate) return;
            scanTimer = 0.2f;
            foreach (NPCBrain n in candidates)
            {
                if (!n || !n.isActiveAndEnabled || n.kind != NPCBrain.Kind.Elver || !n.IsHypnotized) continue;
                Vector3 d = n.transform.position - startGate.position;
                d.y = 0f;
                // The first qualifying Elver in the gate wins, and the loop stops at it.
                if (d.magnitude > gateRadius) continue;
                Racer = n;
                RaceTime = 0f;
                NextBarrel = 0;
                sweep = 0f;
                inside = false;
                // Saved here so Disqualify and Finish can put the speed back.
                savedWalk = n.walkSpeed;
                // Raises speed but never slows: a walkSpeed of 2 becomes 3.4, while 5 stays 5.
                n.walkSpeed = Mathf.Max(n.walkSpeed, racerSpeed);
                n.Say("Must... ride... FAST!", 2.5f);
                SetMarker(0);
                Toasts.All("And they're off! Steer " + n.displayName + " around the barrels with the Hypno Ray (send minion here)!");
                Cheer();
                break;
            }
        }

        public void Disqualify(string why)
        {
            // No-op without a racer, so it is safe to call repeatedly.
            if (!Racer) return;
            Racer.walkSpeed = savedWalk;
            Racer = null;
            SetMarker(-1);
            Board("BARREL RACE\nDISQUALIFIED!");
            Toasts.All(why);
        }

        void Finish()
        {
            // Kept in a local because Racer is cleared before Complete.
            NPCBrain racer = Racer;
            racer.walkSpeed = savedWalk;
            Board(string.Format("{0}\n{1:00.0}s  NEW RECORD!", racer.displayName.ToUpper(), RaceTime));
            Toasts.All(string.Format("{0} finishes the barrel race in {1:0.0}s! NEW ARENA RECORD!", racer.displayName, RaceTime));
            Cheer();
            Racer = null;
            SetMarker(-1);
            Complete();
        }

        void Cheer()
        {
            if (crowd == null) return;
            // A random start line goes to the first idle crowd member, and each next one gets the
            // following line, wrapping after the fifth.
            int i = Random.Range(0, Cheers.Length);
            foreach (NPCBrain n in crowd)
                if (n && n.isActiveAndEnabled && n.State == NPCBrain.AIState.Idle)
                    n.Say(Cheers[(i++) % Cheers.Length], 2f);
        }

        void SetMarker(int idx)
        {
            // Lights only the marker at idx, so -1 turns every marker off.
            for (int i = 0; i < nextMarkers.Count; i++)
                if (nextMarkers[i]) nextMarkers[i].SetActive(i == idx);
        }

        void Board(string text)
        {
            // A null text leaves the current scoreboard text unchanged.
            if (scoreboard && text != null) scoreboard.text = text;
        }
    }
}
