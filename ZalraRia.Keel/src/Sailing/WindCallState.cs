/*
 * Pure helpers for a called wind. Until and Blows decide how long it lasts and whether it counts.
 * Retarget decides whether a changing wind must be steered toward it, Announce and KeyOf pick the
 * message key, and Compass names its direction from Points.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Keel.Sailing
{
    public static class WindCallState
    {
        // Squared length a called wind must exceed to count.
        private const float MinimumSquared = 0.5f;

        /// <summary>
        /// Ticks are 100-nanosecond units, 10,000,000 per second. A negative duration yields
        /// nowTicks itself, which Blows treats as already over.
        /// </summary>
        public static long Until(long nowTicks, float seconds) =>
            nowTicks + (long)(Math.Max(0f, seconds) * 1e7f);

        public static bool Blows(long untilTicks, long nowTicks, float x, float z) =>
            untilTicks > nowTicks && x * x + z * z > MinimumSquared;

        // True when the wind is changing and its target is not already the called direction.
        public static bool Retarget(bool changing, float targetX, float targetZ, float calledX, float calledZ)
        {
            if (!changing || calledX * calledX + calledZ * calledZ <= MinimumSquared) return false;
            var target = Math.Sqrt(targetX * targetX + targetZ * targetZ);
            var called = Math.Sqrt(calledX * calledX + calledZ * calledZ);
            if (target < 1e-6) return true;
            // A cosine below 0.999 means the target points more than about 2.6 degrees away from
            // the called direction.
            return (targetX * calledX + targetZ * calledZ) / (target * called) < 0.999;
        }

        public static WindAnnouncement Announce(long caller, long local, bool callerAboard)
        {
            if (caller == local) return WindAnnouncement.Self;
            if (!callerAboard) return WindAnnouncement.Everyone;
            return WindAnnouncement.ByName;
        }

        public static string KeyOf(WindAnnouncement announcement)
        {
            switch (announcement)
            {
                case WindAnnouncement.Self: return "wind_called_self";
                case WindAnnouncement.ByName: return "wind_called_by";
                default: return "wind_called";
            }
        }

        // The nearest of eight compass points; +z is north, +x is east.
        public static string Compass(float x, float z)
        {
            var degrees = Math.Atan2(x, z) * 180d / Math.PI;
            degrees -= Math.Floor(degrees / 360d) * 360d;
            // Atan2(x, z) measures clockwise from north, and the floor step maps it into [0, 360).
            // For 350 degrees the index rounds to 8, which the modulo wraps back to north; x = 1,
            // z = 1 gives 45 and north-east.
            return points[(int)Math.Round(degrees / 45d) % points.Length];
        }

        private static readonly string[] points =
            { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        public static IReadOnlyList<string> Points { get; } = Array.AsReadOnly(points);
    }
}
