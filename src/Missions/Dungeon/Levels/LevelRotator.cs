using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Slowly turns a level prop (fan blade, gear). Swings back and forth when swingDeg is set,
    /// otherwise a steady spin. Pure flavour — no network state.
    /// </summary>
    public class LevelRotator : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        [Tooltip("Steady spin (used when swingDeg is 0)")] public float degPerSecond = 20f;
        [Tooltip("Pendulum: degrees each side of the start pose")] public float swingDeg = 0f;
        public float period = 6f;
        public float phase = 0f;

        Quaternion start;

        void Awake() => start = transform.localRotation;

        void Update()
        {
            // phase is in seconds. The clock restarts on each level load.
            float time = Time.timeSinceLevelLoad + phase;
            // Period is clamped to at least 0.1 s to avoid dividing by zero. With period 6 and
            // swingDeg 30, the angle at 1.5 s is +30.
            float a = swingDeg > 0f
                ? Mathf.Sin(time * Mathf.PI * 2f / Mathf.Max(0.1f, period)) * swingDeg
                : time * degPerSecond;
            // The angle is applied on top of the start pose, so axis is relative to that pose.
            transform.localRotation = start * Quaternion.AngleAxis(a, axis);
        }
    }
}
