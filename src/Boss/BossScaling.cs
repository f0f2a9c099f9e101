using UnityEngine;
using AlienGame.Missions;
using AlienGame.Net;

namespace AlienGame.Boss
{
    /// <summary>
    /// Boss health and damage grow with the crew size: +50% health and +15% damage per player past
    /// the first.
    /// </summary>
    public static class BossScaling
    {
        /// <summary>
        /// The mission's scaled crew size (clients read the host's), else the connected players;
        /// 1 when offline.
        /// </summary>
        public static int Players
        {
            get
            {
                if (MissionController.Instance) return Mathf.Max(1, MissionController.Instance.Players);
                if (NetGame.Instance && NetGame.Instance.IsSpawned) return Mathf.Max(1, NetGame.Instance.ScaledPlayers.Value);
                return Net.Net.IsServer ? Net.Net.PlayerCount : 1;
            }
        }

        public static float HealthMul() => HealthMul(Players);

        /// <summary>1 alone, 1.5 with two players, 2.5 with four.</summary>
        public static float HealthMul(int players) => 1f + 0.5f * (Mathf.Max(1, players) - 1);

        public static float DamageMul() => 1f + 0.15f * (Players - 1);
    }
}
