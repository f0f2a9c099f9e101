/*
 * Completes the objective when its boss raises Defeated, and also checks Dead every frame as a
 * fallback.
 */
using AlienGame.Missions.Dungeon;
using UnityEngine;

namespace AlienGame.Missions.Objectives
{
    public class DungeonBossObjective : Objective
    {
        public DungeonBoss boss;

        void Start()
        {
            if (boss) boss.Defeated += () => Complete();
        }

        void Update()
        {
            if (!Completed && boss && boss.Dead) Complete();
        }
    }
}
