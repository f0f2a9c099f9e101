using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using UnityEngine;

// The Amazing Zorp's stage show: while it's on, crowd NPCs that turn to investigate
// count as staring, and each new one lets out a little gasp. Enough of them staring
// completes the objective.

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// Counts distinct crowd NPCs seen in the Investigate state while the show is on, and completes
    /// at required.
    /// </summary>
    public class CrowdStareObjective : Objective
    {
        public ShowStage stage;
        public List<NPCBrain> crowd = new List<NPCBrain>();
        public int required = 4;

        readonly HashSet<NPCBrain> staring = new HashSet<NPCBrain>();
        float scanTimer;
        static readonly string[] Gasps = { "Ooooh!", "Whoa... who's THAT?", "Is this a new show?!", "Honey, look!", "Encore! ENCORE!", "Best act on the Strip!" };

        public int Count => staring.Count;
        public override string DisplayText =>
            Completed || staring.Count == 0 ? description : $"{description} ({Mathf.Min(staring.Count, required)}/{required} staring)";

        void Update()
        {
            // Only the server counts, and only every 0.2 s.
            if (Completed || !stage || !Net.Net.IsServer) return;
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0) return;
            scanTimer = 0.2f;
            // Switching the show off resets the count, so all the starers must be gathered during
            // one run of the show.
            if (!stage.ShowOn) { staring.Clear(); return; }
            foreach (var npc in crowd)
            {
                // Each NPC counts once per run of the show.
                if (!npc || !npc.isActiveAndEnabled || staring.Contains(npc)) continue;
                // Noticed the show (turned around) and not fled
                if (npc.State == BrainState.Investigate)
                {
                    staring.Add(npc);
                    // The index uses the count after adding, so the first gasp is Gasps[1]. It
                    // wraps after six.
                    npc.Say(Gasps[staring.Count % Gasps.Length], 2.5f);
                }
            }
            if (staring.Count >= required) { Complete(); Toasts.All("The whole casino floor stopped to stare at THE AMAZING ZORP!"); }
        }
    }
}
