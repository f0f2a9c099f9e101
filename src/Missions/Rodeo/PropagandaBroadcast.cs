/*
 * Puts a stage on air when the hypnosis task finishes, taken either from its Finished event or by
 * polling IsDone, or when the optional objective completes. While on air, the screen cycles its
 * script every 3.5 seconds. On odd-numbered lines the server has one onlooker in Routine state say
 * a reaction. A helper in the same file tests whether any EMP blast lies within a radius of a
 * point.
 */
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Player;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>Once the hypnosis task (or the optional objective) is done, the stage goes ON AIR:
    /// a screen cycles through a "broadcast" script, one line at a time, and the onlookers react.</summary>
    public class PropagandaBroadcast : MonoBehaviour
    {
        public HypnoTask task;
        /// <summary>Optional alternative start.</summary>
        public Objective objective;
        public TextMesh screen;
        /// <summary>"ON AIR" lights/props to switch on.</summary>
        public GameObject[] showOnAir;
        public NPCBrain[] crowd;

        public bool OnAir { get; private set; }
        private float timer;
        private int line;

        private static readonly string[] Lines =
        {
            "ATTENTION, EARTHLINGS:\nTHE COWS WERE NEVER YOURS",
            "PLEASE WELCOME YOUR NEW\nOVERLORDS FROM ZORBLAX-7",
            "TONIGHT'S BLUE RIBBON GOES TO:\nTHE MOTHERSHIP",
            "DO NOT LOOK UP.\nTHERE IS NOTHING UP THERE.",
            "YEE-HAW MEANS 'TAKE ME\nTO YOUR LEADER'"
        };
        private static readonly string[] Crowd =
        {
            "...all hail Zorblax?", "Did he just say overlords?",
            "Yee-haw... to our leader?", "Them cows WERE awful quiet..."
        };

        private void Start()
        {
            // Subscribing here, paired with the unsubscribe in OnDestroy, lets the event start the
            // broadcast at once; Update's polling also covers a task already done before Start.
            if (task) task.Finished += GoOnAir;
        }

        private void OnDestroy()
        {
            if (task) task.Finished -= GoOnAir;
        }

        private void Update()
        {
            if (!OnAir)
            {
                // Either source is enough, and GoOnAir itself ignores repeat calls.
                bool done = (task && task.IsDone) || (objective && objective.Completed);
                if (done) GoOnAir();
                return;
            }
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Each screen line holds for 3.5 seconds, and the script loops forever.
            timer = 3.5f;
            if (screen) screen.text = Lines[line % Lines.Length];
            // the onlookers react (server barks)
            if (Net.Net.IsServer && crowd != null && crowd.Length > 0 && line % 2 == 1)
            {
                var who = crowd[(line / 2) % crowd.Length];
                if (who && who.isActiveAndEnabled && who.State == BrainState.Routine)
                    who.Say(Crowd[(line / 2) % Crowd.Length], 2.4f);
            }
            line++;
        }

        private void GoOnAir()
        {
            if (OnAir) return;
            OnAir = true;
            // A zero timer makes the first screen line appear on the next Update.
            timer = 0f;
            if (showOnAir != null)
                foreach (var g in showOnAir) if (g) g.SetActive(true);
            AudioManager.PlayLocal("tone_3", screen ? screen.transform.position : transform.position, 0.8f, 60f);
            // The lights and sound play on every peer, but only the server broadcasts the toast.
            if (Net.Net.IsServer) Toasts.All("PA: \"ATTENTION, EARTHLINGS... the cows were never yours.\" The whole fair heard that.");
        }
    }

    /// <summary>Small shared helper for the Rodeo missions.</summary>
    public static class RodeoEmp
    {
        /// <summary>Is there an EMP blast within radius of a point?</summary>
        public static bool BlastNear(Vector3 p, float radius)
        {
            // This compares squared distances, and a blast exactly at radius still counts.
            foreach (var e in Object.FindObjectsByType<EmpInstance>(FindObjectsSortMode.None))
                if (e && (e.transform.position - p).sqrMagnitude <= radius * radius) return true;
            return false;
        }
    }
}
