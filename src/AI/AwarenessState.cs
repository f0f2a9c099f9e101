/*
 * Stages of an NPC's alertness, from unaware up to alerted.
 */
namespace AlienGame.AI
{
    public enum AwarenessState
    {
        Unaware,
        Suspicious,
        Searching,
        Alerted
    }
}
