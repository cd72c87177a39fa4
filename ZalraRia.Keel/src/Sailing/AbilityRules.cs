using System;

namespace ZalraRia.Keel.Sailing
{
    public static class AbilityRules
    {
        // An unlock level above the maximum level can never be reached.
        public static bool Unlockable(bool sailingActive, float unlockLevel) =>
            sailingActive && unlockLevel <= SailingRules.MaxLevel;

        public static bool Unlocked(bool sailingActive, float unlockLevel, float level) =>
            Unlockable(sailingActive, unlockLevel) && level >= unlockLevel;

        // Why an ability may not be used now; secondsLeft is set while cooling down.
        public static AbilityRefusal Refuse(float level, float unlockLevel, AbilityCooldown cooldown, float now, out int secondsLeft)
        {
            if (cooldown == null) throw new ArgumentNullException(nameof(cooldown));
            secondsLeft = 0;
            if (level < unlockLevel) return AbilityRefusal.NeedsLevel;
            var left = cooldown.Left(now);
            if (left <= 0f) return AbilityRefusal.None;
            secondsLeft = (int)Math.Ceiling(left);
            return AbilityRefusal.CoolingDown;
        }
    }

    public sealed class AbilityCooldown
    {
        private float readyAt;

        public float Left(float now) => Math.Max(0f, readyAt - now);

        // A NaN or negative duration starts no cooldown.
        public void Start(float now, float seconds) => readyAt = now + Math.Max(0f, float.IsNaN(seconds) ? 0f : seconds);
    }
}
