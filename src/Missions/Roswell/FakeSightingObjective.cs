/*
 * Runs a fake-UFO objective on the server that counts a hold timer up while a physics prop hovers
 * over a viewing spot in front of enough tourists who are watching. The prop counts as hovering
 * when it is more than `minHeight` above the viewpoint and within `range` of it horizontally. At
 * least `watchersNeeded` tourists must pass `RoswellKit.Watching` and be close enough to the prop.
 * While all of these hold, `Progress` grows and a watching tourist sometimes gasps. Otherwise
 * `Progress` decays at the same rate instead of resetting. At `holdSeconds` all watching tourists
 * post a line and the objective completes.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Roswell
{
    public class FakeSightingObjective : Objective
    {
        public Rigidbody prop;
        [Tooltip("Centre of the tourists' viewing spot")]
        public Transform viewpoint;
        public float minHeight = 3.5f;
        public float range = 22f;
        public float holdSeconds = 3f;
        public int watchersNeeded = 2;
        public List<NPCBrain> tourists = new List<NPCBrain>();

        static readonly string[] Gasps =
            { "LOOK! UP THERE!", "Is that... a SAUCER?!", "Get the camera! GET THE CAMERA!",
              "It's REAL! I KNEW it!", "Honey, are you filming?!", "It's wobbling! They ALWAYS wobble!" };

        float lineCooldown, hintCooldown;

        public float Progress { get; private set; }

        /// <summary>
        /// Uses the full 3D distance to the prop, with a margin of `range + 6` (28 m by default),
        /// so a high prop can be out of reach of a tourist standing under it.
        /// </summary>
        int Watchers(Vector3 at)
        {
            int n = 0;
            foreach (var b in tourists)
                if (RoswellKit.Watching(b) && Vector3.Distance(b.transform.position, at) < range + 6f) n++;
            return n;
        }

        /// <summary>
        /// Shows the percentage only while progress is above zero. For example, 1.5 s of a 3 s hold
        /// shows 50%.
        /// </summary>
        public override string DisplayText =>
            Completed || Progress <= 0f ? description : $"{description} ({Mathf.RoundToInt(Mathf.Clamp01(Progress / holdSeconds) * 100)}%)";

        void Update()
        {
            float dt = Time.deltaTime;
            lineCooldown -= dt;
            hintCooldown -= dt;
            // The cooldowns still tick after completion or on clients, but nothing else runs
            // unless this is the server and the prop is assigned and active.
            if (Completed || !Net.Net.IsServer || !prop || !viewpoint || !prop.gameObject.activeInHierarchy) return;

            Vector3 at = prop.position;
            bool hovering = at.y - viewpoint.position.y > minHeight;
            bool onStage = RoswellKit.FlatDistance(at, viewpoint.position) < range;

            if (!hovering || !onStage)
            {
                // Decaying instead of resetting means short slips cost only their own length. For
                // example, 2 s of progress followed by a 0.5 s dip leaves 1.5 s.
                Progress = Mathf.Max(0f, Progress - dt);
                return;
            }
            // Too few watchers also makes progress decay, and it shows a hint at most every 10 s.
            if (Watchers(at) < watchersNeeded)
            {
                if (hintCooldown <= 0f)
                {
                    hintCooldown = 10f;
                    Toasts.All("Nobody's watching the sky... the tourists need to be awake to be fooled!");
                }
                Progress = Mathf.Max(0f, Progress - dt);
                return;
            }

            Progress += dt;
            // Every 1.2 s, watching tourists are tried in list order with a 60% chance each. The
            // first success gasps, and sometimes none does.
            if (lineCooldown <= 0f)
            {
                lineCooldown = 1.2f;
                foreach (var b in tourists)
                    if (RoswellKit.Watching(b) && Random.value < 0.6f)
                    { b.Say(Gasps[Random.Range(0, Gasps.Length)], 2f); break; }
            }
            if (Progress >= holdSeconds)
            {
                foreach (var b in tourists)
                    if (RoswellKit.Watching(b)) b.Say("#ROSWELL2026 #TheTruthIsOutThere", 4f);
                Toasts.All("The tourists caught a 'UFO' on camera! 4 million views and counting.");
                Complete();
            }
        }
    }
}
