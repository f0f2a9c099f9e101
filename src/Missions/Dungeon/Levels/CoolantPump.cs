/*
 * A pump that is primed by a set number of strokes and keeps every copy with the same index
 * showing the same progress. A player's press goes through GameActions.InteractEntity, and
 * InteractServer then counts the stroke. When the count is full it sets bit 2 on the NetEntity's
 * flags, and it broadcasts the running total as a Pump event. The static OnPumpEvent handler,
 * registered in Awake, passes that total to every live pump in the shared list whose index
 * matches. Each of those pumps runs OnStroke, which plays the stroke effects and, once Done, turns
 * the pipes blue and shows the finished objects. Update then eases the piston and the gauge toward
 * the progress that the other methods have set.
 */
using System.Collections.Generic;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Coolant pump interact: repeated presses fill a level gauge, with a cold puff each stroke.
    /// Each stroke is broadcast so every copy of the pump shows the same progress; once primed the
    /// pipes turn cold blue and the completion flag is kept on the NetEntity.
    /// </summary>
    public class CoolantPump : MonoBehaviour, AlienGame.Player.IInteractable, IServerInteractable, IRoomTask
    {
        /// <summary>
        /// Matched against the pump event's int, so every pump sharing this value reacts to the
        /// same strokes.
        /// </summary>
        public int index;
        public int strokes = 3;
        /// <summary>
        /// Sets both the busy window after each stroke and how long the piston animation takes.
        /// </summary>
        public float strokeSeconds = 1.1f;
        public Transform piston;

        [Tooltip("Coolant level bar (scaled on Y from 0 to 1)")]
        public Transform gauge;
        [Tooltip("Pipes that turn coolant-blue when it's primed")]
        public Renderer[] pipes;
        [Tooltip("Shown once primed (coolant spray, frost...)")]
        public GameObject[] showWhenDone;

        NetEntity entity;
        int done;
        /// <summary>
        /// busyUntil is an absolute Time.time deadline; pumpAnim falls from 1 to 0 once per stroke;
        /// level is the gauge height as shown, which lags behind the real progress.
        /// </summary>
        float busyUntil, pumpAnim, level;
        Vector3 piston0;

        /// <summary>
        /// Bit 2 is the one InteractServer sets on completion, so a pump reads as done from the
        /// flag even when its local count is lower.
        /// </summary>
        public bool Done => done >= strokes || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position; // IRoomTask
        /// <summary>
        /// Reports a full count whenever Done, so the prompt and the gauge read full even when only
        /// the flag made the pump done.
        /// </summary>
        public int Strokes => Done ? strokes : done;   // IRoomTask

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            if (piston) piston0 = piston.localPosition;
            // every copy of this pump listens for the stroke event
            all.RemoveAll(p => !p);
            if (!all.Contains(this)) all.Add(this);
            ForgeEvents.On(ForgeEvents.Pump, OnPumpEvent);
            if (showWhenDone != null)
                foreach (var g in showWhenDone) if (g) g.SetActive(false);
        }

        void OnDestroy() => all.Remove(this);

        static void OnPumpEvent(Vector3 p, Vector3 n, int pump, float count)
        {
            // every copy with this index updates, so all of them show the same progress
            foreach (var other in all) if (other && other.index == pump) other.OnStroke(Mathf.RoundToInt(count));
        }

        public string GetPrompt(AlienGame.Player.PlayerInteractor who)
        {
            if (Done) return null;
            // For example, with strokes 3 and one stroke counted, the prompt reads "(1/3)".
            return Time.time < busyUntil ? "Pumping..." : $"Prime the coolant pump ({Strokes}/{strokes})";
        }

        public bool CanInteract(AlienGame.Player.PlayerInteractor who) => !Done && Time.time >= busyUntil;

        public void Interact(AlienGame.Player.PlayerInteractor who) => GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            // busyUntil is set only in OnStroke, so the server's cooldown depends on the pump
            // event reaching this copy too.
            if (Done || Time.time < busyUntil) return;
            done = Mathf.Min(strokes, done + 1);
            if (done >= strokes && entity) entity.flags |= 2;
            // Sends the running total rather than a step, so a repeated or reordered event can't
            // lower anyone's progress.
            DungeonNet.Send(ForgeEvents.Pump, transform.position, Vector3.zero, index, done);
            if (done >= strokes) Toasts.All("Coolant pump primed! The pipes run cold.");
        }

        public void CompleteServer()
        {
            if (Done) return;
            // Sets the count one short and clears the cooldown so that InteractServer's guard
            // passes and its final stroke sets the flag, broadcasts the full count and posts the
            // toast.
            done = strokes - 1; busyUntil = 0; InteractServer(0);
        }

        void OnStroke(int n)
        {
            // Max keeps progress from going backwards when an older total arrives late.
            done = Mathf.Max(done, n);
            busyUntil = Time.time + strokeSeconds;
            pumpAnim = 1f;
            AlienGame.Audio.AudioManager.PlayLocal("impact_soft", transform.position + Vector3.up, 0.6f, 25f);
            MowerAttacks.Puff(transform.position + Vector3.up * 2.2f, 0.6f, new Color(0.8f, 0.95f, 1f), 1.2f);
            if (Done)
            {
                if (pipes != null)
                    foreach (var r in pipes)
                        if (r) r.sharedMaterial = MaterialLibrary.Toon(new Color(0.3f, 0.85f, 1f), 0f, new Color(0.5f, 1.6f, 2.2f));
                if (showWhenDone != null)
                    foreach (var g in showWhenDone) if (g) g.SetActive(true);
            }
        }

        void Update()
        {
            // pumpAnim reaches 0 over strokeSeconds, and sin(pumpAnim·π) is 0 at both ends and 1
            // in the middle, so the piston dips 0.55 and comes back.
            pumpAnim = Mathf.MoveTowards(pumpAnim, 0f, Time.deltaTime / strokeSeconds);
            if (piston) piston.localPosition = piston0 + Vector3.down * 0.55f * Mathf.Sin(pumpAnim * Mathf.PI);
            // Max(1, strokes) avoids dividing by zero; with 2 of 3 strokes counted, the target is
            // 0.667, reached at 0.8 per second.
            level = Mathf.MoveTowards(level, (float)Strokes / Mathf.Max(1, strokes), Time.deltaTime * 0.8f);
            if (gauge) gauge.localScale = new Vector3(gauge.localScale.x, Mathf.Max(0.02f, level), gauge.localScale.z);
        }

        /// <summary>
        /// Shared by all pumps, because the static event handler has no instance of its own to work
        /// from.
        /// </summary>
        static readonly List<CoolantPump> all = new List<CoolantPump>();
    }
}
