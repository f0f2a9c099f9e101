using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Moves between `points` on everyone's machine from a shared clock (no net vars
    /// to sync), and exposes `Delta` so a standing body can be carried along.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class MovingPlatform : MonoBehaviour
    {
        [Tooltip("World positions, in order")]
        public Vector3[] points;
        [Tooltip("Seconds for one leg")]
        public float legSeconds = 3f;
        [Tooltip("Pause at each stop")]
        public float wait = 1f;
        public bool loop;
        public float phase; // seconds of offset, so connected platforms don't move in lockstep

        public Vector3 Delta { get; private set; }
        private Vector3 last;

        /// <summary>
        /// Snapping to the clock position first keeps the first Delta from including the move off
        /// the scene placement.
        /// </summary>
        private void Start() { last = transform.position = PositionAt(Clock); }

        private float Clock => Time.timeSinceLevelLoad + phase;

        public Vector3 PositionAt(float t)
        {
            // With fewer than 2 points the platform stays put and Delta stays zero.
            if (points == null || points.Length < 2) return transform.position;
            // A loop of 3 points has 3 legs (a, b, c, a). A bounce of 3 points has 4 (a, b, c, b,
            // a).
            int legs = loop ? points.Length : (points.Length - 1) * 2; // a->b->c->b for a bounce
            float leg = legSeconds + wait, total = leg * legs;
            float u = Mathf.Repeat(t, total);
            int seg = (int)(u / leg);
            // Each leg moves for legSeconds, then holds for wait. For example, with legs of 3+1 s,
            // u=10 is seg 2 at (10-8)/3 ≈ 0.67.
            float local = Mathf.Clamp01((u - seg * leg) / legSeconds);  // the rest is the pause
            local = Mathf.SmoothStep(0f, 1f, local);
            int a, b;
            if (loop) { a = seg % points.Length; b = (seg + 1) % points.Length; }
            else
            {
                int last = points.Length - 1;
                if (seg < last) { a = seg; b = seg + 1; }
                else { a = 2 * last - seg; b = a - 1; }
            }
            return Vector3.Lerp(points[a], points[b], local);
        }

        private void Update()
        {
            var p = PositionAt(Clock);
            // Execution order -50 means Delta holds this frame's move before default-order scripts
            // read it.
            Delta = p - last;
            transform.position = p;
            last = p;
        }
    }
}
