/*
 * Tracks one straightening task. Completion is stored both in a local flag and as the bit with
 * value 2 in the NetEntity flags, and Done is true if either is set. A client's Interact goes
 * through GameActions.InteractEntity to InteractServer and then CompleteServer, which sets both.
 * Update does the rest locally once Done turns true: a damped swing back to level and a one-time
 * swap of the done and not-done objects.
 */
using UnityEngine;
using Unity.Netcode;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Audio;

namespace AlienGame.Missions.Dungeon.Levels
{
    // A crooked portrait a player straightens. Once done, the frame swings back
    // into place and the "done" objects replace the "not done" ones.
    public class CrookedPortrait : MonoBehaviour, IInteractable, IServerInteractable, IRoomTask
    {
        [Tooltip("The frame that tilts")]
        public Transform frame;
        public string sitter = "the portrait";
        public float crookedDeg = 18f;
        [Tooltip("Shown once straightened (closed eyelids, a lit lamp)")]
        public GameObject[] showWhenDone;
        [Tooltip("Hidden once straightened (the glaring eyes)")]
        public GameObject[] hideWhenDone;

        NetEntity entity;
        bool done;
        bool applied;

        /// <summary>
        /// Reading the entity flag as well lets Done turn true even where CompleteServer never ran
        /// locally.
        /// </summary>
        public bool Done { get { return done || (entity && (entity.flags & 2) != 0); } }
        public Vector3 Position { get { return transform.position; } }

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            // Only the "done" objects are hidden at start; the "not done" ones stay as authored.
            if (showWhenDone != null) foreach (GameObject g in showWhenDone) if (g) g.SetActive(false);
            if (frame) frame.localRotation = Quaternion.Euler(0, 0, crookedDeg);
        }

        public string GetPrompt(PlayerInteractor who) { return Done ? null : "Straighten " + sitter; }
        public bool CanInteract(PlayerInteractor who) { return !Done; }
        public void Interact(PlayerInteractor who) { GameActions.InteractEntity(this); }
        public void InteractServer(ulong byClient) { CompleteServer(); }

        public void CompleteServer()
        {
            // Repeated calls do nothing, so several interactions complete the task only once.
            if (Done) return;
            done = true;
            if (entity) entity.flags |= 2;
        }

        /// <summary>
        /// Swing progress from 0 to 1. At 1.4 per second the swing takes about 0.71s.
        /// </summary>
        float t;
        void Update()
        {
            if (!Done) return;
            if (t < 1f)                                        // a wobbly swing into place
            {
                t = Mathf.Min(1f, t + Time.deltaTime * 1.4f);
                // The tilt decays linearly while the cosine makes it overshoot. With 18 degrees:
                // t=0 gives 18, t=0.2 gives 0, t=0.4 gives -10.8, and t=1 ends at 0.
                float deg = crookedDeg * (1f - t) * Mathf.Cos(t * Mathf.PI * 2.5f);
                if (frame) frame.localRotation = Quaternion.Euler(0, 0, deg);
            }
            // The sound and the object swap happen on the first frame Done is seen, alongside the
            // start of the swing, and never again.
            if (!applied)
            {
                applied = true;
                AudioManager.PlayLocal("impact_soft", transform.position, 0.6f, 20f);
                if (showWhenDone != null) foreach (GameObject g in showWhenDone) if (g) g.SetActive(true);
                if (hideWhenDone != null) foreach (GameObject g in hideWhenDone) if (g) g.SetActive(false);
            }
        }
    }
}
