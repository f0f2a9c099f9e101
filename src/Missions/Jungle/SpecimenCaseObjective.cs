/*
 * Completes, on the server, once every inherited target is abducted. The HUD hint asks for the
 * bio-lock while the linked case is still locked.
 */
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>Beam the biological display case — lizard and all — up to the ship.</summary>
    public class SpecimenCaseObjective : AbductObjective
    {
        public JungleCaseLock caseLock;

        public override string DisplayText
        {
            get
            {
                if (!Completed && caseLock && caseLock.Locked) return description + " (crack its bio-lock first)";
                return description;
            }
        }

        private void Update()
        {
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            // One missing or not-yet-abducted target ends this frame's check. An empty list never
            // completes.
            foreach (var a in targets)
                if (!a || !a.IsAbducted) return;
            Complete();
        }
    }
}
