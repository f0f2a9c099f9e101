using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;

namespace AlienGame.Missions.Rodeo
{
    /// <summary>
    /// The giant screen above the judges' bench. It goes on air when the PA
    /// hypno task finishes or the linked objective completes: the on-air
    /// objects appear, a PA tone plays, then the screen cycles through the
    /// headlines while spectators shout replies in between.
    /// </summary>
    public class PropagandaBroadcast : MonoBehaviour
    {
        public HypnoTask task;                  // goes on air when it finishes...
        public Objective objective;             // ...or when this completes
        public TextMesh screen;
        public GameObject[] showOnAir;          // the screen panel, etc.
        public AI.NPCBrain[] crowd;             // spectators shouting back

        static readonly string[] Lines =
        {
            "ATTENTION, EARTHLINGS:\nTHE COWS WERE NEVER YOURS", "PLEASE WELCOME YOUR NEW\nOVERLORDS FROM ZORBLAX-7",
            "TONIGHT'S BLUE RIBBON GOES TO:\nTHE MOTHERSHIP", "DO NOT LOOK UP.\nTHERE IS NOTHING UP THERE.",
            "YEE-HAW MEANS 'TAKE ME\nTO YOUR LEADER'"
        };
        static readonly string[] Crowd =
        {
            "...all hail Zorblax?", "Did he just say overlords?", "Yee-haw... to our leader?",
            "Them cows WERE awful quiet..."
        };

        public bool OnAir { get; private set; }
        float timer;
        int line;

        /// <summary>
        /// Subscribed in Start as well as polled in Update, so a task already done before Start
        /// still triggers.
        /// </summary>
        void Start() { if (task) task.Finished += GoOnAir; }
        void OnDestroy() { if (task) task.Finished -= GoOnAir; }

        void Update()
        {
            if (!OnAir)
            {
                if ((task && task.IsDone) || (objective && objective.Completed)) GoOnAir();
                return;
            }
            timer -= Time.deltaTime;
            // timer starts at 0 in GoOnAir, so the first headline appears on the next frame.
            if (timer > 0f) return;                                  // calm a few seconds between chyrons
            timer = 3.5f;
            if (screen) screen.text = Lines[line % Lines.Length];
            // Crowd lines only follow odd-numbered headlines, and only the server makes NPCs
            // speak.
            if (Net.Net.IsServer && crowd != null && crowd.Length > 0 && line % 2 == 1)
            {
                // a voice weighing in between headlines - the crowd "reacting" live
                var b = crowd[(line / 2) % crowd.Length];
                if (b && b.isActiveAndEnabled && b.State == AI.NPCState.Idle)
                    b.Say(Crowd[(line / 2) % Crowd.Length], 2.4f);
            }
            line++;
        }

        void GoOnAir()
        {
            if (OnAir) return;
            OnAir = true;
            timer = 0f;
            if (showOnAir != null) foreach (GameObject g in showOnAir) if (g) g.SetActive(true);
            AudioManager.PlayLocal("tone_3", screen ? screen.transform.position : transform.position, 0.8f, 60f);
            // The tone plays on every peer; the toast only from the server so it shows once.
            if (Net.Net.IsServer) Toasts.All("PA: \"ATTENTION, EARTHLINGS... the cows were never yours.\" The whole fair heard that.");
        }
    }
}
