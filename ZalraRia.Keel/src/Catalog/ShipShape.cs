using System;

namespace ZalraRia.Keel.Catalog
{
    /// <summary>
    /// A ship's own dimensions, and the offsets measured relative to them.
    /// </summary>
    /// <remarks>
    /// The steering and sail offsets are measured in the ship's own coordinates, so they
    /// only describe the same point while the ship is the size they were measured on.
    /// </remarks>
    public static class ShipShape
    {
        /// <summary>
        /// The smallest factor any dimension is clamped to.
        /// </summary>
        public const float Minimum = 0.5f;

        /// <summary>
        /// The largest factor any dimension is clamped to.
        /// </summary>
        public const float Maximum = 2f;

        /// <summary>
        /// The local scale of a ship's root object: width and length across and along,
        /// each times the overall scale, and the scale alone upward.
        /// </summary>
        public static (float x, float y, float z) LocalScale(float width, float length, float scale)
        {
            var w = Clamp(width);
            var l = Clamp(length);
            var s = Clamp(scale);
            return (w * s, s, l * s);
        }

        /// <summary>
        /// Each offset moved with the ship it was measured on, at its own scale.
        /// </summary>
        /// <remarks>
        /// The steering offset moves with the ship's length, the sail and waterline offsets
        /// with its height.
        /// </remarks>
        public static (float steer, float sail, float water) Offsets(float steerForceOffset, float sailForceOffset,
                                                                     float waterLevelOffset,
                                                                     float width, float length, float scale)
        {
            var l = LocalScale(width, length, scale);
            return (steerForceOffset * l.z, sailForceOffset * l.y, waterLevelOffset * l.y);
        }

        static float Clamp(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // Not a number: the ship keeps its own size.
                return 1f;
            }

            return Math.Min(Maximum, Math.Max(Minimum, value));
        }
    }
}
