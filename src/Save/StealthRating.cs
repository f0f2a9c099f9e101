/*
 * Stealth grades from none through messy and sneaky up to ghost.
 */
namespace AlienGame.Save
{
    public enum StealthRating
    {
        None,
        Messy,
        Sneaky,
        Ghost
    }
}
