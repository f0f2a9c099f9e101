using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // Burning Kendo Prize: the plush only tumbles out when the kendo machine is beaten
    // (PrizePlush drops him and unlocks him for the tractor beam).
    public class PlushPrizeObjective : AbductObjective
    {
        public PrizePlush plush;

        public override string DisplayText => Completed || !plush
            ? description
            : description + (plush.Won ? " (he's out - beam him up!)" : " (win him first)");

        private void Update()
        {
            if (Completed || !AlienGame.Net.Net.IsServer || targets.Count == 0) return;
            // Every target must exist and be abducted. A missing target blocks completion, and an
            // empty list never completes.
            foreach (var t in targets) if (!t || !t.IsAbducted) return;
            Complete();
        }
    }
}
