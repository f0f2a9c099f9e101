namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// The Mownarch's fight stages in progression order. MowerBoss.Phase reads the ordinal
    /// (0–2 phase 1, 3–4 phase 2, later phase 3), and the stage travels as a float in its state.
    /// </summary>
    public enum MowerStage
    {
        Asleep,
        Intro,
        P1,
        Shield1,
        P2,
        Shield2,
        P3,
        Dead
    }
}
