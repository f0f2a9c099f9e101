using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Volcano
{
    // Magma Plumbing: needs BOTH jobs - the regulator solved and the intake jammed
    // with a boulder. Then the pump overloads.
    public class MagmaPumpObjective : Objective
    {
        public MagmaPump pump;

        public override string DisplayText
        {
            get
            {
                if (Completed || !pump) return description;
                // Green rich-text marks a job that is done.
                string r = pump.Regulated ? "<color=#7CFF8A>regulator</color>" : "regulator";
                string i = pump.Plugged ? "<color=#7CFF8A>intake</color>" : "intake";
                return $"{description} ({r}, {i})";
            }
        }

        private void Update()
        {
            if (Completed || !AlienGame.Net.Net.IsServer || !pump) return;
            // On the server, Plugged is the latched jam flag, not the proximity fallback.
            if (pump.Regulated && pump.Plugged)
            {
                Toasts.All("MAGMA PUMP OVERLOAD! The refinery is drowning in its own lava. Oops.");
                Complete();
            }
        }
    }
}
