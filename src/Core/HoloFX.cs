namespace AlienGame.Core
{
    /// <summary>
    /// Band counts for MaterialLibrary.BeamInstance: how many bright bands scroll along a beam.
    /// </summary>
    public static class HoloFX
    {
        /// <summary>The tractor beam: six bands drifting along its length.</summary>
        public const float BandBeam = 6f;
        /// <summary>A bolt: one band, a solid streak.</summary>
        public const float Bolt = 1f;
    }
}
