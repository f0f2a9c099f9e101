using UnityEngine;
using AlienGame.Boss;
using AlienGame.Player;

namespace AlienGame.Missions
{
    // Optional bonus: still above half health when the boss falls.
    public class HealthBonusObjective : Objective
    {
        public OverlordBoss boss;
        void Start()
        {
            // Subscribed without ever unsubscribing; a missing boss leaves the objective
            // unreachable.
            if (boss) boss.OnDefeated += () =>
            {
                var h = PlayerHealth.Local;
                // Strictly above half, so finishing at exactly half health does not count.
                if (h && h.Current > h.max * 0.5f) Complete();
            };
        }
    }
}
