/*
 * Waits for a linked objective to report completion, then plays a whoosh once and flies each
 * assigned balloon along a rising, swaying path measured from the position it had at Start.
 */
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    // Once the objective is completed, the balloons lift off one after
    // another, drift up and away, and disappear.
    public class BalloonRelease : MonoBehaviour
    {
        public Objective objective;
        public Transform[] balloons;
        Vector3[] start;

        /// <summary>
        /// Set to 0 on completion and then advanced by frame time, so it is also the elapsed flight
        /// time.
        /// </summary>
        float t = -1f;     // < 0 = waiting to launch

        void Start()
        {
            if (balloons == null) return;
            start = new Vector3[balloons.Length];
            for (int i = 0; i < balloons.Length; i++)
                if (balloons[i]) start[i] = balloons[i].position;
        }

        void Update()
        {
            if (t < 0)
            {
                if (objective && objective.Completed) { t = 0; StormSynth.PlayAt(StormSynth.Whoosh(), transform.position + Vector3.up * 2f, 0.8f, 40f); }
                return;
            }
            t += Time.deltaTime;
            for (int i = 0; i < balloons.Length; i++)
            {
                var b = balloons[i];
                if (!b) continue;
                // Each balloon starts 0.4 s after the previous one, so balloon 3 begins at t =
                // 1.2.
                float bt = Mathf.Max(0f, t - i * 0.4f);
                b.position = start[i] + new Vector3(Mathf.Sin(bt * 0.7f + i) * 2f + bt * 1.5f,
                    bt * bt * 0.6f + bt * 1.2f, Mathf.Cos(bt * 0.5f + i) * 2f + bt * 0.8f);
                b.Rotate(0, 20f * Time.deltaTime, 0);
                // At bt = 40 the height term alone is 0.6 * 1600 + 48 = 1008 units, so the balloon
                // is hidden far overhead.
                if (bt > 40f) b.gameObject.SetActive(false);
            }
        }
    }
}
