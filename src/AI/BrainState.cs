/*
 * Behaviour modes an NPC can be in, from its daily routine through to being abducted.
 */
namespace AlienGame.AI
{
    public enum BrainState
    {
        Routine,
        Investigate,
        Alerted,
        CallingPolice,
        Cower,
        Stunned,
        Hypnotized,
        Commanded,
        Carried,
        Falling,
        Abducted
    }
}
