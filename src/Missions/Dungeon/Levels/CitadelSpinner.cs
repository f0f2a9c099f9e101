using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // Scenery that spins about an axis. tick > 0 makes it an escapement that
    // moves in a quick step once per `tick` seconds.
    public class CitadelSpinner : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float degreesPerSecond = 20f;
        [Tooltip("> 0: jump in steps of this many seconds (escapement tick)")]
        public float tick;
        public float phase;

        Quaternion baseRot;

        void Awake() => baseRot = transform.localRotation;

        void Update()
        {
            float t = Time.timeSinceLevelLoad + phase;
            if (tick > 0f)
            {
                float step = Mathf.Floor(t / tick);
                float within = (t - step * tick) / tick;
                // Each tick does its whole move in the first quarter and holds for the rest. With
                // tick 2 it moves over 0.5 s and rests 1.5 s, keeping the same average rate.
                t = (step + Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(within * 4f))) * tick;
            }
            transform.localRotation = baseRot * Quaternion.AngleAxis(Mathf.Repeat(t * degreesPerSecond, 360f), axis);
        }
    }
}
