/*
 * Completes on the server once every entry in the inherited `targets` list is non-null and reports
 * `IsAbducted`. An empty list never completes.
 */
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Roswell
{
    public class RooftopStatueObjective : AbductObjective
    {
        public Transform beamFrom;

        public override string DisplayText => Completed ? description : $"{description} (beam it from the street)";

        void Update()
        {
            if (Completed || !Net.Net.IsServer) return;
            if (targets.Count == 0) return;
            foreach (var t in targets)
                if (!t || !t.IsAbducted) return;
            Complete();
        }
    }
}
