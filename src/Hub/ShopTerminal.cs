using UnityEngine;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;

namespace AlienGame.Hub
{
    /// <summary>
    /// Hub shop counter: spend Xeno Credits on gadgets. When the shop closes, the player's weapon
    /// system is rebuilt so new purchases are equipped right away.
    /// </summary>
    public class ShopTerminal : MonoBehaviour, IInteractable
    {
        private Canvas canvas;

        public string GetPrompt(PlayerInteractor who) => "Gadget Shop";
        /// <summary>
        /// Blocks reopening while a shop canvas already exists.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => !canvas;

        public void Interact(PlayerInteractor who)
        {
            // Focus is pushed with this as the owner and must be popped with the same owner in the
            // close callback.
            InputFocus.Push(this, freeMouse: false);
            PlayerHUD.Instance?.SetHidden(true);
            canvas = UIFactory.CreateCanvas("ShopCanvas", 45);
            ShopScreen.Open(canvas.transform, () =>
            {
                // Order on close: tear down the UI, restore the HUD and focus, then rebuild
                // weapons.
                Destroy(canvas.gameObject); canvas = null;
                PlayerHUD.Instance?.SetHidden(false);
                InputFocus.Pop(this);
                // Rebuild the weapons so new purchases show.
                var pc = PlayerController.Instance;
                if (pc) RefreshWeapons(pc);
            });
        }

        private static void RefreshWeapons(PlayerController pc)
        {
            var ws = pc.GetComponent<Weapons.WeaponSystem>();
            if (!ws) return;
            var cam = pc.mainCamera;
            var hands = pc.GetComponentInChildren<FirstPersonHands>();
            // Old weapons and their leftover effect children are removed before the component is
            // replaced, so no beam or effect loops outlive it.
            foreach (var w in ws.Weapons) Destroy(w);
            foreach (Transform child in ws.transform)
            {
                if (child.name == "WeaponWheel" || child.name.EndsWith("FX") || child.name == "StunBolt"
                    || child.name.StartsWith("Loop_beam") || child.name.StartsWith("Loop_hypno")) Destroy(child.gameObject);
            }
            Destroy(ws); // remove component; re-add via Init path
            // The camera and hands are read before the old system is destroyed, then handed to the
            // fresh component's Init.
            pc.gameObject.AddComponent<Weapons.WeaponSystem>().Init(pc, cam, hands);
        }
    }
}
