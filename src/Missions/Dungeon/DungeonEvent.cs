namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Built-in kinds of DungeonNet events, sent as a byte. Every value is below 100: kinds from
    /// 100 up go to DungeonDirector.CustomEvent. The last names are the ones senders use for the
    /// same kinds.
    /// </summary>
    public enum DungeonEvent : byte
    {
        EnemyWake,
        EnemyHit,
        EnemyDie,
        Shot,
        Slam,
        Beam,
        RoomEngaged,
        RoomCleared,
        BossState,
        BossDefeated,
        Summon,
        Wake = EnemyWake,
        /// <summary>Health and max health in a.x and a.y, stun seconds in a.z.</summary>
        Damage = EnemyHit,
        Die = EnemyDie,
        Shoot = Shot,
        /// <summary>A beam: milliseconds * 16 + style in i.</summary>
        Arc = Beam
    }
}
