namespace AlienGame.Boss.Mower
{
    /// <summary>
    /// Arena commands from the boss to every player, sent as a byte. The 17 handled kinds come first,
    /// in MowerArena.Handle's order, so each has its slot in MowerArena's counters; the last three
    /// names are the ones the senders use for the same kinds.
    /// </summary>
    public enum MowerEvent : byte
    {
        State,
        BladeRing,
        Rocks,
        Charge,
        Lob,
        Wind,
        Gas,
        GnomeBomb,
        Vent,
        CopterSpawn,
        CopterShot,
        CopterDie,
        Pickup,
        ValveHp,
        Crash,
        Break,
        Defeated,
        /// <summary>One chute rock: from a, direction b, speed f, i 1 on the first of a volley.</summary>
        RockLob = Rocks,
        /// <summary>One weed-killer cloud: from a, target b, duration f.</summary>
        GasPatch = Gas,
        /// <summary>The radiator grille opens for f seconds and vents steam.</summary>
        Grille = Vent
    }
}
