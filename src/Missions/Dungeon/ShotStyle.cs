namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Look of a dungeon projectile, slam or beam. It travels as an int, and a beam packs it as
    /// i % 16, so there are at most 16 styles.
    /// </summary>
    public enum ShotStyle
    {
        Laser,
        Rock,
        Ice,
        Spore,
        Fire,
        Torpedo,
        Wisp,
        Bolt,
        Gear,
        Chip,
        Plasma
    }
}
