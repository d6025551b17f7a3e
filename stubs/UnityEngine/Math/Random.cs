// Stand-in for the Unity engine's Random (own code, written from the plug-in's callers; seedable xorshift128).
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }
        static State st;
        internal const int DefaultSeed = 12345;
        /// <summary>
        /// Seeds with the fixed DefaultSeed, so every run yields the same sequence until InitState
        /// is called, unlike Unity, which does not start from a fixed seed.
        /// </summary>
        static Random() { InitState(DefaultSeed); }
        public static void InitState(int seed)
        {
            uint s = (uint)seed;
            st.s0 = s; st.s1 = s * 1812433253u + 1u; st.s2 = st.s1 * 1812433253u + 1u; st.s3 = st.s2 * 1812433253u + 1u;
            for (int i = 0; i < 8; i++) Next();
        }
        static uint Next()
        {
            uint t = st.s0 ^ (st.s0 << 11);
            st.s0 = st.s1; st.s1 = st.s2; st.s2 = st.s3;
            st.s3 = st.s3 ^ (st.s3 >> 19) ^ t ^ (t >> 8);
            return st.s3;
        }
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
            if (minInclusive > maxExclusive) return (int)(minInclusive - (long)(Next() % (uint)((long)minInclusive - maxExclusive)));
            return minInclusive;
        }
        public static Vector2 insideUnitCircle
        {
            get { float a = value * 2f * Mathf.PI, r = (float)Math.Sqrt(value); return new Vector2((float)Math.Cos(a) * r, (float)Math.Sin(a) * r); }
        }
        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), a = value * 2f * Mathf.PI, r = (float)Math.Sqrt(1f - z * z); return new Vector3((float)Math.Cos(a) * r, (float)Math.Sin(a) * r, z); }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);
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
