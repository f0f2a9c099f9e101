/*
 * Runs a timed barrel race whose logic only runs while Net.IsServer is true. The first hypnotized
 * human within gateRadius of the start gate becomes the Racer and has its walk speed raised. It
 * must then sweep sweepNeeded degrees around each barrel in turn and return to the gate. Update
 * drives everything: LookForRacer polls while no racer is set, and the race loop tracks the angle
 * swept around the current barrel. Disqualify or Finish ends the run, restoring the saved speed
 * and turning the marker rings off.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// BARREL RACING: hypnotize a civilian at the start gate and steer them around each
    /// barrel in order, then back through the gate, within the time limit. Breaking the
    /// spell or running out of time disqualifies the run.
    /// </summary>
    public class BarrelRaceObjective : Objective
    {
        /// <summary>
        /// Visited in list order; NextBarrel indexes into this list and equals barrels.Count once
        /// the last barrel is rounded and the racer must head back to the gate.
        /// </summary>
        public List<Transform> barrels = new List<Transform>();
        public float gateRadius = 2.6f;
        [Tooltip("How close the racer must stay to a barrel while going around it")]
        public float roundRadius = 4.2f;
        [Tooltip("Degrees swept around a barrel to count it")]
        public float sweepNeeded = 220f;
        public float timeLimit = 75f;
        public float racerSpeed = 3.4f;
        [Tooltip("Optional glowing ring per barrel, lit for the barrel that's next")]
        public List<GameObject> nextMarkers = new List<GameObject>();
        public Transform startGate;
        public TextMesh scoreboard;
        public NPCBrain[] crowd;            // cheer when someone takes a corner
        public GameObject[] hideOnComplete; // hidden once the race is won
        static readonly string[] Cheers = {"YEEE-HAW!", "Look at 'em go!", "Ride 'em, cowboy!", "Is... is that the clown?", "WOOOO!"};

        public NPCBrain Racer { get; private set; }
        public int NextBarrel { get; private set; }
        public float RaceTime { get; private set; }
        public float Swept => Mathf.Abs(sweep);

        NPCBrain[] candidates;
        /// <summary>
        /// sweep is the signed sum of angle steps around the current barrel, lastAngle the previous
        /// in-radius sample, and inside whether such a sample exists yet.
        /// </summary>
        float savedWalk, sweep, lastAngle, boardTimer, scanTimer;
        bool inside;

        public override string DisplayText => Completed ? description
            : Racer != null ? $"{description} (barrel {Mathf.Min(NextBarrel + 1, barrels.Count)}/{barrels.Count}, {RaceTime:0}s)"
            : description;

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
                // boardTimer doubles as a one-shot flag: it starts at 0 and during a race sits in
                // 0..0.2 between frames, so this cleanup runs once on completion and the -1 stops
                // it repeating.
                if (boardTimer >= 0f)
                {
                    boardTimer = -1f;
                    SetMarker(-1);
                    if (hideOnComplete != null)
                        foreach (var o in hideOnComplete) if (o) o.SetActive(false);
                }
                return;
            }
            if (!Net.Net.IsServer) return;

            if (Racer == null) { LookForRacer(); return; }
            RaceTime += Time.deltaTime;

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

            Vector3 p = Racer.transform.position;
            if (NextBarrel < barrels.Count)
            {
                Transform b = barrels[NextBarrel];
                Vector3 d = p - b.position; d.y = 0f;
                float dist = d.magnitude;
                // Between roundRadius and roundRadius + 1.5 (4.2 to 5.7 with defaults) the sweep
                // is held rather than reset, and on re-entry the step from the last in-radius
                // sample is added.
                if (dist <= roundRadius)
                {
                    float ang = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
                    // DeltaAngle gives the signed shortest step, so circling either way
                    // accumulates while wobbling back and forth cancels; samples at 0, 90, 180 and
                    // -90 degrees add 90 three times, and 270 passes the default 220.
                    if (inside) sweep += Mathf.DeltaAngle(lastAngle, ang);
                    lastAngle = ang;
                    inside = true;
                    if (Mathf.Abs(sweep) >= sweepNeeded)
                    {
                        NextBarrel++; sweep = 0f; inside = false;
                        SetMarker(NextBarrel < barrels.Count ? NextBarrel : -1);
                        // NextBarrel is already incremented, so it reads 1-based here: rounding
                        // barrel index 0 announces "Barrel 1 rounded! On to barrel 2!".
                        Toasts.All(NextBarrel < barrels.Count
                            ? $"Barrel {NextBarrel} rounded! On to barrel {NextBarrel + 1}!"
                            : "Last barrel! Bring 'em home to the gate!");
                        Cheer();
                    }
                }
                else if (dist > roundRadius + 1.5f) { inside = false; sweep = 0f; }
            }
            else
            {
                Vector3 d = p - startGate.position; d.y = 0f;
                if (d.magnitude <= gateRadius) { Finish(); return; }
            }

            boardTimer -= Time.deltaTime;
            if (boardTimer <= 0f)
            {
                boardTimer = 0.2f;
                Board($"{Racer.displayName.ToUpper()}\n{RaceTime:00.0}s   BARREL {Mathf.Min(NextBarrel + 1, barrels.Count)}/{barrels.Count}");
            }
        }

        void LookForRacer()
        {
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f || !startGate) return;
            scanTimer = 0.2f;
            foreach (var n in candidates)
            {
                // Only NPCs found when Start ran are candidates, and the gate distance ignores
                // height.
                if (!n || !n.isActiveAndEnabled || n.kind != NPCKind.Human || !n.IsHypnotized) continue;
                Vector3 d = n.transform.position - startGate.position; d.y = 0f;
                if (d.magnitude > gateRadius) continue;
                Racer = n; RaceTime = 0f; NextBarrel = 0; sweep = 0f; inside = false;
                // Speed is only ever raised, never lowered; savedWalk lets Disqualify and Finish
                // restore the NPC's own value.
                savedWalk = n.walkSpeed; n.walkSpeed = Mathf.Max(n.walkSpeed, racerSpeed);
                n.Say("Must... ride... FAST!", 2.5f);
                SetMarker(0);
                Toasts.All("And they're off! Steer " + n.displayName + " around the barrels with the Hypno Ray (send minion here)!");
                Cheer();
                break;
            }
        }

        public void Disqualify(string why)
        {
            if (Racer == null) return;
            Racer.walkSpeed = savedWalk;
            // With Racer cleared, Update goes back to LookForRacer, so a racer still hypnotized
            // inside the gate can be picked up again on a later scan.
            Racer = null;
            SetMarker(-1);
            Board("BARREL RACE\nDISQUALIFIED!");
            Toasts.All(why);
        }

        void Finish()
        {
            var r = Racer;
            r.walkSpeed = savedWalk;
            Board($"{r.displayName.ToUpper()}\n{RaceTime:00.0}s  NEW RECORD!");
            Toasts.All($"{r.displayName} finishes the barrel race in {RaceTime:0.0}s! NEW ARENA RECORD!");
            Cheer();
            Racer = null;
            SetMarker(-1);
            Complete();
        }

        void Cheer()
        {
            if (crowd == null) return;
            int line = Random.Range(0, Cheers.Length);
            foreach (var c in crowd)
                if (c && c.isActiveAndEnabled && c.State == BrainState.Routine)
                    c.Say(Cheers[line++ % Cheers.Length], 2f);
        }

        void SetMarker(int idx)
        {
            // An index of -1 matches no marker, so it turns every ring off.
            for (int i = 0; i < nextMarkers.Count; i++)
                if (nextMarkers[i]) nextMarkers[i].SetActive(i == idx);
        }

        void Board(string text)
        {
            if (scoreboard && text != null) scoreboard.text = text;
        }
    }
}
