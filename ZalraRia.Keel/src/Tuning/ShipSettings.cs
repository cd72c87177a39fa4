/*
 * Carries ship tuning from stored values to the values applied. ShipSettings is a mutable per-ship
 * record seeded from the vanilla readings. GlobalMultipliers holds the server factors, with NaN
 * and negative values turned to 0. ShipTuning.Compute combines the two into an immutable
 * EffectiveShip, and BuildAmounts scales a ship's material counts by the effective BuildCost.
 */
using System;

namespace ZalraRia.Keel.Tuning
{
    // One ship's tuned values; DamageTaken and BuildCost are factors.
    public sealed class ShipSettings
    {
        public float Health, SailForce, SailForceOffset, PaddleForce, RudderSpeed;
        public float TurnForceSailing, TurnForcePaddling, ForwardDrag, SidewaysDrag, AngularDamping;
        public float WaterImpactDamage, UpsideDownDamage;
        /// <summary>
        /// These two are factors rather than readings, so they start at 1 instead of being copied
        /// from ShipDefaults.
        /// </summary>
        public float DamageTaken = 1f, BuildCost = 1f;
        public bool WeatherWear, AshlandsReady;

        /// <summary>
        /// Vanilla differs from FromDefaults only in also taking the ship's own WeatherWear
        /// reading; FromDefaults leaves it false.
        /// </summary>
        public static ShipSettings Vanilla(ShipDefaults d)
        {
            var s = FromDefaults(d);
            s.WeatherWear = d.WeatherWear;
            return s;
        }

