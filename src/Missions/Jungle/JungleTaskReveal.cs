using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>Once a task and/or objective is done, switch on the "show" pieces, switch off the
    /// "hide" pieces, play a sound and (on the host) announce the optional toast.</summary>
    public class JungleTaskReveal : MonoBehaviour
    {
        public HypnoTask task;
        public Objective objective;
        public GameObject[] show = System.Array.Empty<GameObject>();   // switched on when done
        public GameObject[] hide = System.Array.Empty<GameObject>();   // switched off when done
        public string toast;

        private bool done;

        private void Start()
        {
            // show pieces start hidden; hide pieces are left as placed.
            foreach (var g in show) if (g) g.SetActive(false);
        }

        private void Update()
        {
            if (done) return;
            // Either the task or the objective is enough. With neither assigned, this never fires.
            if (!((task && task.IsDone) || (objective && objective.Completed))) return;
            // One-shot: nothing is reverted later.
            done = true;
            foreach (var g in show) if (g) g.SetActive(true);
            foreach (var g in hide) if (g) g.SetActive(false);
            AudioManager.PlayLocal("beam_arrive", transform.position + Vector3.up, 0.6f, 30f);
            // Every peer swaps pieces and plays the sound; only the server sends the toast, once
            // for everyone.
            if (Net.Net.IsServer && !string.IsNullOrEmpty(toast)) Toasts.All(toast);
        }
    }
}
