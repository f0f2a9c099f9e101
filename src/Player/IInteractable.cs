/*
 * What a player interactor can use: prompt text, an availability check and the action.
 */
namespace AlienGame.Player
{
    public interface IInteractable
    {
        string GetPrompt(PlayerInteractor who);
        bool CanInteract(PlayerInteractor who);
        void Interact(PlayerInteractor who);
    }
}
