/*
 * Powers up or darkens a hub station depending on whether the endless mission is unlocked in the
 * save, and labels it with the saved best score and floor. The unlock flag is set only in Start,
 * so it stays fixed while the hub is loaded. The prompt, the interact check and the mission start
 * all rely on that flag, and starting also needs the server side and no running scene transition.
 */
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Hub
{
    /// <summary>
    /// Hub station for Infinite Mode: dark until it's unlocked, then powered up,
    /// showing the best score and floor. The host starts the endless mission here.
    /// </summary>
    public class EndlessPortal : MonoBehaviour, IInteractable
    {
        [Tooltip("Shown only while the pod is powered (glow, hologram, label)")]
        public GameObject[] poweredVisuals;
        [Tooltip("Shown only while it's still locked (dark screen)")]
        public GameObject[] lockedVisuals;
        public TextMesh bestLabel;

        bool unlocked;

        void Start()
        {
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            unlocked = MissionCatalog.EndlessUnlocked(save);
            if (poweredVisuals != null) foreach (var g in poweredVisuals) if (g) g.SetActive(unlocked);
            if (lockedVisuals != null) foreach (var g in lockedVisuals) if (g) g.SetActive(!unlocked);
            var rec = save?.GetRecord(MissionCatalog.Endless.id);
            if (bestLabel)
            {
                // There are three cases. When locked, it shows LOCKED. When a record has a
                // positive score, it shows, for example, BEST: 12,345  -  FLOOR 4, with the floor
                // part only when the best floor exceeds 1. Otherwise it shows the plain mode name.
                bestLabel.text = !unlocked ? "LOCKED"
                    : rec != null && rec.bestScore > 0 ? $"BEST: {rec.bestScore:N0}" + (save.endlessBestFloor > 1 ? $"  -  FLOOR {save.endlessBestFloor}" : "")
                    : "INFINITE MODE";
            }
        }

        public string GetPrompt(PlayerInteractor who)
        {
            if (!unlocked) return "Infinite Mode (locked - beat Level 1B to power it up)";
            if (!Net.Net.IsServer) return "Infinite Mode (the host can start it)";
            return "INFINITE MODE: climb as many floors as you can";
        }
        public bool CanInteract(PlayerInteractor who) => unlocked && Net.Net.IsServer && !GameManager.Instance.IsTransitioning;
        public void Interact(PlayerInteractor who)
        {
            GameManager.Instance.StartMission(MissionCatalog.Endless);
        }
    }
}
