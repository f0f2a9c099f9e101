/*
 * Shows a toast, sending it by RPC when hosting a multiplayer game.
 */
using UnityEngine;
namespace AlienGame.Net {
  public static class Toasts {
    public static void All(string text){
      if (Net.IsMultiplayer && Net.IsServer && NetGame.Instance) { NetGame.Instance.ToastRpc(text); return; }
      // Otherwise shown only locally; skipped if no HUD exists.
      AlienGame.UI.PlayerHUD.Instance?.ShowToast(text);
    }
  }
}
