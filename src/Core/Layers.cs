using UnityEngine;

namespace AlienGame.Core
{
    /// <summary>
    /// The project's layer assignments.
    /// </summary>
    public static class Layers
    {
        public static readonly string[] Names = { "Player", "NPC", "FPHands", "Props", "Trigger", "Hologram", "LocalBody" };
        /// <summary>
        /// This array runs parallel to Names, so keep both in the same order and in step with the
        /// constants below.
        /// </summary>
        public static readonly int[] Indices = { 8, 9, 10, 11, 12, 13, 14 };

        public const int Player = 8;
        public const int NPC = 9;
        public const int FPHands = 10;
        public const int Props = 11;
        public const int Trigger = 12;
        public const int Hologram = 13;
        public const int LocalBody = 14;

        /// <summary>What blocks line of sight: everything except Ignore Raycast (2),
        /// players, NPCs, hands, triggers, holograms and the local body.</summary>
        public static int SightBlockers => ~((1 << 2) | (1 << Player) | (1 << NPC) | (1 << FPHands) | (1 << Trigger) | (1 << Hologram) | (1 << LocalBody));

        /// <summary>What the crosshair aims at: everything except Ignore Raycast (2),
        /// players, hands, triggers and the local body.</summary>
        public static int AimMask => ~((1 << 2) | (1 << Player) | (1 << FPHands) | (1 << Trigger) | (1 << LocalBody));

        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            // The recursion is one call per descendant, depth first.
            foreach (Transform c in go.transform) SetLayerRecursive(c.gameObject, layer);
        }
    }
}
