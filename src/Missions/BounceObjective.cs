using System.Collections.Generic;
using AlienGame.Net;

namespace AlienGame.Missions
{
    /// <summary>
    /// Bounce on the trampolines (BounceSurface) enough times. Bounces are counted on the
    /// server, from the host directly and from clients through their player's RPC.
    /// </summary>
    public class BounceObjective : Objective
    {
        // Every enabled bounce objective, so the static entry point reaches them.
        static readonly List<BounceObjective> All = new List<BounceObjective>();

        public int required = 3;
        int bounces;

        public override string DisplayText => Completed ? description
            : $"{description} ({bounces}/{required})";

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>Counts one bounce toward every open bounce objective (server only).</summary>
        public static void ServerBounce(string byPlayer = null)
        {
            if (!Net.Net.IsServer) return;
            foreach (var o in All.ToArray())
            {
                if (o.Completed) continue;
                if (++o.bounces < o.required) continue;
                Toasts.All(Net.Net.IsMultiplayer && !string.IsNullOrEmpty(byPlayer)
                    ? byPlayer + " stuck the landing! Bounces done." : "Boing! Bounces done.");
                o.Complete();
            }
        }
    }
}
