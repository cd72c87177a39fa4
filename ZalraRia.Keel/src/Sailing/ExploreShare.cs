/*
 * Turns the sailing skill into an exploration radius. Factor wraps SailingRules.RadiusFactor so
 * callers always get a multiplier from 1 to MaximumFactor. ExploresThisFrame tells whether an
 * accumulating timer passes its interval this frame. PanelRadius picks the radius to display,
 * preferring a known current radius over the game radius scaled by that factor.
 */
using System;

namespace ZalraRia.Keel.Sailing
{
    public static class ExploreShare
    {
        public const float MaximumFactor = 16f;
        public const float GameRadius = 100f;

        // The radius factor, 1 for any value that is not a usable positive number.
        public static float Factor(bool active, bool aboard, float explorationRadiusAt100, float level)
        {
            if (float.IsInfinity(explorationRadiusAt100)) return 1f;
            var factor = SailingRules.RadiusFactor(active, aboard, explorationRadiusAt100, level);
            if (float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f) return 1f;
            // Example: 50 percent at level 200 clamps the level fraction to 1 and gives 1.5, while
            // any result above 16 is capped at 16.
            return Math.Min(MaximumFactor, factor);
        }

        /// <summary>
        /// The comparison is strictly greater, so 0.5 + 0.5 against an interval of 1 is still
        /// false.
        /// </summary>
        public static bool ExploresThisFrame(float timer, float deltaTime, float interval) =>
            timer + deltaTime > interval;

        public static float PanelRadius(bool hasCurrent, float current, float vanillaRadius, float factor)
        {
            if (hasCurrent) return Math.Max(0f, current);
            var radius = float.IsNaN(vanillaRadius) || float.IsInfinity(vanillaRadius) ? GameRadius : vanillaRadius;
            var scale = float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f ? 1f : factor;
            return Math.Max(0f, radius * scale);
        }
    }
}
