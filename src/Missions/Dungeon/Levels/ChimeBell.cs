/*
 * Runs the chimes puzzle, in which players strike tuned bells in order. A client's Interact goes
 * through GameActions.InteractEntity, and on the server InteractServer passes the bell to
 * ChimeTask.StrikeServer. StrikeServer compares the bell's order with NextOrder, which is the
 * count of bells already struck. It then sets bit value 2 on that bell's NetEntity flags, or
 * clears it on every bell. Each client's Update watches that bit change to ring, play a deny
 * sound, swing the bell and recolour the lamp.
 */
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // The Chimes: strike the tuned bells in their order. A wrong note resets
    // the tune; the struck state lives on the NetEntity flags so every client
    // sees it.
    public class ChimeBell : MonoBehaviour, IInteractable, IServerInteractable
    {
        [Tooltip("Its place in the tune (0 = first)")]
        public int order;
        public ChimeTask task;
        public Transform bell;
        public Renderer lamp;

        NetEntity entity;
        bool struckLocal;           // fallback when there's no net
        bool lastStruck;
        float swing;
        Quaternion bell0;
        int lampState = -1;
        public string note = "tone_2";

        /// <summary>
        /// Bit value 2 of the shared flags is the struck state when a NetEntity exists; without one
        /// the local bool stands in.
        /// </summary>
        public bool Struck => entity ? (entity.flags & 2) != 0 : struckLocal;

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            if (bell) bell0 = bell.localRotation;
        }

        /// <summary>
        /// Sets or clears only bit value 2 and leaves the other flag bits as they are; the local
        /// bool is kept in step either way.
        /// </summary>
        public void SetStruckServer(bool on)
        {
            struckLocal = on;
            if (entity)
            {
                if (on) entity.flags |= 2;
                else entity.flags = (byte)(entity.flags & ~2);
            }
        }

        public string GetPrompt(PlayerInteractor who)
        {
            if (!task || task.Done || Struck) return null;
            // Roman[0] is "XII", so adding one makes order 0 read "I", order 1 read "II", and so
            // on.
            return "Strike chime " + ClockTowerTask.Roman[order + 1];
        }
        public bool CanInteract(PlayerInteractor who) => task && !task.Done && !Struck;
        /// <summary>
        /// The client only forwards the request, and the result arrives later through the synced
        /// flag.
        /// </summary>
        public void Interact(PlayerInteractor who) => Net.GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            if (task) task.StrikeServer(this);
        }

        public void Ring()
        {
            swing = 1f;
            Audio.AudioManager.PlayLocal(note, transform.position + Vector3.up * 2f, 1f, 40f);
        }

        void Update()
        {
            bool st = Struck;
            // Edge detection on the struck state means every client rings on a strike and hears
            // the deny sound when a wrong note clears the bells.
            if (st && !lastStruck) Ring();
            if (!st && lastStruck) Audio.AudioManager.PlayLocal("ui_deny", transform.position + Vector3.up * 2f, 0.8f, 30f);
            lastStruck = st;

            if (bell)
            {
                // Swing decays from 1 to 0 at 0.6 per second, so a strike wobbles for about 1.7 s.
                swing = Mathf.MoveTowards(swing, 0f, Time.deltaTime * 0.6f);
                bell.localRotation = bell0 * Quaternion.Euler(Mathf.Sin(Time.time * 9f) * 18f * swing, 0f, 0f);
            }
            bool next = task && task.NextOrder == order && !task.Done;
            int state = st ? 2 : (next ? 1 : 0);  // 2 = struck, 1 = next in the tune, 0 = idle
            // The cached lampState starts at -1 so the first frame always sets a material, and
            // later frames swap it only on a state change.
            if (lamp && state != lampState)
            {
                lampState = state;
                var c = state == 2 ? new Color(0.3f, 1f, 0.45f) : state == 1 ? new Color(1f, 0.75f, 0.2f) : new Color(0.35f, 0.3f, 0.25f);
                lamp.sharedMaterial = Core.MaterialLibrary.Toon(c, 0f, c * (state > 0 ? 2.2f : 0.2f));
            }
        }
    }

    // Checks that the chimes are struck in order; strikes are judged server-side
    // and the struck state is read back from each bell.
    public class ChimeTask : MonoBehaviour, IRoomTask
    {
        public ChimeBell[] bells;

        public bool Done
        {
            get
            {
                // With no bells assigned the task counts as already solved.
                if (bells == null || bells.Length == 0) return true;
                foreach (var b in bells) if (b && !b.Struck) return false;
                return true;
            }
        }
        public Vector3 Position => transform.position;
        public int NextOrder
        {
            get
            {
                // With two bells struck this returns 2, so the bell with order 2, shown as "III",
                // is next.
                int n = 0;
                if (bells != null) foreach (var b in bells) if (b && b.Struck) n++;
                return n;
            }
        }

        void Awake()
        {
            // Links each listed bell back to this task, overwriting any task set on the bell, so
            // its strikes route here.
            if (bells != null) foreach (var b in bells) if (b) b.task = this;
        }

        public void StrikeServer(ChimeBell b)
        {
            if (!b || Done || b.Struck) return;
            if (b.order == NextOrder)
            {
                b.SetStruckServer(true);
                // Done is checked again after the strike so the success toast fires only on the
                // final correct bell.
                if (Done)
                    Net.Toasts.All("The chimes ring true! The bell chamber's lock falls open.");
            }
            else
            {
                // Any out-of-order strike clears every bell, dropping NextOrder back to 0.
                foreach (var x in bells) if (x) x.SetStruckServer(false);
                Net.Toasts.All("CLANG! Wrong chime - start again from I.");
            }
        }

        public void CompleteServer()
        {
            // Marks every bell struck directly, skipping the order check and the toast.
            if (bells != null) foreach (var b in bells) if (b) b.SetStruckServer(true);
        }
    }
}
