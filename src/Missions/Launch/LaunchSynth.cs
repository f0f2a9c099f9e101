/*
 * Builds four mono sound effects from code the first time each is asked for, and keeps each in a
 * static field so later calls return the same clip. PlayAt then plays any clip as a one-off 3D
 * sound, as in PlayAt(Beep(), pos, ...).
 */
using UnityEngine;
using AlienGame.Audio;

namespace AlienGame.Missions.Launch
{
    /// <summary>Procedural audio for the launch act (no new recordings needed): the rocket's engine roar, the tower
    /// clock's tick, the elevator hum, an electric crackle, and a helper to play a sound at a spot.</summary>
    public static class LaunchSynth
    {
        /// <summary>
        /// Sample rate in Hz for every clip, so sample counts are Rate times seconds, e.g. 22050 *
        /// 3 = 66150 samples for the roar.
        /// </summary>
        private const int Rate = 22050;
        private static AudioClip roar, beep, hum, crackle;

        public static AudioClip Roar()
        {
            if (roar) return roar;
            int n = (int)(Rate * 3f);
            var d = new float[n];
            // A fixed seed makes every rebuild produce the same waveform.
            var rng = new System.Random(7);
            float lp = 0, lp2 = 0;
            for (int i = 0; i < n; i++)
            {
                // low rumble (filtered noise) + slow pulse + some crackle
                float white = (float)(rng.NextDouble() * 2 - 1);
                // Two one-pole low-pass filters in series strip the hiss from white noise and
                // leave a rumble; the 3.2 gain makes up for the level the filtering removes.
                lp += (white - lp) * 0.06f;
                lp2 += (lp - lp2) * 0.2f;
                float rumble = lp2 * 3.2f;
                // About 0.4% of samples get a random spike on top of the rumble.
                float crackle = (rng.NextDouble() < 0.004 ? (float)(rng.NextDouble() * 2 - 1) * 0.9f : 0f);
                // Adds a faint 38 Hz sine; the clamp keeps the sum inside the [-1, 1] range a clip
                // accepts.
                d[i] = Mathf.Clamp(rumble + crackle * 0.35f + Mathf.Sin(i * 2 * Mathf.PI * 38f / Rate) * 0.12f, -1f, 1f);
            }
            // Linear 600-sample fade at both ends (about 27 ms), so playback starts and stops
            // without a click; sample 0 and sample n-1 become exactly 0.
            for (int i = 0; i < 600; i++) { float f = i / 600f; d[i] *= f; d[n - 1 - i] *= f; }
            roar = AudioClip.Create("l7b_roar", n, 1, Rate, false);
            roar.SetData(d, 0);
            return roar;
        }

        public static AudioClip Beep()
        {
            if (beep) return beep;
            int n = (int)(Rate * 0.18f);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // A 1046 Hz sine at 0.35 with a 5 ms attack (t / 0.005) and a release over the
                // last 30 ms, where (n - i) / 661.5 drops below 1.
                d[i] = Mathf.Sin(2 * Mathf.PI * 1046f * t) * 0.35f * Mathf.Clamp01((n - i) / (float)(Rate * 0.03f)) * Mathf.Clamp01(t / 0.005f);
            }
            beep = AudioClip.Create("l7b_beep", n, 1, Rate, false);
            beep.SetData(d, 0);
            return beep;
        }

        public static AudioClip Hum()
        {
            if (hum) return hum;
            int n = (int)(Rate * 2f);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // 60, 120 and 181 Hz all fit a whole number of cycles into 2 s, so the clip can
                // loop without a seam.
                d[i] = (Mathf.Sin(2 * Mathf.PI * 60f * t) * 0.4f + Mathf.Sin(2 * Mathf.PI * 120f * t) * 0.25f + Mathf.Sin(2 * Mathf.PI * 181f * t) * 0.08f) * 0.5f;
            }
            hum = AudioClip.Create("l7b_hum", n, 1, Rate, false); hum.SetData(d, 0);
            return hum;
        }

        /// <summary>Electric crackle burst (for the killed tracking dish)</summary>
        public static AudioClip Crackle()
        {
            if (crackle) return crackle;
            int n = (int)(Rate * 1.4f);
            var d = new float[n];
            var rng = new System.Random(3);
            // Only about 8% of samples are non-zero, and exp(-2.5 t) fades them to about 3% by the
            // end at 1.4 s.
            for (int i = 0; i < n; i++) { float e = Mathf.Exp(-i / (float)Rate * 2.5f); d[i] = (rng.NextDouble() < 0.08 ? (float)(rng.NextDouble() * 2 - 1) * e * 0.8f : 0f); }
            crackle = AudioClip.Create("l7b_crackle", n, 1, Rate, false); crackle.SetData(d, 0);
            return crackle;
        }

        /// <summary>Plays a spatial sound at a world point (parented to 'parent' if given; destroyed after playing unless it loops).</summary>
        public static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDist = 60f, bool loop = false, Transform parent = null)
        {
            var go = new GameObject("L7B_Sfx"); go.transform.position = pos;
            // Passing true keeps the world position just set while it is attached to the parent.
            if (parent) go.transform.SetParent(parent, true);
            var s = go.AddComponent<AudioSource>();
            // Fully 3D, with volume falling off linearly from 6 m out to maxDist.
            s.clip = clip; s.volume = volume; s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 6f; s.maxDistance = maxDist; s.loop = loop;
            s.Play();
            // Looping sources are not destroyed here; the caller has to destroy them.
            if (!loop) Object.Destroy(go, clip.length + 0.3f);
            return s;
        }
    }
}
