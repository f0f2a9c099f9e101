/*
 * A light crystal in the prism puzzle that players turn in 45° steps. An interaction sends a turn
 * event through DungeonNet carrying the next step, and SetStep applies a step and plays a rotate
 * sound. PrismPuzzle's beam trace reads Centre and Facing, so the logical facing changes at once
 * while Update only eases the visible crystal after it.
 */
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A light-crystal that you spin (0-7 steps of 45°) to bounce the puzzle beam.
    /// </summary>
    public class LightPrism : MonoBehaviour, IInteractable, IServerInteractable
    {
        [Tooltip("The part that turns")]
        public Transform crystal;
        /// <summary>Where light enters/leaves (world height of the beam)</summary>
        [Tooltip("Where light enters/leaves (world height of the beam)")]
        public float beamY = 1.55f;
        /// <summary>Facing step 0-7 (yaw = step x 45°)</summary>
        [Tooltip("Facing step 0-7 (yaw = step x 45°)")]
        [SerializeField] private int step;
        [HideInInspector] public int index;
        public PrismPuzzle puzzle;

        public int Step => step;
        public Vector3 Facing => Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward;
        public Vector3 Centre => new Vector3(transform.position.x, beamY, transform.position.z);

        private void Start() { if (crystal) { crystal.rotation = Quaternion.Euler(0f, step * 45f, 0f); } }

        // ---- IInteractable ----
        public string GetPrompt(PlayerInteractor who) => puzzle && puzzle.Done ? null : "Turn the light crystal";
        /// <summary>
        /// With no puzzle assigned the crystal can always be turned.
        /// </summary>
        public bool CanInteract(PlayerInteractor who) => !puzzle || !puzzle.Done;
        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);
        public void InteractServer(ulong byClient)
        {
            // A step of 7 sends (7 + 1) % 8 = 0, wrapping back to the start.
            if (puzzle && puzzle.Done) { return; }
            // Spin one step (45°).
            DungeonNet.Send(GlimmerLevel.EvPrismTurn, transform.position, Vector3.zero, index, (step + 1) % 8);
        }

        /// <summary>Applies a facing step (wrapped to 0-7).</summary>
        public void SetStep(int s)
        {
            // Wraps any integer into 0-7, including negatives: -1 gives ((-1 % 8) + 8) % 8 = 7.
            s = ((s % 8) + 8) % 8;
            // A repeated step leaves the state alone and plays no sound.
            if (s == step) { return; }
            step = s;
            AlienGame.Audio.AudioManager.PlayLocal("ui_rotate", transform.position + Vector3.up, 0.8f, 20f);
        }

        private void Update()
        {
            if (!crystal) { return; }
            var want = Quaternion.Euler(0f, step * 45f, 0f);
            // At 360° per second, one 45° step takes about 0.125 s.
            crystal.rotation = Quaternion.RotateTowards(crystal.rotation, want, 360f * Time.deltaTime);
        }
    }
}
