using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Registry for the crystal cavern level components.
    /// Assigns indices, re-sends prism/pillar/puzzle state for late joiners and relays other events to the boss.
    /// </summary>
    public class GlimmerLevel : MonoBehaviour
    {
        /// <summary>Custom level event kinds.</summary>
        public const byte EvPrismTurn = 101;   // i = index, f = step
        public const byte EvPuzzleSolved = 102; // i = index
        public const byte EvPillarTurn = 103;  // [a] = pos, i = index, f = step
        public const byte EvPillarShatter = 104; // [a] = pos, i = index, f = 1 shattered / 0 mended
        public const byte EvCharge = 105;  // [a] = chest, [b] = aim, f = locked
        public const byte EvBeamFire = 106; // [a] = from, [b] = end, i = mirror, f = cracks the golem
        /// <summary>
        /// i carries the crack count. The a, b, i and f meanings must match between sender and
        /// reader.
        /// </summary>
        public const byte EvCrack = 107;
        public const byte EvFloorIce = 108; // f = 1 ice, 0 thaw

        public PrismPuzzle[] puzzles;
        public LightPrism[] prisms;
        public MirrorPillar[] pillars;
        public CrystalGolemBoss golem;

        float resyncAt;

        public static GlimmerLevel Instance { get; private set; }

        void Awake()
        {
            Instance = this;
            DungeonDirector.CustomEvent = Handle; // single slot, last listener wins
            // Indices are array positions. Events carry only the index, so every peer must list
            // the same objects in the same order.
            for (int i = 0; i < prisms.Length; i++) if (prisms[i]) prisms[i].index = i;
            for (int i = 0; i < pillars.Length; i++) if (pillars[i]) pillars[i].index = i;
            for (int i = 0; i < puzzles.Length; i++) if (puzzles[i]) puzzles[i].index = i;
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Runs only on a multiplayer server, once every 4 s.
            if (!Net.Net.IsServer || !Net.Net.IsMultiplayer || Time.time < resyncAt) return;
            // re-send current steps periodically (lost packets and late joiners)
            resyncAt = Time.time + 4f;
            foreach (LightPrism pr in prisms) if (pr) DungeonNet.Send(EvPrismTurn, Vector3.zero, Vector3.zero, pr.index, pr.Step);
            foreach (MirrorPillar mp in pillars) if (mp) DungeonNet.Send(EvPillarTurn, Vector3.zero, Vector3.zero, mp.index, mp.Step);
            // Only finished puzzles are re-sent, as solved.
            foreach (PrismPuzzle pz in puzzles) if (pz && pz.Done) DungeonNet.Send(EvPuzzleSolved, Vector3.zero, Vector3.zero, pz.index, 1f);
        }

        public void Handle(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            switch (kind)
            {
                case EvPrismTurn:
                    // Null slots and out-of-range indices are dropped. Steps travel as floats and
                    // are rounded back.
                    if (i >= 0 && i < prisms.Length && prisms[i]) prisms[i].SetStep(Mathf.RoundToInt(f));
                    break;
                case EvPuzzleSolved:
                    if (i >= 0 && i < puzzles.Length && puzzles[i]) puzzles[i].OnSolved();
                    break;
                case EvPillarTurn:
                    if (i >= 0 && i < pillars.Length && pillars[i]) pillars[i].SetStep(Mathf.RoundToInt(f));
                    break;
                case EvPillarShatter:
                    if (i >= 0 && i < pillars.Length && pillars[i]) pillars[i].SetShattered(f > 0.5f);
                    break;
                // Every other kind, including 105 to 108, goes to the golem when one is set.
                default:
                    if (golem) golem.OnLevelEvent(kind, a, b, i, f);
                    break;
            }
        }
    }
}
