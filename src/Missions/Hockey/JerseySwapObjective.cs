/*
 * Polls each jersey collectible every frame. Index i in jerseys pairs with index i in
 * alienJerseys, so collecting jersey i reveals alien jersey i and plays a local sound. swapped
 * records the indices already handled so that each one counts once. The server toasts progress and
 * completes the objective when every index has been swapped.
 */
using UnityEngine;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Net;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Swap every jersey for an alien one - each swap makes the matching alien jersey appear.</summary>
    public class JerseySwapObjective : Objective
    {
        public List<Collectible> jerseys = new List<Collectible>();
        public List<GameObject> alienJerseys = new List<GameObject>();
        private readonly HashSet<int> swapped = new HashSet<int>();

        public int Done => swapped.Count;

        private void Start()
        {
            // The alien jerseys start hidden, so they only appear through swaps.
            foreach (var g in alienJerseys) if (g) g.SetActive(false);
        }

        private void Update()
        {
            for (int i = 0; i < jerseys.Count; i++)
            {
                if (swapped.Contains(i) || !jerseys[i] || !jerseys[i].IsCollected) continue;
                swapped.Add(i);
                if (i < alienJerseys.Count && alienJerseys[i]) { alienJerseys[i].SetActive(true); AudioManager.PlayLocal("beam_arrive", alienJerseys[i].transform.position, 0.5f, 30f); }
                // The count check keeps the last swap from sending a progress toast next to the
                // final one. With 3 jerseys, swaps one and two toast (1/3) and (2/3); the third
                // gets only the completion toast.
                if (Net.Net.IsServer && !Completed && swapped.Count < jerseys.Count)
                    Toasts.All($"Jersey swapped for an alien one! ({swapped.Count}/{jerseys.Count})");
            }
            // Requiring at least one jersey stops an empty list from completing at once.
            if (Net.Net.IsServer && !Completed && jerseys.Count > 0 && swapped.Count >= jerseys.Count)
            {
                Toasts.All("The Castors will take the ice tomorrow dressed as ALIENS!");
                Complete();
            }
        }

        public override string DisplayText => Completed ? description : $"{description} ({swapped.Count}/{jerseys.Count})";
    }
}
