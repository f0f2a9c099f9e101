/*
 * Runs a three-step ballast puzzle: flood the chamber, set the seal lever, then drain it. A
 * player's interaction goes through GameActions to InteractServer, which flips the flooded state.
 * When a NetEntity is present, that state lives in its flag byte, so every peer reads the same
 * value. Update then runs on every peer, moving the tide toward the level that matches the state,
 * spinning the wheel and recolouring the status light. On the server, Update also watches the seal
 * lever and completes the task once the lever is done and the tide has drained and settled at
 * level 0.
 */
using UnityEngine;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Core;
using AlienGame.Audio;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// FLOOD the pressure chamber, SEAL it with the pressure lever, then DRAIN it
    /// back down. Three toggles in server-authoritative order.
    /// </summary>
    public class BallastValve : MonoBehaviour, IInteractable, IServerInteractable, IRoomTask
    {
        /// <summary>
        /// Flag-byte bit that marks the chamber as flooded; the separate bit 2 marks the task as
        /// done.
        /// </summary>
        public const byte FlagFlooded = 16;

        [Tooltip("Level index of the tide when flooded (drained = 0)")]
        public int floodedLevel = 1;
        public TideWater tide;
        public DungeonLever seal;
        public Transform wheel;
        public Renderer statusLight;

        NetEntity entity;
        bool flooded, done, sealToasted;
        int shownState = -1;
        float spinVel;

        /// <summary>
        /// Prefers the networked flag when an entity exists, so clients follow the server; the
        /// local field is used only when there is no entity.
        /// </summary>
        public bool Flooded => entity ? (entity.flags & FlagFlooded) != 0 : flooded;
        public bool Done => done || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;
        bool Moving => tide && !tide.Settled;

        void Awake() => entity = GetComponent<NetEntity>();

        // ---- IInteractable ----
        public string GetPrompt(PlayerInteractor who)
        {
            if (Done) return null;
            if (Moving) return "The water is moving...";
            return Flooded ? "Drain the ballast chamber" : "Flood the ballast chamber";
        }
        public bool CanInteract(PlayerInteractor who) => !Done && !Moving;
        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);

        // ---- IServerInteractable ----
        public void InteractServer(ulong byClient)
        {
            // Rechecks the client-side guard on the server, because the client's view may be stale
            // by the time the request arrives.
            if (Done || Moving) return;
            SetFlooded(!Flooded);
            // Flooded is read after the toggle, so the toast describes the new state.
            Toasts.All(Flooded ? "Ballast valve open: the chamber is flooding. Swim up to the pressure seal!"
                               : "Draining the ballast chamber...");
        }

        void SetFlooded(bool on)
        {
            flooded = on;
            if (!entity) return;
            // The complement is an int, so the result is cast back to byte when the bit is
            // cleared.
            if (on) entity.flags |= FlagFlooded;
            else entity.flags = (byte)(entity.flags & ~FlagFlooded);
        }

        // ---- IRoomTask ----
        public void CompleteServer()
        {
            if (Done) return;
            // Completing forces the drained state, so every peer's Update moves the tide back to
            // level 0.
            SetFlooded(false);
            done = true;
            if (entity) entity.flags |= 2;
        }

        void Update()
        {
            if (!tide) return;
            int want = Flooded ? floodedLevel : 0;        // mirrored on every peer
            if (tide.Level != want)
            {
                tide.SetLevel(want);
                // Example: the 540 deg/s kick decays at 260 deg/s², so it stops in about 2 s
                // unless the tide is still moving, which holds the speed at 240 or more.
                spinVel = 540f;
                AudioManager.PlayLocal("power_on", transform.position + Vector3.up, 0.7f);
            }
            if (wheel)
            {
                if (Moving) spinVel = Mathf.Max(spinVel, 240f);
                spinVel = Mathf.MoveTowards(spinVel, 0f, Time.deltaTime * 260f);
                wheel.Rotate(0f, 0f, spinVel * Time.deltaTime * (Flooded ? 1f : -1f), Space.Self);
            }
            // Done outranks flooded: a finished valve shows green even if its flooded bit were
            // still set.
            int state = Done ? 2 : Flooded ? 1 : 0;           // blue flooded / green done
            // shownState starts at -1, so the first frame always builds a material, and later
            // frames rebuild only when the state changes.
            if (statusLight && state != shownState)
            {
                shownState = state;
                Color c = state == 2 ? new Color(0.3f, 1f, 0.45f)
                        : state == 1 ? new Color(0.3f, 0.7f, 1f) : new Color(1f, 0.75f, 0.2f);
                statusLight.sharedMaterial = MaterialLibrary.Toon(c, 0f, c * 1.6f);
            }

            // Everything below runs only on the server, and stops once the task is done.
            if (!Net.Net.IsServer || Done) return;
            if (seal && seal.Done && !sealToasted)
            {
                sealToasted = true;
                Toasts.All("Pressure seal set! Now DRAIN the chamber to equalise the pressure door.");
            }
            // This check ignores the order of steps and only requires the seal to be set and the
            // tide to be settled at level 0 with the flooded state off.
            if (seal && seal.Done && !Flooded && tide.Settled && tide.Level == 0)
                CompleteServer();
        }
    }
}
