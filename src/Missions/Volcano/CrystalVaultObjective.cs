/*
 * Completes the objective, with a toast, where Net.IsServer is true and the assigned Collectible
 * reports IsCollected.
 */
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Volcano
{
    // Completes once the Power Crystal has been collected.
    public class CrystalVaultObjective : Objective
    {
        public Collectible crystal;

        /// <summary>
        /// Both branches return the description unchanged.
        /// </summary>
        public override string DisplayText => Completed ? description : description;

        private void Update()
        {
            if (Completed || !AlienGame.Net.Net.IsServer || !crystal) return;
            if (crystal.IsCollected)
            {
                Toasts.All("The Power Crystal is ours! Half the human fleet just lost its batteries.");
                Complete();
            }
        }
    }
}
