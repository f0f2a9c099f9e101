/*
 * On the server, completes once the boss arena's destroyed-drone count reaches required. The
 * display text caps the count, so 12 destroyed of 10 shows (10/10).
 */
using AlienGame.Boss;
using UnityEngine;

namespace AlienGame.Missions
{
    public class DroneObjective : Objective
    {
        public int required = 10;
        void Update()
        {
            if (!Completed && Net.Net.IsServer && BossArena.Instance && BossArena.Instance.DronesDestroyed >= required) Complete();
        }
        public override string DisplayText => Completed || !BossArena.Instance
            ? description
            : $"{description} ({Mathf.Min(BossArena.Instance.DronesDestroyed, required)}/{required})";
    }
}
