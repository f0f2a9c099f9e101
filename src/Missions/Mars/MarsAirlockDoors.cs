using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Outer airlock doors: once the depressurize station is solved the status lights and lamps go green, a hiss plays,
    /// the door colliders switch off and the doors slide up one after another.
    /// </summary>
    public class MarsAirlockDoors : MonoBehaviour
    {
        public MinigameStation station;
        public Transform[] doors;          // outer doors: slide up out of their frames
        public Renderer[] statusLights;    // status panels (red -> green when the cycle completes)
        public Material red, green;
        public Light[] lamps;
        public float lift = 2.5f, seconds = 1.6f;

        Vector3[] closed;
        float t = -1f;

        /// <summary>
        /// True once the cycle has finished and the green light has come on.
        /// </summary>
        public bool Open => t >= 0f;

        void Awake()
        {
            // Closed poses are recorded in Awake, before anything can move the doors.
            closed = new Vector3[doors.Length];
            for (int i = 0; i < doors.Length; i++) if (doors[i]) closed[i] = doors[i].localPosition;
        }

        void Update()
        {
            if (t < 0f)
            {
                if (!station || !station.IsSolved) return;
                t = 0f;
                foreach (var r in statusLights) if (r) r.sharedMaterial = green;
                foreach (var lt in lamps) if (lt) lt.color = new Color(0.4f, 1f, 0.5f);
                MarsAudio.PlayAt(MarsAudio.Hiss(), transform.position + Vector3.up, 0.9f, 40f);
                AudioManager.PlayLocal("power_on", transform.position, 0.6f, 30f);
                // Colliders go off on the trigger frame, so players can walk through while the
                // doors are still sliding.
                foreach (var d in doors) if (d) foreach (var col in d.GetComponentsInChildren<Collider>()) col.enabled = false;
            }
            // The update stops at twice the slide time. With seconds 1.6 that is 3.2 s.
            if (t > seconds * 2f) return;

            t += Time.deltaTime;
            for (int i = 0; i < doors.Length; i++)
            {
                if (!doors[i]) continue;
                // Door i starts i × 0.6 × seconds later. With 1.6 s, door 1 starts at 0.96 s and
                // is fully up at 2.56 s.
                float w = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - i * seconds * 0.6f) / seconds));
                doors[i].localPosition = closed[i] + Vector3.up * lift * w;
            }
        }
    }
}
