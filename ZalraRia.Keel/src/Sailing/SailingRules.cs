using System;

namespace ZalraRia.Keel.Sailing
{
    // The sailing category, pure rules. Zero and negative levels are unlearned.
    // Hosts multiply by whatever these return.
    public static class SailingRules
    {
        public const float MaxLevel = 100f;

        // percentAt100 / 100 times the level's fraction of 100, that fraction clamped to
        // [0, 1]; above 100 changes nothing. A NaN input gives 0.
        public static float Share(float percentAt100, float level)
        {
            if (float.IsNaN(level) || float.IsNaN(percentAt100)) return 0f;
            var p = Math.Max(0f, percentAt100);
            var fraction = Math.Min(1f, Math.Max(0f, level / MaxLevel));
            return p / MaxLevel * fraction;
        }

        // 1 when inactive, else 1 plus the builder level's share of shipHealthAt100.
        public static float ShipwrightFactor(bool active, float shipHealthAt100, float builderLevel) =>
            !active ? 1f : 1f + Share(shipHealthAt100, builderLevel);

        // 1 unless active with a helmsman, else 1 plus the helmsman level's share of shipSpeedAt100.
        public static float HelmSpeedFactor(bool active, bool hasHelmsman, float shipSpeedAt100, float helmsmanLevel) =>
            !active || !hasHelmsman ? 1f : 1f + Share(shipSpeedAt100, helmsmanLevel);

        // The owner's force factor: the speed factor squared, only when it is above 1.
        public static float HelmForceFactor(bool isOwner, float speedFactor) =>
            !isOwner || !(speedFactor > 1f) ? 1f : speedFactor * speedFactor;

        // 1 unless active and aboard, else 1 plus the level's share of explorationRadiusAt100.
        public static float RadiusFactor(bool active, bool aboard, float explorationRadiusAt100, float level) =>
            !active || !aboard ? 1f : 1f + Share(explorationRadiusAt100, level);
    }
}