        // Copies every reading but WeatherWear; DamageTaken and BuildCost keep their factor of 1.
        public static ShipSettings FromDefaults(ShipDefaults d)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            return new ShipSettings
            {
                Health = d.Health, SailForce = d.SailForce, SailForceOffset = d.SailForceOffset,
                PaddleForce = d.PaddleForce, RudderSpeed = d.RudderSpeed,
                TurnForceSailing = d.TurnForceSailing, TurnForcePaddling = d.TurnForcePaddling,
                ForwardDrag = d.ForwardDrag, SidewaysDrag = d.SidewaysDrag,
                AngularDamping = d.AngularDamping,
                WaterImpactDamage = d.WaterImpactDamage, UpsideDownDamage = d.UpsideDownDamage,
                AshlandsReady = d.AshlandsReady,
            };
        }
    }

    // The server's global factors, one per group. Vanilla is all 1.
    public readonly struct GlobalMultipliers
    {
        /// <summary>
        /// A default-constructed instance skips this constructor and has every factor 0, which
        /// would zero the scaled values in EffectiveShip; Vanilla gives neutral factors of 1.
        /// </summary>
        public GlobalMultipliers(float health, float sailForce, float paddleForce,
            float turning, float damageTaken, float buildCost)
        {
            // Positive lets infinity through; only NaN and values below 0 are replaced.
            Health = Positive(health);
            SailForce = Positive(sailForce);
            PaddleForce = Positive(paddleForce);
            Turning = Positive(turning);
            DamageTaken = Positive(damageTaken);
            BuildCost = Positive(buildCost);
        }

        public static GlobalMultipliers Vanilla => new GlobalMultipliers(1f, 1f, 1f, 1f, 1f, 1f);

        public static GlobalMultipliers From(float health, float sailForce, float paddleForce,
            float turning, float damageTaken, float buildCost)
            => new GlobalMultipliers(health, sailForce, paddleForce, turning, damageTaken, buildCost);

        public float Health { get; }
        public float SailForce { get; }
        public float PaddleForce { get; }
        public float Turning { get; }
        public float DamageTaken { get; }
        public float BuildCost { get; }

        // NaN and negative values become 0.
        internal static float Positive(float value) => float.IsNaN(value) || value < 0 ? 0f : value;
    }

    // The values a ship ends up with: its settings times the global factors.
    public readonly struct EffectiveShip
    {
        public EffectiveShip(ShipSettings s, GlobalMultipliers m, bool invulnerable, bool ashlandsImmune)
        {
            // Only health, sail force, paddle force, both turn forces, damage taken and build cost
            // get a global factor; the rest are just kept at 0 or above.
            Health = GlobalMultipliers.Positive(s.Health) * m.Health;
            SailForce = GlobalMultipliers.Positive(s.SailForce) * m.SailForce;
            // The offset is copied unchanged, since its range runs down to -5 and a negative
            // height is valid.
            SailForceOffset = s.SailForceOffset;
            PaddleForce = GlobalMultipliers.Positive(s.PaddleForce) * m.PaddleForce;
            RudderSpeed = GlobalMultipliers.Positive(s.RudderSpeed);
            // One turn factor for both gears: the global turn slider moves the pair and the
            // ship factors between them stay as built, so a shipwright's paddling/sailing
            // ratio survives the global.
            TurnForceSailing = GlobalMultipliers.Positive(s.TurnForceSailing) * m.Turning;
            TurnForcePaddling = GlobalMultipliers.Positive(s.TurnForcePaddling) * m.Turning;
            ForwardDrag = GlobalMultipliers.Positive(s.ForwardDrag);
            SidewaysDrag = GlobalMultipliers.Positive(s.SidewaysDrag);
            AngularDamping = GlobalMultipliers.Positive(s.AngularDamping);
            WaterImpactDamage = GlobalMultipliers.Positive(s.WaterImpactDamage);
            UpsideDownDamage = GlobalMultipliers.Positive(s.UpsideDownDamage);
            // Example: a ship factor of 0.5 with a global of 2 gives 1, the vanilla damage, while
            // a 0 on either side makes TakesNoDamage true.
            DamageTaken = GlobalMultipliers.Positive(s.DamageTaken) * m.DamageTaken;
            BuildCost = GlobalMultipliers.Positive(s.BuildCost) * m.BuildCost;
            WeatherWear = s.WeatherWear;
            // Either the ship's own setting or the caller's immunity flag is enough.
            AshlandsReady = s.AshlandsReady || ashlandsImmune;
            Invulnerable = invulnerable;
        }

        public float Health { get; }
        public float SailForce { get; }
        public float SailForceOffset { get; }
        public float PaddleForce { get; }
        public float RudderSpeed { get; }
        public float TurnForceSailing { get; }
        public float TurnForcePaddling { get; }
        public float ForwardDrag { get; }
        public float SidewaysDrag { get; }
        public float AngularDamping { get; }
        public float WaterImpactDamage { get; }
        public float UpsideDownDamage { get; }
        public float DamageTaken { get; }
        public float BuildCost { get; }
        public bool WeatherWear { get; }
        public bool AshlandsReady { get; }
        public bool Invulnerable { get; }
        // True when the ship is invulnerable or its damage factor is 0 or less.
        public bool TakesNoDamage => Invulnerable || DamageTaken <= 0f;
    }

    public static class ShipTuning
    {
        public static EffectiveShip Compute(ShipSettings settings, GlobalMultipliers multipliers,
            bool invulnerable, bool ashlandsImmune)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            return new EffectiveShip(settings, multipliers, invulnerable, ashlandsImmune);
        }

        // Each amount is scaled, rounded and at least 1.
        public static int[] BuildAmounts(int[] originals, float effectiveCost)
        {
            // A null list, as for ships whose build costs were not read, passes through as null.
            if (originals == null) return null;
            var amounts = new int[originals.Length];
            // Math.Round rounds halves to even: 5 × 0.5 = 2.5 gives 2 and 3 × 0.5 = 1.5 gives 2,
            // while 1 × 0.1 rounds to 0 and is lifted to 1.
            for (var i = 0; i < amounts.Length; i++)
                amounts[i] = Math.Max(1, (int)Math.Round(originals[i] * effectiveCost));
            return amounts;
        }
    }
}
