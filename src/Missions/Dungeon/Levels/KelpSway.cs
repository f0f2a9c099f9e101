/*
 * Sways each child that existed at Start around its cached rest rotation. Each frame it tilts the
 * child about X and Z by sine waves whose phase comes from the child's position.
 */
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // Gently sways every child blade around its resting rotation.
    public class KelpSway : MonoBehaviour
    {
        public float degrees = 5f;
        public float speed = 0.7f;         // rad/s-ish

        Transform[] kids;
        Quaternion[] rest;
        float[] seed;

        void Start()
        {
            int n = transform.childCount;
            kids = new Transform[n]; rest = new Quaternion[n]; seed = new float[n];
            for (int i = 0; i < n; i++)
            {
                kids[i] = transform.GetChild(i);
                rest[i] = kids[i].localRotation;
                // Example: a blade at x=1, z=2 gets phase 0.37+0.46=0.83, so neighbouring blades
                // move out of step.
                seed[i] = kids[i].position.x * 0.37f + kids[i].position.z * 0.23f;
            }
        }

        void Update()
        {
            float t = Time.time * speed;
            for (int i = 0; i < kids.Length; i++)
            {
                // Skips children that have been destroyed since Start.
                if (!kids[i]) continue;
                // The Z axis runs at 0.8 times the frequency with a scaled phase, so each tip
                // traces a loop rather than a line, within ±degrees on each axis.
                kids[i].localRotation = rest[i] * Quaternion.Euler(
                    Mathf.Sin(t + seed[i]) * degrees, 0f, Mathf.Cos(t * 0.8f + seed[i] * 1.3f) * degrees);
            }
        }
    }
}
