/*
 * Species of NPC: a human or one of four animals.
 */
namespace AlienGame.AI
{
    public enum NPCKind
    {
        Human,
        Dog,
        Cow,
        Pig,
        Bull
    }
}
