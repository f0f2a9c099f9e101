/*
 * On the server, counts each target once it is hypnotized, announces each one and completes when
 * every listed target has been counted. Progress is shown when there is more than one target.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Net;
using AlienGame.AI;

namespace AlienGame.Missions
{
    // Objective: NPCs are hypnotized. Counts completion automatically.
    public class HypnotizeObjective : Objective
    {
        public List<NPCBrain> targets = new List<NPCBrain>();
        /// <summary>
        /// A set, so each NPC is counted once and stays counted.
        /// </summary>
        readonly HashSet<NPCBrain> done = new HashSet<NPCBrain>();
        public int Done => done.Count;

        void Update()
        {
            if (Completed || !Net.Net.IsServer) return;
            foreach (var t in targets)
            {
                if (!t) continue;
                if (t.IsHypnotized && done.Add(t))
                    Net.Toasts.All($"{t.displayName} is under our control! ({done.Count}/{targets.Count})");
            }
            // Requiring a non-empty list keeps an empty objective from completing immediately.
            if (done.Count >= targets.Count && targets.Count > 0) Complete();
        }

        public override string DisplayText
        {
            get
            {
                if (targets.Count <= 1) return description;
                return $"{description} ({done.Count}/{targets.Count})";
            }
        }
    }
}
