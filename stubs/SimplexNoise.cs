// Stand-in for the SimplexNoise library: one-dimensional simplex noise.
using System;
using System.Linq;

namespace SimplexNoise
{
    public static class Noise
    {
        private static readonly byte[] perm = Shuffled();

        /// <summary>Smooth noise in about -1..1; the same x always gives the same value.</summary>
        public static float Generate(float x)
        {
            int i0 = (int)MathF.Floor(x);
            float x0 = x - i0, x1 = x0 - 1f;
            float t0 = 1f - x0 * x0, t1 = 1f - x1 * x1;
            t0 *= t0;
            t1 *= t1;
            return 0.395f * (t0 * t0 * Grad(perm[i0 & 255], x0) + t1 * t1 * Grad(perm[(i0 + 1) & 255], x1));
        }

        private static float Grad(int hash, float x)
        {
            float grad = 1f + (hash & 7);
            return ((hash & 8) != 0 ? -grad : grad) * x;
        }

        private static byte[] Shuffled()
        {
            byte[] values = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            new Random(1).Shuffle(values);
            return values;
        }
    }
}
