using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>Marks a place where the Alien can hide.</summary>
    public class HideSpot : MonoBehaviour
    {
        public static readonly List<HideSpot> All = new List<HideSpot>();

        /// <summary>
        /// Registry holds only enabled spots; disabling removes it, so it is never chosen.
        /// </summary>
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>Best hide spot for a 'me' that's threatened by <paramref name="threat"/>:
        /// far from the threat, somewhat close to me.</summary>
        public static HideSpot FarthestFrom(Vector3 threat, Vector3 me)
        {
            HideSpot best = null;
            float bestScore = float.MinValue;
            foreach (var spot in All)
            {
                // Score is distance from threat minus half the distance from me, e.g. a spot 20
                // from the threat and 10 from me scores 15, beating one 24 away from both (12).
                float score = Vector3.Distance(spot.transform.position, threat) - Vector3.Distance(spot.transform.position, me) * 0.5f;
                if (score > bestScore) { bestScore = score; best = spot; }
            }
            // Null when no spot is enabled.
            return best;
        }
    }
}
