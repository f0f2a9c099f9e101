namespace AlienGame.Missions.Roswell
{
    /// <summary>
    /// Beam the saucer up. Requires the exhibit to be POWERED (console solved) before
    /// it'll even beam; completes once every target has been abducted.
    /// </summary>
    public class SaucerRecoveryObjective : AbductObjective
    {
        public SaucerExhibit exhibit;

        /// <summary>
        /// The hint is appended only while incomplete. Powered is read locally, so every peer shows
        /// it.
        /// </summary>
        public override string DisplayText =>
            !Completed && exhibit != null
                ? description + (exhibit.Powered ? " (it's awake - beam it up!)" : " (re-plot its nav-computer first)")
                : description;

        void Update()
        {
            // Only the server completes this, and an empty target list never completes.
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            // A destroyed target blocks completion just like one not yet abducted.
            foreach (var target in targets)
                if (!target || !target.IsAbducted) return;
            Complete();
        }
    }
}
