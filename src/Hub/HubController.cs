/*
 * Sets up the hub when the scene starts and keeps the multiplayer lobby panel current. Start is a
 * coroutine: it sets full ambient visibility and spawns a local player if no network session
 * exists. It then waits for the PlayerController and sets up the HUD, music, toasts and
 * objectives, may schedule OpenGlobe, and builds the lobby panel in multiplayer. BuildLobbyPanel
 * fills lobbyCanvas, codeText and crewText, which Update then redraws every frame, so Update does
 * nothing until that panel exists.
 */
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.Stealth;
using AlienGame.UI;

namespace AlienGame.Hub
{
    /// <summary>
    /// Hub behaviours: globe-map opening, the multiplayer lobby panel (room code + crew list), music,
    /// tutorial/welcome-back toasts, micro-mission objectives. Spawns a local player when no network
    /// session is active.
    /// </summary>
    public class HubController : MonoBehaviour
    {
        /// <summary>
        /// Spawn point for the fallback player; when unassigned the player appears at the origin
        /// facing yaw 0.
        /// </summary>
        public Transform playerStart;
        /// <summary>
        /// Opened by OpenGlobe; if unassigned, a pending unlock reveal never opens the globe.
        /// </summary>
        public GlobeMap globeMap;

        /// <summary>
        /// Stays null outside multiplayer, and Update treats null as "no lobby panel".
        /// </summary>
        private Canvas lobbyCanvas;
        private Text codeText;
        private Text crewText;

        private IEnumerator Start()
        {
            StealthTarget.AmbientVisibility = 1f;

            // Fallback when no network session is running (e.g. the Hub scene opened on its own).
            if (!Net.Net.Active)
                PlayerFactory.Create(playerStart ? playerStart.position : Vector3.zero,
                                     playerStart ? playerStart.eulerAngles.y : 0f, true);

            // Wait (briefly) for the PlayerController to exist before binding things to it.
            float t = 0f;
            // Frame times add up until the controller appears or about 10 seconds pass, roughly
            // 600 frames at 60 fps. After a timeout the setup still continues, and the HUD calls
            // below are null-conditional.
            while (PlayerController.Instance == null && t < 10f) { t += Time.deltaTime; yield return null; }

            PlayerHUD.Instance?.SetHidden(false);
            PlayerHUD.Instance?.SetBanner(null);
            AudioManager.PlayMusic("hub");

            var save = GameManager.Instance.Save;
            var result = GameManager.Instance.LastResult;
            // Only one welcome toast shows. Remote clients always get the host message, and
            // otherwise the tutorial message wins over the mission-success message.
            if (Net.Net.IsMultiplayer && Net.Net.IsRemoteClient)
            {
                PlayerHUD.Instance?.ShowToast("Welcome aboard! The host picks the next invasion at the globe console.");
            }
            else if (!save.seenTutorial)
            {
                PlayerHUD.Instance?.ShowToast("Welcome aboard, Commander Zib. Walk to the glowing console to choose an invasion target.");
            }
            else if (result != null && result.success)
            {
                // N0 adds group separators, so 1500 credits reads "+1,500" under an English
                // culture.
                PlayerHUD.Instance?.ShowToast($"Welcome back! +{result.creditsEarned:N0} Xeno Credits. Spend them at the Gadget Shop or the Wardrobe.");
            }

            // Shown after any welcome toast and then cleared, so it appears only once.
            if (!string.IsNullOrEmpty(GameManager.Instance.PendingHubToast))
            {
                PlayerHUD.Instance?.ShowToast(GameManager.Instance.PendingHubToast);
                AudioManager.PlayStinger("stinger_unlock", 0.8f);
                GameManager.Instance.PendingHubToast = null;
            }

            // The globe opens 1.6 s later, and only on the server when a reveal is pending and the
            // globe is assigned. The reveal string itself is not cleared here.
            if (!string.IsNullOrEmpty(save.pendingUnlockReveal) && globeMap)
                if (Net.Net.IsServer) Invoke(nameof(OpenGlobe), 1.6f);

            var hud = PlayerHUD.Instance;
            if (hud != null)
            {
                var objs = new System.Collections.Generic.List<ObjectiveView>();
                // Only the first objective depends on the role; the other two are marked as bonus.
                objs.Add(new ObjectiveView { text = Net.Net.IsServer ? "Use the command console (globe) to pick a target" : "Wait for the host to launch a mission" });
                objs.Add(new ObjectiveView { text = "Visit the Gadget Shop terminal", bonus = true });
                objs.Add(new ObjectiveView { text = "Try on outfits at the Wardrobe", bonus = true });
                hud.SetObjectives(objs);
            }

            // Building the panel sets lobbyCanvas, which switches on the per-frame lobby refresh
            // in Update.
            if (Net.Net.IsMultiplayer) BuildLobbyPanel();
        }

