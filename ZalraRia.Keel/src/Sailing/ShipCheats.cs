using System;

namespace ZalraRia.Keel.Sailing
{
    /// <summary>The Tailwind and Fast Sailing cheats, pure rules.</summary>
    public static class ShipCheats
    {
        // Squared horizontal length a heading must exceed to point anywhere.
        private const float MinimumSquared = 1e-6f;

        public static bool HasTailwind(float x, float z) => x * x + z * z > MinimumSquared;

        /// <summary>The unit heading: the wind blows the way the ship points.</summary>
        public static (float x, float z) Tailwind(float x, float z)
        {
            var length = (float)Math.Sqrt(x * x + z * z);
            return (x / length, z / length);
        }

        /// <summary>Speed goes with the square root of force, so four times the force is twice the top speed.</summary>
        public static float SailForceFactor(bool fast) => fast ? 4f : 1f;
    }
}
