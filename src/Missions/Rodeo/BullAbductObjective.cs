namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// Beam up the mechanical bull once it has been powered down.
    /// </summary>
    public class BullAbductObjective : AbductObjective
    {
        /// <summary>
        /// While powered, BuckingBull keeps the bull unbeamable until it stops.
        /// </summary>
        public BuckingBull bull;
    }
}
