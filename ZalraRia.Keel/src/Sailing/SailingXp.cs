/*
 * Converts distance sailed into experience. Step lets Advance count time, and once per Interval it
 * has Measure compare the ship's flat x/z position with the one stored the last time and pay per
 * kilometre by HelmRole. The last ship and position persist between calls, so each instance keeps
 * its own track.
 */
using System;

namespace ZalraRia.Keel.Sailing
{
    // Experience for distance sailed, measured once per interval on the same ship.
    public sealed class SailingXp
    {
        public const float Interval = 1f;
        // A longer jump in one interval is a teleport or a new ship, not sailing.
        public const float MaxStep = 60f;

        private float timer;
        private object lastShip;
        private double lastX;
        private double lastZ;

        public float Step(float dt, object ship, double x, double z, HelmRole role, bool active, float helmExperiencePerKilometre, float crewSharePercent) =>
            !Advance(dt) ? 0f : Measure(ship, x, z, role, active, helmExperiencePerKilometre, crewSharePercent);

        public bool Advance(float dt)
        {
            timer += float.IsNaN(dt) ? 0f : Math.Max(0f, dt);
            if (timer < Interval) return false;
            // Resetting to 0 instead of subtracting Interval drops any overshoot, so a long frame
            // earns at most one measurement.
            timer = 0f;
            return true;
        }

        public float Measure(object ship, double x, double z, HelmRole role, bool active, float helmExperiencePerKilometre, float crewSharePercent)
        {
            var moved = ship != null && ship == lastShip ? Flat(x - lastX, z - lastZ) : 0d;
            // The position is stored even when nothing is paid, so after an inactive or rejected
            // interval the next one measures from here. A different or null ship gives 0 moved.
            lastShip = ship;
            lastX = ship != null ? x : 0d;
            lastZ = ship != null ? z : 0d;
            if (!active || moved <= 0d || moved > MaxStep) return 0f;
            var perKilometre = Math.Max(0f, helmExperiencePerKilometre) * Share(role, crewSharePercent);
            if (!(perKilometre > 0f)) return 0f;
            // Example: 12 m as Crew at 40 percent with 50 per kilometre gives 12 / 1000 × 20 =
            // 0.24.
            return (float)(moved / 1000d * perKilometre);
        }

        // The helmsman earns in full, the crew its clamped percentage, anyone else nothing.
        public static float Share(HelmRole role, float crewSharePercent)
        {
            switch (role)
            {
                case HelmRole.Helmsman:
                    return 1f;
                case HelmRole.Crew:
                    return float.IsNaN(crewSharePercent) ? 0f : Math.Min(1f, Math.Max(0f, crewSharePercent / 100f));
                default:
                    return 0f;
            }
        }

        private static double Flat(double dx, double dz) => Math.Sqrt(dx * dx + dz * dz);
    }
}
