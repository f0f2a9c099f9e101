using AlienGame.Missions;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Boss.Mower
{
    /// <summary>Bonus goal: take the machine down with at least half your health left.</summary>
    public class MowerHealthObjective : Objective
    {
        public MowerBoss boss;

        void Start()
        {
            // Checked once, at defeat, against this client's local player; exactly half health
            // does not count.
            if (boss) boss.OnDefeated += () =>
            {
                var lp = Player.PlayerHealth.Local; // finish with more than half your health left
                if (lp && !lp.Dead && lp.Current > lp.max * 0.5f) Complete();
            };
        }
    }
}
