/*
 * Fires particle bursts at random points inside a box once Play is called, with a jittered gap
 * between bursts. Burst can also be called directly for a single explosion at a chosen point.
 */
using AlienGame.Audio;
using Net = AlienGame.Net.Net;
using UnityEngine;

namespace AlienGame.Missions.Paris
{
    /// <summary>Paris: the final fireworks — once started, random bursts in a wide, shallow area at a
    /// steady pace.</summary>
    public class ParisFireworks : MonoBehaviour
    {
        public ParticleSystem sparks;
        public Vector3 areaCenter = new Vector3(0f, 70f, 30f);
        public Vector3 areaSize = new Vector3(110f, 25f, 60f);
        public float interval = 0.45f;

        private static readonly Color[] Colors =
        {
            new Color(0.4f, 1f, 0.4f), new Color(1f, 0.35f, 0.4f), new Color(0.4f, 0.6f, 1f),
            new Color(1f, 0.9f, 0.4f), Color.white, new Color(0.8f, 0.4f, 1f)
        };

        public bool Playing { get; private set; }
        private float next;

        /// <summary>Starts the show.</summary>
        public void Play()
        {
            Playing = true;
            // Zeroing the countdown makes the first burst happen on the next Update.
            next = 0f;
        }

        private void Update()
        {
            if (!Playing || !sparks) return;
            next -= Time.deltaTime;
            if (next > 0f) return;
            // The gap is 50% to 150% of interval; with 0.45 that is about 0.23 to 0.68 seconds.
            next = interval * Random.Range(0.5f, 1.5f);
            // Each offset is between -0.5 and 0.5 of areaSize. With the defaults, x spans -55 to
            // 55, y spans 57.5 to 82.5 and z spans 0 to 60.
            Burst(areaCenter + Vector3.Scale(areaSize, new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f)),
                Colors[Random.Range(0, Colors.Length)], true);
        }

        /// <summary>One burst at a specific point, with an optional crackle.</summary>
        public void Burst(Vector3 c, Color col, bool sound = true)
        {
            var ep = new ParticleSystem.EmitParams { position = c, startColor = col, applyShapeToPosition = false };
            // The integer overload excludes its upper bound, so a burst has 70 to 119 sparks, all
            // sharing one base speed of 13 to 20.
            int n = Random.Range(70, 120); float spd = Random.Range(13f, 20f);
            for (int i = 0; i < n; i++)
            {
                // Each spark flies in a random direction at 85% to 100% of the shared speed, which
                // gives a roughly spherical shell.
                ep.velocity = Random.onUnitSphere * spd * Random.Range(0.85f, 1f);
                ep.startLifetime = Random.Range(1.4f, 2.2f);
                ep.startSize = Random.Range(0.9f, 1.5f);
                sparks.Emit(ep, 1);
            }
            if (sound) AudioManager.PlayLocal(Random.value < 0.5f ? "zap_hit" : "impact_soft", c, 1f, 400f);
        }
    }
}
