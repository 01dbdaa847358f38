// Stand-in for UnityEngine.Random: the engine's seeded xorshift128 (as the plug-in's off-thread copy describes it).
namespace UnityEngine
{
    public static class Random
    {
        static uint x, y, z, w;

        static Random() => InitState(0);

        // Each state word follows from the one before by s * 1812433253 + 1.
        public static void InitState(int seed)
        {
            x = (uint)seed;
            y = x * 1812433253u + 1u;
            z = y * 1812433253u + 1u;
            w = z * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = x ^ (x << 11);
            x = y;
            y = z;
            z = w;
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }

        // Inclusive of both ends; the low 23 bits give the fraction.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = (Next() & 8388607u) * 1.192093e-07f;
            return minInclusive * t + (1f - t) * maxInclusive;
        }

        // maxExclusive is exclusive; an empty range gives min.
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive)) : minInclusive;
    }
}
