/*
 * Input actions a control hint can point to, from interact and fire to menu tabs.
 */
namespace AlienGame.Core
{
    public enum HintAction
    {
        Interact,
        Fire,
        AltFire,
        Wheel,
        Cloak,
        Crouch,
        Jump,
        Sprint,
        Pause,
        Back,
        Confirm,
        Move,
        Look,
        TabPrev,
        TabNext,
        Scroll,
        View
    }
}
