/*
 * Shows the portal only when the save records "m10_summit" as completed. Until the Moon mission is
 * completed, a teaser toast appears 4 s after start. As an interactable, only the server can use
 * it to launch the catalog mission.
 */
using UnityEngine;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.Core;
using AlienGame.UI;

namespace AlienGame.Hub
{
    /// <summary>
    /// The secret lunar portal on the bridge, shown once the summit mission is completed.
    /// Walking in (host) launches the Moon mission.
    /// </summary>
    public class MoonPortal : MonoBehaviour, IInteractable
    {
        public const string MissionId = "m11_moon";

        private void Start()
        {
            // With no GameManager the save is null and the portal stays hidden.
            SaveData save = GameManager.Instance ? GameManager.Instance.Save : null;
            bool moonUnlocked = save != null && save.IsCompleted("m10_summit");
            gameObject.SetActive(moonUnlocked);
            if (moonUnlocked && !save.IsCompleted(MissionId)) Invoke(nameof(Tease), 4f);
        }

        private void Tease()
        {
            PlayerHUD.Instance?.ShowToast("Something is stirring on the dark side of the Moon... (a portal has opened on the bridge)");
        }

        public string GetPrompt(PlayerInteractor who)
        {
            if (!Net.Net.IsServer) return "Moon portal (the host can open it)";
            return "SECRET: Travel to the Moon (boss fight!)";
        }

        /// <summary>
        /// Refused during a scene transition, so a second interaction cannot start the mission
        /// twice.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) =>
            Net.Net.IsServer && !GameManager.Instance.IsTransitioning;

        public void Interact(PlayerInteractor who)
        {
            var mission = MissionCatalog.Get(MissionId);
            // An id missing from the catalog does nothing.
            if (mission != null) GameManager.Instance.StartMission(mission);
        }
    }
}
