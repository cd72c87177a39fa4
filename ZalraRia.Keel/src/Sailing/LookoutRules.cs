using System;

namespace ZalraRia.Keel.Sailing
{
    public static class LookoutRules
    {
        public const float RingStartRadius = 3f;
        public const float RingSeconds = 2f;

        // Living, visible enemies inside the radius; players and bosses never count.
        public static bool IsTarget(bool isPlayer, bool isDead, bool isBoss, bool hideHud, bool isEnemy, float dx, float dz, float radius)
        {
            if (isPlayer || isDead || isBoss || hideHud || !isEnemy) return false;
            return dx * dx + dz * dz <= radius * radius;
        }

        // The ring grows from its start radius to the full radius, easing out as t goes 0 to 1.
        public static float RingRadius(float t, float radius)
        {
            var outer = Math.Max(RingStartRadius, radius);
            var progress = Math.Min(1f, Math.Max(0f, float.IsNaN(t) ? 0f : t));
            var eased = 1f - (1f - progress) * (1f - progress);
            return RingStartRadius + (outer - RingStartRadius) * eased;
        }
    }
}
