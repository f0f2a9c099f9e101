/*
 * A prop that speaks tips. It waits a random 2–6 s, then every 10–17 s it says a random line for
 * 3.2 s, but only when the player is within chatterRange and its NPCBrain is in Routine and not
 * shrunk. The director reads its bay and Brain to check gadget steps.
 */
using AlienGame.AI;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Tutorial
{
    /// <summary>A speaking prop. Says its line periodically when the player is close (didactic tips).</summary>
    public class TutorialDummy : MonoBehaviour
    {
        public string bay;
        [Tooltip("Lines while the player is close")]
        public float chatterRange = 9f;
        [TextArea] public string[] lines;

        NPCBrain brain;
        float timer;

        public NPCBrain Brain => brain ? brain : (brain = GetComponent<NPCBrain>());

        void Start() { timer = Random.Range(2f, 6f); }

        void Update()
        {
            if (lines == null || lines.Length == 0 || !Brain) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // The timer restarts even when the checks below fail, so a skipped turn waits a full
            // cycle.
            timer = Random.Range(10f, 17f);

            PlayerController pc = PlayerController.Instance;
            if (!pc || Brain.State != BrainState.Routine || Brain.IsShrunk) return;       // not its turn to speak
            if ((pc.transform.position - transform.position).sqrMagnitude > chatterRange * chatterRange) return;
            Brain.Say(lines[Random.Range(0, lines.Length)], 3.2f);
        }
    }
}
