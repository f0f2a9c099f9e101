using UnityEngine;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// The vault heist: crack the vault and abduct every target. Completes once all targets
    /// are abducted.
    /// </summary>
    public class VaultHeistObjective : AbductObjective
    {
        public MinigameStation vault;

        public override string DisplayText
        {
            get
            {
                // The vault hint only shows while the objective is unfinished.
                if (!Completed && vault) return description + (vault.IsSolved ? " (vault open!)" : " (crack the vault)");
                return description;
            }
        }

        void Update()
        {
            // An empty target list never completes.
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            // A destroyed target also blocks completion.
            foreach (Abductable a in targets) if (!a || !a.IsAbducted) return;
            Complete();
        }
    }
}
