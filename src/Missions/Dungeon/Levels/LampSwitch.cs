/*
 * Keeps a one-way on state: Done turns true once the local done field or bit 2 of the NetEntity's
 * flags is set. Interact hands the press to GameActions.InteractEntity, and InteractServer runs
 * CompleteServer, which sets both and toasts everyone. Update polls Done every frame, so either
 * source shows the objects, plays the sound once and swings the handle.
 */
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A switch in a dark dungeon lamp: throw it and everyone in the lobby gets more light. Uses the
    /// network entity's done-flag, so it works the same in solo and shared games.
    /// </summary>
    public class LampSwitch : MonoBehaviour, IInteractable, IServerInteractable, IRoomTask
    {
        public string verb = "Switch on the lamp";
        [Tooltip("Toast for everyone when it comes on (optional)")] public string litToast = "";
        [Tooltip("Shown only once it's on (flames, glow cards...)")] public GameObject[] showWhenOn;
        public Transform handle;                          // the lever; swings over when switched on
        public Vector3 offEuler = new Vector3(0, 0, 40), onEuler = new Vector3(0, 0, -40);

        /// <summary>
        /// t is the handle's progress from off (0) to on (1); played makes the reveal and sound run
        /// only once.
        /// </summary>
        NetEntity entity; bool done, played; float t;
        public bool Done => done || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;

        void Awake() { entity = GetComponent<NetEntity>(); Apply(false); }

        public string GetPrompt(PlayerInteractor who) => Done ? null : verb;
        public bool CanInteract(PlayerInteractor who) => !Done;
        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);
        public void InteractServer(ulong byClient) => CompleteServer();
        public void CompleteServer()
        {
            // Repeat interactions return here, so the toast fires only once.
            if (Done) return;
            done = true;
            if (entity) entity.flags |= 2;
            if (!string.IsNullOrEmpty(litToast)) Toasts.All(litToast);
        }

        void Apply(bool on) { if (showWhenOn != null) foreach (var g in showWhenOn) if (g) g.SetActive(on); }

        void Update()
        {
            bool on = Done;
            if (on && !played) { played = true; Apply(true); AudioManager.PlayLocal("power_on", transform.position + Vector3.up, 0.7f, 30f); }
            float goal = on ? 1f : 0f;
            if (handle && !Mathf.Approximately(t, goal))
            {
                // At 4 units per second a full swing takes 0.25 s, and SmoothStep eases both ends.
                t = Mathf.MoveTowards(t, goal, Time.deltaTime * 4f);
                handle.localRotation = Quaternion.Euler(Vector3.Lerp(offEuler, onEuler, Mathf.SmoothStep(0, 1, t)));
            }
        }
    }
}
