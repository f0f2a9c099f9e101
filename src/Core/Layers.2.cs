/*
 * Defines the project's custom physics layer indices, parallel name and index arrays, and raycast
 * masks built from them. A helper moves a whole object hierarchy onto one layer.
 */
using UnityEngine;

namespace AlienGame.Core
{
    // Single source of truth for physics layers; bitmask constants avoid magic numbers and
    // string lookups at runtime.
    public static class Layers
    {
        public const int Player = 8;
        public const int NPC = 9;
        public const int FPHands = 10;
        public const int Props = 11;
        public const int Trigger = 12;
        public const int Hologram = 13;
        public const int LocalBody = 14;
        // Names/indices must stay parallel.
        public static readonly string[] Names = { "Player", "NPC", "FPHands", "Props", "Trigger", "Hologram", "LocalBody" };
        public static readonly int[] Indices = { Player, NPC, FPHands, Props, Trigger, Hologram, LocalBody };

        const int IgnoreRaycast = 2;

        /// <summary>
        /// Each mask inverts the excluded bits, so every other layer, Default included, is hit.
        /// SightBlockers also ignores NPC and Hologram, while AimMask keeps both so shots can hit
        /// them.
        /// </summary>
        public static int SightBlockers => ~((1 << IgnoreRaycast) | (1 << Player) | (1 << NPC) | (1 << FPHands) |
                                             (1 << Trigger) | (1 << Hologram) | (1 << LocalBody));
        public static int AimMask => ~((1 << IgnoreRaycast) | (1 << Player) | (1 << FPHands) | (1 << Trigger) | (1 << LocalBody));

        /// <summary>
        /// Recurses depth-first, so every descendant changes layer, not just the root.
        /// </summary>
        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.transform)
                SetLayerRecursive(t.gameObject, layer);
        }
    }
}
