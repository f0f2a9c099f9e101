using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b audio: synthesized storm sounds (cached clips, no asset files): a lightning crack,
    /// a thunder roll, an electric zap, a shield hum, a gust and a whoosh, plus a helper that
    /// plays a clip as a 3D one-shot or loop.
    /// </summary>
    public static class StormSynth
    {
        /// <summary>
        /// All clips are mono. Sample count is Rate × seconds, e.g. 2.4 s gives 52920 samples.
        /// </summary>
        private const int Rate = 22050;
        /// <summary>
        /// Each clip is built once and reused. A destroyed clip fails Unity's null check and gets
        /// rebuilt.
        /// </summary>
        private static AudioClip crack, roll, zap, gust, hum, whoosh;

        private static AudioClip Make(string name, float[] d)
        {
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// 32-bit xorshift mapped to about [-1, 1]. The seed must be nonzero, because zero stays
        /// zero. Fixed seeds make every build of a clip identical.
        /// </summary>
        private static float Noise(ref uint seed)
        {
            seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
            return (float)seed / uint.MaxValue * 2f - 1f;
        }

        /// <summary>2.4 s lightning crack: bright noise transient, a short noise thump and a darkening tail.</summary>
        public static AudioClip Crack()
        {
            if (crack) return crack;
            int n = (int)(Rate * 2.4f);
            var d = new float[n];
            var seed = 9001u;
            float hp = 0f, lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = Noise(ref seed);
                // noise smoothed harder as the crack ages
                hp += (w - hp) * Mathf.Lerp(0.9f, 0.03f, Mathf.Clamp01(t / 0.35f));
                lp += (hp - lp) * 0.08f; // low body
                // A 3 ms attack ramp avoids a click at the start. The decay is exp(-1.6t), about
                // 0.20 at 1 s.
                float env = Mathf.Exp(-t * 1.6f) * Mathf.Clamp01(t / 0.003f);
                float thump = t < 0.12f ? w * (1f - t / 0.12f) : 0f; // 120 ms noise thump
                // The weighted sum can exceed full scale, hence the clamp.
                d[i] = Mathf.Clamp((hp * 0.9f + lp * 2.5f + thump * 0.7f) * env, -1f, 1f);
            }
            return crack = Make("s15b_crack", d);
        }

        /// <summary>3.5 s thunder roll: filtered-noise rumble with slow swell and decay.</summary>
        public static AudioClip Roll()
        {
            if (roll) return roll;
            int n = (int)(Rate * 3.5f);
            var d = new float[n];
            var seed = 4242u;
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = Noise(ref seed);
                lp += (w - lp) * 0.04f; // low rumble
                lp2 += (lp - lp2) * 0.06f;
                // 0.25 s fade-in, exp(-0.9t) decay, and a wobble factor between 0.5 and 1.0.
                float env = Mathf.Clamp01(t / 0.25f) * Mathf.Exp(-t * 0.9f)
                            * (0.75f + 0.25f * Mathf.Sin(t * 9f + Mathf.Sin(t * 3f) * 2f));
                // Gain 7 on the twice-filtered noise, clamped to full scale.
                d[i] = Mathf.Clamp(lp2 * 7f * env, -1f, 1f);
            }
            return roll = Make("s15b_roll", d);
        }

        /// <summary>0.6 s electric zap: 120 Hz square buzz + crackling noise with a fast decay.</summary>
        public static AudioClip Zap()
        {
            if (zap) return zap;
            int n = (int)(Rate * 0.6f);
            var d = new float[n];
            var seed = 77u;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Square wave of ±0.3 at 120 Hz, despite the name.
                float saw = Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 120f * t)) * 0.3f;
                float w = Noise(ref seed);
                // A second noise draw gates the crackle. Above 0.6 (about 20% of samples) it plays
                // at full level, otherwise at 0.2.
                float noiseMix = (w * 0.5f) * (Noise(ref seed) > 0.6f ? 1f : 0.2f);
                d[i] = (saw + noiseMix) * Mathf.Exp(-t * 5f) * 0.6f;
            }
            return zap = Make("s15b_zap", d);
        }

        /// <summary>1 s electric hum at 60 Hz + harmonics (loops under the storm shield).</summary>
        public static AudioClip Hum()
        {
            if (hum) return hum;
            // Exactly one second: 60, 120 and 180 Hz all finish whole cycles, so the loop joins
            // without a click.
            int n = Rate;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                d[i] = (Mathf.Sin(2 * Mathf.PI * 60f * t) * 0.5f + Mathf.Sin(2 * Mathf.PI * 120f * t) * 0.3f
                      + Mathf.Sin(2 * Mathf.PI * 180f * t) * 0.12f) * 0.35f;
            }
            return hum = Make("s15b_hum", d);
        }

        /// <summary>2.6 s gust: filtered noise whose cutoff rises then falls, with a swelling body.</summary>
        public static AudioClip Gust()
        {
            if (gust) return gust;
            int n = (int)(Rate * 2.6f);
            var d = new float[n];
            var seed = 31337u;
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The cutoff coefficient is 0.05 at both ends and peaks at 0.15 at 1.3 s.
                float cutoff = 0.05f + 0.1f * Mathf.Sin(Mathf.PI * t / 2.6f);
                lp += (Noise(ref seed) - lp) * cutoff;
                lp2 += (lp - lp2) * 0.5f; // notch-ish emphasis
                // A half-sine envelope that is zero at both ends, so the clip starts and stops
                // silently.
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 2.6f));
                d[i] = Mathf.Clamp((lp - lp2 * 0.5f) * 4.5f * env, -1f, 1f);
            }
            return gust = Make("s15b_gust", d);
        }

        /// <summary>1.2 s whoosh that brightens as it goes.</summary>
        public static AudioClip Whoosh()
        {
            if (whoosh) return whoosh;
            int n = (int)(Rate * 1.2f);
            var d = new float[n];
            var seed = 5150u;
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The coefficient rises from 0.05 to 0.5 across the clip, so the sound brightens.
                lp += (Noise(ref seed) - lp) * Mathf.Lerp(0.05f, 0.5f, t / 1.2f);
                d[i] = lp * 1.6f * Mathf.Sin(Mathf.PI * t / 1.2f);
            }
            return whoosh = Make("s15b_whoosh", d);
        }

        /// <summary>
        /// Fully 3D with linear rolloff from 5 m to maxDist. A null clip returns null. One-shots
        /// destroy themselves 0.2 s after the clip ends. Loops live until the caller destroys the
        /// returned source's GameObject.
        /// </summary>
        public static AudioSource PlayAt(AudioClip clip, Vector3 pos, float volume, float maxDist = 60f, bool loop = false, Transform parent = null)
        {
            if (!clip) return null;
            var go = new GameObject("S15B_Sfx");
            go.transform.position = pos;
            // World position stays put when parented.
            if (parent) go.transform.SetParent(parent, true);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 5f;
            src.maxDistance = maxDist;
            src.loop = loop;
            src.Play();
            if (!loop) Object.Destroy(go, clip.length + 0.2f);
            return src;
        }
    }
}
