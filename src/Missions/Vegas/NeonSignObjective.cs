using UnityEngine;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    // Beam up Lou's sign after the plug is shorted; completes once every target is abducted.
    public class NeonSignObjective : AbductObjective
    {
        public NeonPlug plug;

        /// <summary>
        /// The EMP reminder stays until the plug loses power.
        /// </summary>
        public override string DisplayText
            => (!Completed && plug && plug.Powered) ? description + " (EMP him first!)" : description;

        void Update()
        {
            // With no targets the objective never completes.
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            foreach (var a in targets)
                if (!a || !a.IsAbducted) return;
            Complete();
        }
    }
}
