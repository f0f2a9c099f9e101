/*
 * Body poses a character can hold, including the pose a routine step asks for on arrival.
 */
namespace AlienGame.AI
{
    public enum CharPose
    {
        Idle,
        Sit,
        Cower,
        Stunned,
        Hypnotized,
        Carried,
        Phone,
        Push,
        Sleep,
        LookAround,
        Bark,
        Panic,
        Watch,
        Cook,
        Nap,
        Crouch,
        Drive,
        GetUp,
        Dance
    }
}
