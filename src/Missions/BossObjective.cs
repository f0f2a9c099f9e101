/*
 * Completes this objective once the linked boss fires OnDefeated; without a boss nothing is
 * subscribed.
 */
using AlienGame.Boss;
using UnityEngine;

namespace AlienGame.Missions
{
    public class BossObjective : Objective
    {
        public OverlordBoss boss;
        void Start()
        {
            if (boss) boss.OnDefeated += Complete;
        }
    }
}