        private void BuildLobbyPanel()
        {
            lobbyCanvas = UIFactory.CreateCanvas("LobbyCanvas", 12, transform);
            var panel = UIFactory.Panel("LobbyPanel", lobbyCanvas.transform, new Color(0.04f, 0.05f, 0.12f, 0.85f));
            UIFactory.Place(panel.rectTransform, new Vector2(1f, 1f), new Vector2(-30f, -30f), new Vector2(460f, 300f), new Vector2(1f, 1f));
            // The title reads "LAN ADDRESS" for LAN host or client sessions and "JOIN CODE" for
            // any other mode.
            UIFactory.Place(UIFactory.Text("Title", panel.transform,
                Net.NetBootstrap.Mode == Net.SessionMode.LanHost || Net.NetBootstrap.Mode == Net.SessionMode.LanClient
                    ? "LAN ADDRESS" : "JOIN CODE", 24, color: new Color(0.7f, 1f, 0.8f)).rectTransform,
                new Vector2(0f, 1f), new Vector2(24f, -16f), new Vector2(400f, 34f), new Vector2(0f, 1f));
            codeText = UIFactory.Text("Code", panel.transform, "", 52, color: UIFactory.Warning);
            codeText.fontStyle = FontStyle.Bold;
            UIFactory.Place(codeText.rectTransform, new Vector2(0f, 1f), new Vector2(24f, -48f), new Vector2(420f, 70f), new Vector2(0f, 1f));
            crewText = UIFactory.Text("Crew", panel.transform, "", 24, color: Color.white);
            UIFactory.Place(crewText.rectTransform, new Vector2(0f, 1f), new Vector2(24f, -124f), new Vector2(420f, 170f), new Vector2(0f, 1f));
        }

        private void Update()
        {
            if (!lobbyCanvas) return;
            // The panel hides while another screen holds input focus.
            bool free = !InputFocus.PlayerHasFocus;
            lobbyCanvas.enabled = free;

            string code = Net.NetGame.CurrentCode;
            codeText.text = string.IsNullOrEmpty(code) ? "-" : code;

            // The cap is fixed at 5, so three connected players give "CREW 3/5". The count also
            // includes entries the loop below skips.
            var sb = new StringBuilder($"<b>CREW {Net.Net.Players.Count}/{5}</b>\n");
            foreach (var p in Net.Net.Players)
            {
                if (!p) continue;
                string hex = ColorUtility.ToHtmlStringRGB(p.SkinColor.Value);
                // "(host)" marks client id 0 and "(you)" marks the locally owned player, so the
                // host's own line carries both. The bullet takes the skin colour as RGB hex, with
                // alpha dropped.
                sb.Append($"<color=#{hex}>•</color> {p.PlayerName.Value}{(p.OwnerClientId == 0 ? "  (host)" : "")}{(p.IsOwner ? "  (you)" : "")}\n");
            }
            crewText.text = sb.ToString();
        }

        /// <summary>
        /// This runs after a delay, so it checks the player, the globe and input focus again at
        /// call time and skips opening if another screen has taken focus.
        /// </summary>
        private void OpenGlobe()
        {
            var pc = PlayerController.Instance;
            if (pc && globeMap && InputFocus.PlayerHasFocus) globeMap.Open(pc.mainCamera);
        }
    }
}
