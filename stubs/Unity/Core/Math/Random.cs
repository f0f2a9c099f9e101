// Stand-in for Unity's Random: only the members the game calls.
using System;

namespace UnityEngine
{
    /// <summary>Shared seedable random generator (xorshift128).</summary>
    public static class Random
    {
        /// <summary>The generator's full state, to save and restore around seeded runs.</summary>
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        static State current = Seeded(Environment.TickCount ^ (int)DateTime.Now.Ticks);

        public static State state
        {
            get => current;
            set => current = value;
        }

        /// <summary>Reseeds the generator so the same seed repeats the same sequence.</summary>
        public static void InitState(int seed) => current = Seeded(seed);

        static State Seeded(int seed)
        {
            uint Mix(uint v) => v * 1812433253u + 1u;
            var st = new State { s0 = (uint)seed };
            st.s1 = Mix(st.s0);
            st.s2 = Mix(st.s1);
            st.s3 = Mix(st.s2);
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0) st.s3 = 1u;
            return st;
        }

        static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        /// <summary>A float in 0..1, both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;

        /// <summary>A float in min..max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in min..max-1 (min when max is not above min).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + (long)(Next() % (ulong)((long)maxExclusive - minInclusive)));
        }

        /// <summary>A point in the unit ball, uniformly spread.</summary>
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(value);

        /// <summary>A point in the unit disc, uniformly spread.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }

        /// <summary>A random unit direction.</summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f, angle = value * 2f * Mathf.PI, r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r, z);
            }
        }

        /// <summary>A uniformly random rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }
    }
}
