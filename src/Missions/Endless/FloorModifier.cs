namespace AlienGame.Missions.Endless
{
    /// <summary>
    /// A floor's twist. Standard is value 0 and never rolled; EndlessFloors.ModifierFor rolls among
    /// all the values after it.
    /// </summary>
    public enum FloorModifier
    {
        Standard,
        GoldRush,
        LightsOut,
        HotPursuit,
        Stampede,
        Lockdown,
        Blitz
    }
}
