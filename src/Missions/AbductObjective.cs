using System.Collections.Generic;
using AlienGame.Weapons;

namespace AlienGame.Missions
{
    /// <summary>
    /// Beam up the marked targets. Completes by itself on the server once enough of them are
    /// abducted; subclasses add their own gates and texts.
    /// </summary>
    public class AbductObjective : Objective
    {
        public List<Abductable> targets = new List<Abductable>();
        [UnityEngine.Tooltip("Targets that must be abducted (0 = all of them)")]
        public int required;

        // A single target shows no counter.
        public override string DisplayText => Completed || Needed <= 1 ? description
            : $"{description} ({Abducted}/{Needed})";

        int Needed => required > 0 ? required : targets.Count;

        int Abducted
        {
            get
            {
                int n = 0;
                foreach (var t in targets) if (t && t.IsAbducted) n++;
                return n;
            }
        }

        protected virtual void OnEnable() => Abductable.OnAnyAbducted += OnTargetAbducted;
        protected virtual void OnDisable() => Abductable.OnAnyAbducted -= OnTargetAbducted;

        void OnTargetAbducted(Abductable a)
        {
            // Only the server completes. An empty target list never completes.
            if (Completed || !Net.Net.IsServer || targets.Count == 0 || !targets.Contains(a)) return;
            if (Abducted >= Needed) Complete();
        }
    }
}
