using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>
    /// Keeps a scenery prop (a mural) hidden until its HypnoTask finishes or its
    /// objective completes, then shows it and hides the placeholders it replaces.
    /// </summary>
    public class MuralReveal : MonoBehaviour
    {
        public HypnoTask task;
        public Objective objective;
        public GameObject mural;
        public GameObject[] hideOnReveal;   // e.g. the drab placeholder it replaces
        bool shown;

        void Start()
        {
            if (mural) mural.SetActive(false);
            // Update also polls, which covers a task finished before this subscription and the
            // objective-only case.
            if (task) task.Finished += Show;
        }

        /// <summary>
        /// Unsubscribing keeps the task from calling into a destroyed component.
        /// </summary>
        void OnDestroy() { if (task) task.Finished -= Show; }

        void Update()
        {
            if (shown) return;
            if ((task && task.IsDone) || (objective && objective.Completed)) Show();
        }

        void Show()
        {
            // Both the event and the poll can arrive, so reveal runs only once.
            if (shown) return;
            shown = true;
            if (mural) mural.SetActive(true);
            if (hideOnReveal != null)
                foreach (var g in hideOnReveal) if (g) g.SetActive(false);
        }
    }
}
