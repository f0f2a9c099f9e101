/*
 * One noise in the world: where it happened, how far it carries, its kind, what made it and
 * whether the player made it, plus the list of noise kinds.
 */
using UnityEngine;

namespace AlienGame.Stealth
{
    public struct NoiseEvent
    {
        public Vector3 position;
        public float radius;
        public NoiseKind kind;
        public GameObject source;
        public bool fromPlayer;
    }

    public enum NoiseKind
    {
        Footstep,
        Landing,
        Impact,
        Bark,
        Decoy,
        Weapon,
        Voice,
        Alarm
    }
}
