/*
 * Opens the cosmetic shop on its own canvas when the player interacts. Interact takes input focus,
 * hides the HUD and creates the canvas. The close callback undoes these steps in reverse order.
 */
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Hub
{
    // Walk-up access to the wardrobe (cosmetic shop screen).
    public class WardrobeTerminal : MonoBehaviour, IInteractable
    {
        Canvas canvas;

        public string GetPrompt(PlayerInteractor who) => "Wardrobe (outfits, faces, hats & more)";
        /// <summary>
        /// A non-null canvas means the shop is open, which blocks a second Interact until the close
        /// callback clears it.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => canvas == null;

        public void Interact(PlayerInteractor who)
        {
            AlienGame.Core.InputFocus.Push(this, false);
            PlayerHUD.Instance?.SetHidden(true);
            canvas = UIFactory.CreateCanvas("WardrobeCanvas", 45, null);
            CosmeticShopScreen.Open(canvas.transform, () =>
            {
                Destroy(canvas.gameObject); canvas = null;
                PlayerHUD.Instance?.SetHidden(false);
                AlienGame.Core.InputFocus.Pop(this);
            });
        }
    }
}
