using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>
    /// The hub's dressing room terminal: opens the cosmetics shop screen
    /// on its own canvas and restores the HUD when it closes.
    /// </summary>
    public class WardrobeTerminal : MonoBehaviour, IInteractable
    {
        Canvas canvas;

        public string GetPrompt(PlayerInteractor who) => "Wardrobe (outfits, faces, hats & more)";
        /// <summary>
        /// Only one shop at a time: the canvas field stays set until the close callback clears it.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => !canvas;

        public void Interact(PlayerInteractor who)
        {
            // Input focus is pushed before the screen opens and popped on close, so the two must
            // stay paired around the shop's lifetime.
            InputFocus.Push(this);
            PlayerHUD.Instance?.SetHidden(true);
            canvas = UIFactory.CreateCanvas("WardrobeCanvas", 45);
            CosmeticShopScreen.Open(canvas.transform, () =>
            {
                Destroy(canvas.gameObject);
                canvas = null;
                PlayerHUD.Instance?.SetHidden(false);
                InputFocus.Pop(this);
            });
        }
    }
}
