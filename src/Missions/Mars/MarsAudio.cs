using UnityEngine;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Procedural Mars sounds (storm wind, airlock hiss, rover motor). Synthesized on demand and cached,
    /// so no audio assets are needed.
    /// </summary>
    public static class MarsAudio
    {
        /// <summary>
        /// Every clip here is mono at this sample rate.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// Each clip is built on its first request and then reused for the rest of the static
        /// lifetime.
        /// </summary>
        static AudioClip wind, hiss, motor;

        /// <summary>
        /// Low filtered-noise whorls for the storm.
        /// </summary>
        public static AudioClip Wind()
        {
            if (wind) return wind;
            int n = Rate * 6; var d = new float[n];
            // A fixed seed gives the same wind every run.
            var rng = new System.Random(11); float s = 0, lo = 0;
            for (int i = 0; i < n; i++)
            {
                // A random walk, clamped to ±1 and shrunk by 0.995 each sample, so it keeps
                // drifting back toward zero.
                s = Mathf.Clamp(s + ((float)rng.NextDouble() * 2 - 1) * 0.06f, -1, 1) * 0.995f;
                float z = i / (float)n;
                // three whorls per loop, amplitude rising and falling across the loop
                float env = 0.55f + 0.45f * Mathf.Sin(z * Mathf.PI * 2 * 3) * Mathf.Sin(z * Mathf.PI * 2);
                // The low-pass cut-off follows the envelope, so louder whorls are also brighter.
                // The envelope spans 0.1 to 1, so the cut-off spans 0.05 to 0.14.
                float cut = 0.04f + 0.1f * env;
                lo += (s - lo) * cut;
                d[i] = lo * 2.2f * env;
            }
            // The first quarter second fades in while the final quarter second fades out under it,
            // and the tail is then dropped. 132300 samples become 126788.
            int cf = Rate / 4; // loop seam so the AudioSource restart doesn't click
            for (int i = 0; i < cf; i++) { float a = i / (float)cf; d[i] = d[i] * a + d[n - cf + i] * (1 - a); }
            wind = AudioClip.Create("m11b_wind", n - cf, 1, Rate, false);
            var trimmed = new float[n - cf]; System.Array.Copy(d, trimmed, n - cf);
            wind.SetData(trimmed, 0);
            return wind;
        }

        /// <summary>
        /// Short airy burst for the door seals.
        /// </summary>
        public static AudioClip Hiss()
        {
            if (hiss) return hiss;
            // 1.6 s, which is 35280 samples.
            int n = Rate * 8 / 5; var d = new float[n];
            var rng = new System.Random(5);
            float lp = 0, prev = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float x = (float)rng.NextDouble() * 2 - 1;
                // A leaky difference of successive noise samples, which keeps mostly the high end.
                lp = 0.9f * (lp + x - prev); // cheap bright band
                prev = x;
                // A 30 ms attack, then exponential decay. By the end of the clip at 1.6 s the gain
                // is about 0.08.
                float env = Mathf.Clamp01(t / 0.03f) * Mathf.Exp(-t * 1.6f);
                d[i] = lp * 0.35f * env;
            }
            hiss = AudioClip.Create("m11b_hiss", n, 1, Rate, false);
            hiss.SetData(d, 0);
            return hiss;
        }

        /// <summary>
        /// Two slightly detuned tones that beat against each other, plus a low hum.
        /// </summary>
        public static AudioClip Motor()
        {
            if (motor) return motor;
            // A 2 s buffer meant to be played looped.
            int n = Rate * 2; var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                d[i] = 0.18f * Mathf.Sin(2764.6016f * t) + 0.12f * Mathf.Sin(2802.3008f * t) + 0.25f * Mathf.Sin(345.5752f * t);
                // Overall scale: the three tones peak at 0.55, so output stays within ±0.22.
                d[i] *= 0.4f;
            }
            motor = AudioClip.Create("m11b_motor", n, 1, Rate, false);
            motor.SetData(d, 0);
            return motor;
        }

        /// <summary>
        /// Looping source parented to the caller (spatial = false for a non-positional one).
        /// </summary>
        public static AudioSource Loop(AudioClip clip, Transform parent, float volume, bool spatial, float maxDist = 40f)
        {
            var go = new GameObject("M11B_Loop");
            // worldPositionStays is false, so the source sits at the parent's origin.
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.loop = true;
            // Volume falls off linearly from full at 3 m to silence at maxDist.
            s.spatialBlend = spatial ? 1 : 0; s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 3; s.maxDistance = maxDist;
            s.Play();
            return s;
        }

        /// <summary>
        /// One-shot 3D source at a point (not parented).
        /// </summary>
        public static void PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDist = 40f)
        {
            var go = new GameObject("M11B_Sfx") { transform = { position = pos } };
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 3; s.maxDistance = maxDist;
            s.Play();
            // The object outlives the clip by 0.2 s so the tail isn't cut off.
            Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
