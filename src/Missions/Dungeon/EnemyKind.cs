namespace AlienGame.Missions.Dungeon
{
    /// <summary>How a DungeonEnemy moves and attacks.</summary>
    public enum EnemyKind
    {
        Grunt,
        Brute,
        Exploder,
        Shooter,
        Turret,
        Drone,
        Swimmer
    }
}
