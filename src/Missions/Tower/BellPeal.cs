using AlienGame.Minigames;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Tower
{
    /// <summary>
    /// The Tower of London's peal of six bells: when the immobiliser minigame is beaten the bells
    /// start pealing the alien row - the alien's greeting - for a number of rounds, each struck bell
    /// swinging and its rope bobbing. Purely cosmetic, deterministic off MinigameStation.IsSolved
    /// + a clock, every peer plays its own bell notes.
    /// </summary>
    public class BellPeal : MonoBehaviour
    {
        public MinigameStation station;
        [Tooltip("Bell pivots (axles), treble first")]
        public Transform[] bells;
        [Tooltip("Rope sallies in the ringing chamber (bob while ringing)")]
        public Transform[] ropes;
        [Tooltip("The order the bells ring in (the alien row), 0-based bell indices")]
        public int[] row = new int[] { 2, 4, 0, 5, 1, 3 };
        public float rounds = 10f;
        public float volume = 0.85f;

        bool started;
        int rung;
        float next;
        float[] swing;
        Quaternion[] bellRest;
        Vector3[] ropeRest;

        /// <summary>
        /// Total strokes = rounds × bell count, e.g. 10 × 6 = 60.
        /// </summary>
        public bool Ringing => started && rung < rounds * (bells != null ? bells.Length : 6);

        void Start()
        {
            int n = bells != null ? bells.Length : 0;
            swing = new float[n]; bellRest = new Quaternion[n];
            // Swings are applied on top of the rest rotations captured here.
            for (int i = 0; i < n; i++) if (bells[i]) bellRest[i] = bells[i].localRotation;
            ropeRest = new Vector3[ropes != null ? ropes.Length : 0];
            for (int i = 0; i < ropeRest.Length; i++) if (ropes[i]) ropeRest[i] = ropes[i].localPosition;
        }

        void Update()
        {
            if (!started)
            {
                if (!station || !station.IsSolved) return;
                started = true; next = Time.time + 0.6f;     // a beat of silence, then the bells
                // Only the server posts the toast, so it appears once. Every peer rings its own
                // bells.
                if (Net.Net.IsServer) Toasts.All("DING DONG BLEEP! The Tower's bells ring out our greeting across London.");
            }
            int n = bells != null ? bells.Length : 0;
            if (n == 0) return;
            if (Ringing && Time.time >= next)
            {
                // Taken modulo n, so row entries beyond the bell count wrap around. Rung 7 of a
                // six-entry row uses row[1].
                int b = row[rung % row.Length] % n;
                swing[b] = 1f;
                if (bells[b]) TowerSynth.PlayAt(TowerSynth.Bell(b), bells[b].position, volume, 140f);
                rung++;
                // One six-bell row takes 5 × 0.31 + 0.62 = 2.17s, so 10 rounds last about 22s.
                next = Time.time + (rung % row.Length == 0 ? 0.62f : 0.31f);   // longer pause at the end of each row
            }
            // each struck bell swings out and settles back to rest as its swing decays
            for (int i = 0; i < n; i++)
            {
                if (!bells[i]) continue;
                // A full swing of 1 decays to rest in about 1.1s.
                swing[i] = Mathf.Max(0f, swing[i] - Time.deltaTime * 0.9f);
                // As swing falls from 1 to 0, the bell makes one full back-and-forth that shrinks
                // from 140°. At rest the angle is exactly 0.
                float ang = swing[i] > 0f ? Mathf.Sin((1f - swing[i]) * Mathf.PI * 2f) * 140f * swing[i] : 0f;
                bells[i].localRotation = bellRest[i] * Quaternion.Euler(ang, 0f, 0f);
                // Rope i bobs with bell i. Its bob stops if that bell is missing.
                if (ropes != null && i < ropes.Length && ropes[i])
                    ropes[i].localPosition = ropeRest[i] + Vector3.up * (Mathf.Sin((1f - swing[i]) * Mathf.PI * 2f) * 0.35f * swing[i]);
            }
        }
    }
}
