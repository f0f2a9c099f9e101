/*
 * Runs a one-way lever task. An interaction reaches the server as InteractServer, and
 * CompleteServer marks it done both in a local field and in bit 2 of the NetEntity flags; Done
 * reads either one. Update eases a 0-to-1 progress value toward Done over about a third of a
 * second and drives the handle rotation from it. When the value crosses 0.5, it plays the clunk,
 * turns the light green and switches the linked objects, once per crossing.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Plain "pull the lever" beat: handle throw + status light, the authored
    /// bridge or fan behind it can key off <see cref="Done"/>.
    /// </summary>
    public class DungeonLever : MonoBehaviour, IInteractable, IServerInteractable, IRoomTask
    {
        public string verb = "Pull the lever";
        public Transform handle;
        public Renderer statusLight;
        public Vector3 offEuler = new Vector3(-50f, 0f, 0f);
        public Vector3 onEuler = new Vector3(50f, 0f, 0f);

        [Tooltip("Something to switch on/off when thrown (a fan, a bridge, a light...)")]
        public GameObject[] enableWhenOn;
        [Tooltip("Something to switch on/off when thrown (a fan, a bridge, a light...)")]
        public GameObject[] disableWhenOn;

        NetEntity entity;
        bool done;
        /// <summary>
        /// Holds the animation progress: 0 is off, 1 is thrown.
        /// </summary>
        float t;

        /// <summary>
        /// The flag bit lets Done read true from the entity flags even where the local field was
        /// never set.
        /// </summary>
        public bool Done => done || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            if (!handle) handle = transform.Find("Handle");
        }

        public string GetPrompt(PlayerInteractor who) => Done ? null : verb;
        public bool CanInteract(PlayerInteractor who) => !Done;
        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient) => CompleteServer();

        public void CompleteServer()
        {
            if (Done) return;
            done = true;
            if (entity) entity.flags |= 2;
        }

        void Update()
        {
            float target = Done ? 1 : 0;
            // Returns once progress settles, so the switching below does not repeat every frame.
            if (Mathf.Approximately(t, target)) return;
            bool wasOn = t >= 0.5f;
            t = Mathf.MoveTowards(t, target, Time.deltaTime * 3f);
            if (handle)
                handle.localRotation = Quaternion.Euler(
                    Vector3.Lerp(offEuler, onEuler, Mathf.SmoothStep(0, 1, t)));
            // The effects fire on the frame progress first reaches 0.5, not at the end of the
            // throw.
            if (!wasOn && t >= 0.5f)
            {
                // Thrown: the clunk, the light goes green, the linked objects switch
                AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up,
                    0.7f, 25f);
                if (statusLight)
                    statusLight.sharedMaterial =
                        MaterialLibrary.Toon(new Color(0.3f, 1f, 0.45f), 0, new Color(0.4f, 1.6f, 0.6f));
                if (enableWhenOn != null)
                    foreach (var g in enableWhenOn) if (g) g.SetActive(true);
                if (disableWhenOn != null)
                    foreach (var g in disableWhenOn) if (g) g.SetActive(false);
            }
        }
    }
}
