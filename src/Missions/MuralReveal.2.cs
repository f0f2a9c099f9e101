using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>
    /// Keeps the mural hidden until the hypnosis task finishes (or the
    /// objective completes), then shows it and hides the listed objects.
    /// </summary>
    public class MuralReveal : MonoBehaviour
    {
        public HypnoTask task;
        public Objective objective;     // fallback: any objective reference
        public GameObject mural;
        public GameObject[] hideOnReveal;

        private bool shown;

        private void Start()
        {
            if (mural) mural.SetActive(false);
            // Polling in Update backs this event up, covering a task already finished before
            // subscription, or an objective-only setup.
            if (task) task.Finished += Show;
        }

        private void OnDestroy()
        {
            if (task) task.Finished -= Show;
        }

        private void Update()
        {
            if (shown) return;
            if ((task && task.IsDone) || (objective && objective.Completed))
                Show();
        }

        private void Show()
        {
            // Show can be reached from both the event and the poll. The flag makes it take effect
            // once.
            if (shown) return;
            shown = true;
            if (mural) mural.SetActive(true);
            // Null entries in the list are skipped.
            if (hideOnReveal != null)
                foreach (var g in hideOnReveal) if (g) g.SetActive(false);
        }
    }
}
