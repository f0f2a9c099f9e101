using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>"Rename the planet": solve the sign's minigame and the sign shows the new name,
    /// the hidden pieces appear and the objective completes.</summary>
    public class RenamePlanetObjective : Objective
    {
        public string newText = "PLANET ZORBLAX";
        public MinigameStation sign;
        public TextMesh nameText;
        public GameObject[] showWhenRenamed;

        private bool renamed;

        private void Start()
        {
            if (showWhenRenamed != null) foreach (var g in showWhenRenamed) if (g) g.SetActive(false);
        }

        private void Update()
        {
            // Runs on every peer, so each one swaps its own signage when it sees the sign solved.
            if (!sign || !sign.IsSolved) return;
            if (!renamed)
            {
                // first frame everywhere sees the solved sign: swap the signage + celebrate
                renamed = true;
                if (nameText) nameText.text = newText;
                if (showWhenRenamed != null) foreach (var g in showWhenRenamed) if (g) g.SetActive(true);
                AudioManager.PlayLocal("beam_arrive", sign.transform.position + Vector3.up * 2f, 0.6f, 30f);
            }
            // renamed is per peer, while completion is server-only. Completed stops the toast
            // repeating.
            if (Completed || !Net.Net.IsServer) return;
            // This text is fixed and doesn't follow newText.
            Toasts.All("Welcome to PLANET ZORBLAX. Population: soon to be zero humans.");
            Complete();
        }
    }
}
