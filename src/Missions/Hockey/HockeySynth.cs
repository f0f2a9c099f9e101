/*
 * Renders two mono clips sample by sample into float arrays and caches each in a static field, so
 * only the first GoalHorn or Anthem call synthesises and later calls return the same AudioClip.
 * PlayAt is separate and spawns a positioned 3D source for any clip.
 */
using UnityEngine;

namespace AlienGame.Missions.Hockey
{
    /// <summary>
    /// Synthesised cues for the rink: a goal horn chord and a short anthem melody, built
    /// from simple waveform stacks; midi via Mathf.Pow(2, (n-69)/12).
    /// </summary>
    public static class HockeySynth
    {
        const int Rate = 22050;
        /// <summary>
        /// Unity's overloaded truth test treats a destroyed clip as false, so a clip destroyed
        /// elsewhere is rebuilt on the next call.
        /// </summary>
        static AudioClip horn, anthem;

        /// <summary>The chord: A major (110, 138.6, 164.8, 220 Hz), square + saw voices,
        /// fading in over 80 ms and out over 400.</summary>
        public static AudioClip GoalHorn()
        {
            if (horn) return horn;
            float dur = 2.2f;
            int n = (int)(Rate * dur);
            var s = new float[n];
            var f = new[] { 110f, 138.6f, 164.8f, 220f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Rises linearly over the first 80 ms and falls over the last 400 ms; at t = 2.0 s
                // the tail factor is 0.2 / 0.4 = 0.5.
                float env = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((dur - t) / 0.4f);
                float v = 0f;
                foreach (float fr in f)
                {
                    // Fractional cycle position in [0, 1); the frequency wobbles by up to 0.4% at
                    // 5 rad/s.
                    float ph = (t * fr * (1f + 0.004f * Mathf.Sin(t * 5f))) % 1f;   // a little wow
                    v += (ph < 0.5f ? 1f : -1f) * 0.6f + (ph * 2f - 1f) * 0.4f;     // square + slight saw
                }
                // Each voice spans -1 to 1, so four voices peak at 4, and 4 × 0.12 = 0.48 stays
                // inside the clamp at these settings.
                s[i] = Mathf.Clamp(v * 0.12f * env, -1f, 1f);
            }
            horn = AudioClip.Create("k5b_goal_horn", n, 1, Rate, false);
            horn.SetData(s, 0);
            return horn;
        }

        /// <summary>Alien ice hockey anthem: a short organ-like fanfare.</summary>
        public static AudioClip Anthem()
        {
            if (anthem) return anthem;
            // (midi note, quarter notes); 0 is a rest
            var melody = new[,]
            {
                {74,1},{76,1},{72,1},{60,1},{67,3},{0,1}, {74,1},{76,1},{72,1},{60,1},{67,3},{0,1},
                {67,1},{72,1},{76,1},{79,2},{76,1},{79,3}, {0,1}, {79,1},{78,1},{76,1},{74,1},{72,2},{67,2},{72,4}
            };
            float qDur = 0.24f;
            int total = 0;
            // Sums quarter-note lengths, rests included: 38 here, so with the half-second tail n
            // comes to about 212,121 samples.
            for (int i = 0; i < melody.GetLength(0); i++) total += melody[i, 1];
            int n = (int)(Rate * qDur * total) + Rate / 2;
            var s = new float[n];
            int pos = 0;
            for (int i = 0; i < melody.GetLength(0); i++)
            {
                // One quarter is 0.24 × 22,050 = 5,292 samples, so a three-quarter note gets
                // 15,876.
                int len = (int)(Rate * qDur * melody[i, 1]);
                int note = melody[i, 0];
                if (note > 0)
                {
                    float f = 440f * Mathf.Pow(2f, (note - 69) / 12f);
                    for (int k = 0; k < len && pos + k < n; k++)
                    {
                        float t = k / (float)Rate;
                        // 15 ms attack; the release spans the last 661.5 samples, which is 30 ms
                        // at this rate, so each note ends near zero.
                        float env = Mathf.Clamp01(t / 0.015f) * Mathf.Clamp01((len - k) / 661.5f);
                        // A phase offset rather than a frequency term: its derivative gives a
                        // pitch vibrato of ±0.6% at 38 rad/s.
                        float vib = -0.006f / 38f * Mathf.Cos(t * 38f);
                        float ph = 2f * Mathf.PI * f * (t + vib);
                        // Partial amplitudes sum to 1.33, so after the 0.28 gain a sample peaks
                        // near 0.37.
                        float v = Mathf.Sin(ph) * 0.5f + Mathf.Sin(ph * 2f) * 0.3f
                                + Mathf.Sin(ph * 3f) * 0.18f + Mathf.Sin(ph * 4f) * 0.1f   // organ-ish
                                + Mathf.Sin(ph * 0.5f) * 0.25f;                            // sub
                        s[pos + k] += v * 0.28f * env;
                    }
                }
                pos += len;
            }
            anthem = AudioClip.Create("k5b_alien_anthem", n, 1, Rate, false);
            anthem.SetData(s, 0);
            return anthem;
        }

        /// <summary>Throwaway spatial AudioSource on the rink.</summary>
        public static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume,
            float maxDist = 60f, bool loop = false, Transform parent = null)
        {
            var go = new GameObject("K5B_Sfx");
            go.transform.position = pos;
            if (parent) go.transform.SetParent(parent, true);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.volume = volume;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 4f;
            s.maxDistance = maxDist;
            s.loop = loop;
            s.Play();
            // Looping sources are never auto-destroyed; the caller owns the returned source and
            // its GameObject.
            if (!loop) Object.Destroy(go, clip.length + 0.2f);
            return s;
        }
    }
}
