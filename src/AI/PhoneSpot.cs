using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>
    /// Marks a spot (cell phone on the sofa, a food bowl) that someone is
    /// eager to spend time at.
    /// </summary>
    public class PhoneSpot : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled spots, maintained only by OnEnable/OnDisable, so a spot leaves the
        /// list whenever its component or GameObject is deactivated.
        /// </summary>
        public static readonly List<PhoneSpot> All = new List<PhoneSpot>();

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>Where a cat goes to be at it: just in front of the spot.</summary>
        public Vector3 StandPoint => transform.position + transform.forward * 0.6f;

        /// <summary>A disabled spot is skipped when searching for the nearest one.</summary>
        public bool Disabled { get; set; }

        /// <summary>Nearest spot to <paramref name="from"/> that isn't taken off the table.</summary>
        public static PhoneSpot Nearest(Vector3 from)
        {
            PhoneSpot best = null;
            var bestSqr = float.MaxValue;
            foreach (var spot in All)
            {
                if (spot.Disabled) continue;
                // Measures to the spot itself, not StandPoint.
                var sqr = (spot.transform.position - from).sqrMagnitude;
                // Strict less-than keeps the first spot found on a distance tie; returns null when
                // every spot is disabled or none are enabled.
                if (sqr < bestSqr) { bestSqr = sqr; best = spot; }
            }
            return best;
        }
    }
}
