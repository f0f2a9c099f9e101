using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// Casino mission: crack the vault lock minigame, then beam the marked gold loot up from inside the
    /// cage. (Extends AbductObjective so abducted targets stay tracked - the DisplayText adds the vault.)
    /// </summary>
    public class VaultHeistObjective : AbductObjective
    {
        public MinigameStation vault;

        public override string DisplayText
        {
            get
            {
                // The vault state only changes the text. Completion below depends only on the
                // targets.
                if (Completed || !vault) return description;
                return description + (vault.IsSolved ? " (vault open!)" : " (crack the vault)");
            }
        }

        void Update()
        {
            // Only the server completes.
            if (Completed || !Net.Net.IsServer) return;
            // under the AbductObjective path: every marked target beamed aboard
            if (targets.Count == 0) return;
            foreach (var t in targets)
                if (!t || !t.IsAbducted) return;
            Complete();
        }
    }
}
