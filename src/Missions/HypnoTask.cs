/*
 * Defines a job in which a hypnotized NPC carries a prop along a waypoint path. The task can
 * complete in two ways. On the server, Update scans the NPCs found at Start every 0.2 s and
 * completes as soon as a qualifying hypnotized NPC comes within proximityComplete of the prop.
 * Otherwise, a worker given Begin walks the path through repeated Tick calls until the last
 * waypoint. Every completion route checks or sets IsDone first, so Finished is raised at most
 * once. Abort releases the worker and leaves the prop where it is.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Stealth;
using AlienGame.Net;

namespace AlienGame.Missions
{
    // An activity an already-hypnotized NPC performs itself: carry a model prop (mower, leadership
    // box, leaflet pile) along a waypoint path. NPCBrain runs it via TaskMoveTo/TaskReached.
    // Server-simulated (NPCBrain only runs there).
    public class HypnoTask : MonoBehaviour
    {
        public string taskName = "Mow the lawn";
        public string taskVerb = "mow";
        public CharPose pose = CharPose.Push;
        public List<Vector3> path = new List<Vector3>();
        public Transform carriedProp;
        public Vector3 carryOffset = new Vector3(0, 0, 0.8f);
        /// <summary>
        /// Zero or less turns off the noise pulses in Tick.
        /// </summary>
        public float noiseRadius;          // loud props (mower) re-draw Earthlings as they pass
        public string loopSound = "mower_loop";
        public bool onlyHumans = true;
        public bool IsDone { get; private set; }
        [Tooltip("Award the task as soon as a hypnotized human gets this close to the prop")]
        public float proximityComplete = 2.2f;
        public event Action Finished;

        /// <summary>
        /// path[0] is where the worker stands before starting, which is why Begin heads for
        /// path[1].
        /// </summary>
        public Vector3 StandPoint => path.Count > 0 ? path[0] : transform.position;

        /// <summary>
        /// Index of the waypoint the worker is currently walking to.
        /// </summary>
        int pathIndex;
        Vector3 propHome;
        Quaternion propHomeRot;
        AudioSource loop;
        float noiseTimer;
        NPCBrain worker;
        /// <summary>
        /// Snapshot taken in Start; NPCs created afterwards are not scanned.
        /// </summary>
        NPCBrain[] brains;
        float scanTimer;

        void Awake()
        {
            if (carriedProp) { propHome = carriedProp.position; propHomeRot = carriedProp.rotation; }
        }
        void Start() => brains = UnityEngine.Object.FindObjectsByType<NPCBrain>(FindObjectsSortMode.None);

        // Task done the moment a hypnotized human reaches the prop.
        void Update()
        {
            if (IsDone || !Net.Net.IsServer || brains == null) return;
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            // Throttles the scan to five times per second.
            scanTimer = 0.2f;
            Vector3 at = carriedProp ? carriedProp.position : StandPoint;
            for (int i = 0; i < brains.Length; i++)
            {
                var br = brains[i];
                if (!br || !br.isActiveAndEnabled || !br.IsHypnotized) continue;
                if (onlyHumans && br.kind != NPCKind.Human) continue;
                // Zeroing y makes the check horizontal only, so height differences do not block
                // completion.
                Vector3 d = br.transform.position - at; d.y = 0;
                if (d.magnitude > proximityComplete) continue;
                IsDone = true;
                // The toast names the prop in lower case, with "lawnmower" spelled as two words.
                Toasts.All(br.displayName + " grabbed the " + (carriedProp ? carriedProp.name.ToLower().Replace("lawnmower", "lawn mower") : "prop") + ": " + taskName + "!");
                Finished?.Invoke();
                // If nobody is carrying the prop, head back to post.
                if (worker == null) br.Command(StandPoint, this);
                // Only the first NPC found in range counts.
                break;
            }
        }

        // Something else completed the task implicitly.
        public void ForceComplete(string toast)
        {
            if (IsDone) return;
            IsDone = true;
            Toasts.All(toast);
            Finished?.Invoke();
        }

        public void Begin(NPCBrain who)
        {
            // With onlyHumans set, non-human NPCs are not given the task.
            if (onlyHumans && who.kind != NPCKind.Human) return;
            worker = who;
            pathIndex = 1;
            if (path.Count > 1) who.TaskMoveTo(path[1], who.walkSpeed * 0.8f);
            // Destroys any earlier loop source so repeated Begin calls do not stack sounds.
            if (loop) Destroy(loop.gameObject);
            if (!string.IsNullOrEmpty(loopSound))
            {
                loop = AudioManager.CreateLoop(loopSound, carriedProp ? carriedProp : transform, 0.8f, true);
                // Plays only if a clip was actually loaded.
                if (loop && loop.clip) loop.Play();
            }
        }

        // Returns true when finished (NPCBrain then resumes wandering).
        public bool Tick(NPCBrain who, float dt)
        {
            // Returning true for a non-worker makes that brain drop this task.
            if (worker != who) return true; // task taken over
            if (carriedProp)
            {
                // A lerp factor of dt × 10 eases the prop toward the carry point in front of the
                // NPC, about 17% of the gap per frame at 60 fps.
                carriedProp.position = Vector3.Lerp(carriedProp.position, who.transform.TransformPoint(carryOffset), dt * 10f);
                carriedProp.rotation = Quaternion.Slerp(carriedProp.rotation, who.transform.rotation, dt * 10f);
            }
            if (noiseRadius > 0)
            {
                noiseTimer -= dt;
                if (noiseTimer <= 0f)
                {
                    // While carried, the prop emits a noise pulse every 1.5 seconds.
                    noiseTimer = 1.5f;
                    NoiseSystem.Emit(who.transform.position, noiseRadius, NoiseKind.Impact, gameObject, false);
                }
            }
            if (who.TaskReached())
            {
                pathIndex++;
                if (pathIndex >= path.Count)
                {
                    if (loop) Destroy(loop.gameObject);
                    // Proximity may already have completed the task, in which case there is no
                    // second toast or event.
                    if (!IsDone)
                    {
                        IsDone = true;
                        Toasts.All(who.displayName + " finished: " + taskName + "!");
                        Finished?.Invoke();
                    }
                    // Clearing worker makes any later Tick or Abort from this NPC a no-op.
                    worker = null;
                    return true;
                }
                // Each leg is walked at 80% of the NPC's walk speed.
                who.TaskMoveTo(path[pathIndex], who.walkSpeed * 0.8f);
            }
            return false;
        }

        public void Abort(NPCBrain who)
        {
            // Calls from any NPC other than the current worker are ignored.
            if (worker != who) return;
            worker = null;
            if (loop) Destroy(loop.gameObject);
            // prop stays where it was dropped
        }

        void OnDrawGizmos()
        {
            Gizmos.color = Color.magenta;
            for (int i = 0; i < path.Count - 1; i++) Gizmos.DrawLine(path[i], path[i + 1]);
        }
    }
}
