/*
 * Counts crowd NPCs that enter the Investigate state while the stage show is on. It completes when
 * enough of them have been counted. Scanning runs only on the server, five times a second.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    // "WTF" collector: each crowd NPC who actually spots the show for the first time counts
    // progress while the show is on.
    public class CrowdStareObjective : Objective
    {
        public ShowStage stage;
        public List<NPCBrain> crowd = new List<NPCBrain>();
        public int required = 4;
        readonly HashSet<NPCBrain> staring = new HashSet<NPCBrain>();
        float scanTimer;

        public int Count => staring.Count;

        /// <summary>
        /// The shown count is capped at required, so extra starers never display as 5/4.
        /// </summary>
        public override string DisplayText
            => (!Completed && staring.Count != 0)
                ? string.Format("{0} ({1}/{2} staring)", description, Mathf.Min(staring.Count, required), required)
                : description;

        static readonly string[] Gasps = { "Ooooh!", "Whoa... who's THAT?", "Is this a new show?!", "Honey, look!", "Encore! ENCORE!", "Best act on the Strip!" };

        void Update()
        {
            // Only the server counts progress and calls Complete.
            if (Completed || !stage || !Net.Net.IsServer) return;
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            // Rescans every 0.2 s, not every frame.
            scanTimer = 0.2f;
            // Turning the show off clears all progress, so the required count has to be reached
            // during one run of the show.
            if (!stage.ShowOn) { staring.Clear(); return; }
            foreach (var b in crowd)
            {
                if (!b || !b.isActiveAndEnabled || staring.Contains(b)) continue;
                // NPCs in any other state are skipped and rechecked on the next scan.
                if (b.State != BrainState.Investigate) continue; // actually spotted THE AMAZING ZORP
                staring.Add(b);
                // The index uses the count after adding, so the first starer says Gasps[1], and
                // the sixth wraps to Gasps[0].
                b.Say(Gasps[staring.Count % Gasps.Length], 2.5f);
            }
            if (staring.Count >= required)
            {
                Complete();
                Toasts.All("The whole casino floor stopped to stare at THE AMAZING ZORP!");
            }
        }
    }
}
