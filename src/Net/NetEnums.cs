/*
 * Shared enums for networking and sessions: cosmetic slots, effect kinds, networked entity kinds
 * and how a session is hosted or joined.
 */
namespace AlienGame.Net
{
    public enum CosmeticSlot
    {
        Hat,
        Glasses,
        Outfit,
        Face
    }

    public enum FxKind : byte
    {
        StunBolt,
        Decoy,
        Gravity,
        Emp,
        Shrink,
        HypnoDone,
        Abduct,
        Gust
    }

    public enum NetEntityKind : byte
    {
        Npc,
        /// <summary>
        /// NPC has the same value as Npc, so both spellings compare equal.
        /// </summary>
        NPC = Npc,
        Prop,
        Static
    }

    public enum SessionMode
    {
        None,
        SinglePlayer,
        OnlineHost,
        OnlineClient,
        LanHost,
        LanClient
    }
}
