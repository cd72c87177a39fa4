/*
 * Describes every tunable ship value. ShipFieldSpec holds a field's default and range as functions
 * of a ship's vanilla readings, so one spec serves ships of any size, and Normalize turns raw
 * input into an accepted value. ShipFields builds the table through Absolute, which has fixed
 * bounds, and Relative, whose bounds scale from the vanilla value. It then offers the specs as a
 * list, by field, per ship through For, and as the Prefab.Field keys of the pending-value line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Tuning
{
    // One tunable ship value: its default and its range, each read from a ship's defaults.
    public sealed class ShipFieldSpec
    {
        /// <summary>
        /// Each function is called with the defaults passed at the moment of asking, so changed
        /// readings show up without rebuilding the spec.
        /// </summary>
        private readonly Func<ShipDefaults, float> defaultFor;
        private readonly Func<ShipDefaults, float> minFor;
        private readonly Func<ShipDefaults, float> maxFor;

        internal ShipFieldSpec(ShipField field, bool toggle, string description,
            Func<ShipDefaults, float> defaultFor, Func<ShipDefaults, float> minFor, Func<ShipDefaults, float> maxFor)
        {
            Field = field;
            IsToggle = toggle;
            Description = description;
            this.defaultFor = defaultFor;
            this.minFor = minFor;
            this.maxFor = maxFor;
        }

        public ShipField Field { get; }
        /// <summary>
        /// The enum name is both the settings key and the only spelling PendingShipValues.Load
        /// accepts after the last dot.
        /// </summary>
        public string Key => Field.ToString();
        public bool IsToggle { get; }
        public string Description { get; }

        public float DefaultFor(ShipDefaults defaults) => defaultFor(defaults ?? throw new ArgumentNullException(nameof(defaults)));
        public float MinimumFor(ShipDefaults defaults) => minFor(defaults ?? throw new ArgumentNullException(nameof(defaults)));
        public float MaximumFor(ShipDefaults defaults) => maxFor(defaults ?? throw new ArgumentNullException(nameof(defaults)));

        // A value that is not a finite number falls back to the default; anything else is
        // clamped to the range.
        public float Normalize(ShipDefaults defaults, float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return DefaultFor(defaults);
            // Example: PaddleForce with a vanilla value of 2 has the range 0 to 20, so 30 becomes
            // 20 and -1 becomes 0.
            return Math.Min(MaximumFor(defaults), Math.Max(MinimumFor(defaults), value));
        }
    }

    public static class ShipFields
    {
        public const string Section = "Ships";
        // A relative value ranges from 0 to this many times the ship's vanilla value.
        public const float RelativeRange = 10f;

        /// <summary>
        /// Get indexes this array by the field's numeric value, so the entries must stay in the
        /// order of the ShipField values with none skipped.
        /// </summary>
        private static readonly ShipFieldSpec[] all =
        {
            Absolute(ShipField.Health, d => d.Health, 1f, 100000f,
                "Hull points of this ship."),
            Relative(ShipField.SailForce, d => d.SailForce,
                "Thrust from the sail: top speed under sail, scaled by wind and sail size."),
            Absolute(ShipField.SailForceOffset, d => d.SailForceOffset, -5f, 10f,
                "Height in meters above the center of mass where the sail pushes. Lower heels less and capsizes less at high sail force."),
            Relative(ShipField.PaddleForce, d => d.PaddleForce,
                "Force at the oars, forward and backward."),
            Relative(ShipField.RudderSpeed, d => d.RudderSpeed,
                "How fast the rudder swings to full lock while steering."),
            Relative(ShipField.TurnForceSailing, d => d.TurnForceSailing,
                "Turning force under sail; grows with forward speed."),
            Relative(ShipField.TurnForcePaddling, d => d.TurnForcePaddling,
                "Turning force at the oars."),
            Relative(ShipField.ForwardDrag, d => d.ForwardDrag,
                "Forward water drag. Lower is faster and coasts longer; it caps the top speed."),
            Relative(ShipField.SidewaysDrag, d => d.SidewaysDrag,
                "Sideways water drag. Lower lets the ship slide in a crosswind. Tune with care."),
            Relative(ShipField.AngularDamping, d => d.AngularDamping,
                "Resistance to rolling and pitching. Higher is a steadier deck; too high and the ship stops turning."),
            Absolute(ShipField.WaterImpactDamage, d => d.WaterImpactDamage, 0f, 1000f,
                "Damage from slamming into rough seas with players aboard. 0 turns it off."),
            Absolute(ShipField.UpsideDownDamage, d => d.UpsideDownDamage, 0f, 1000f,
                "Damage per second while capsized. 0 turns it off."),
            new ShipFieldSpec(ShipField.WeatherWear, true,
                "On: the ship loses health in rain and with its hull under water, down to " +
                "half health. Off by default.",
                d => 0f, d => 0f, d => 1f),
            Absolute(ShipField.DamageTaken, d => 1f, 0f, 10f,
                "Factor on every hit this ship takes. 1 is vanilla, 0 means no damage."),
            Absolute(ShipField.BuildCost, d => 1f, 0.1f, 10f,
                "Factor on the materials this ship costs. Each material is rounded and at least 1."),
        };

        public static IReadOnlyList<ShipFieldSpec> All { get; } = Array.AsReadOnly(all);

        public static ShipFieldSpec Get(ShipField field) => all[(int)field];

        // BuildCost is offered only for ships whose build costs were read.
        public static IEnumerable<ShipFieldSpec> For(ShipDefaults defaults)
        {
            if (defaults == null) throw new ArgumentNullException(nameof(defaults));
            // Every other field is offered for every ship; without read costs there are no
            // material amounts for BuildCost to scale.
            return all.Where(f => f.Field != ShipField.BuildCost || defaults.BuildCosts != null);
        }

        public static string Key(string prefab, ShipField field)
        {
            // The prefab must be non-blank and already trimmed to match what Load reads back after
            // trimming the key. A prefab containing dots still round-trips, because Load splits at
            // the last dot and an enum name cannot contain one.
            if (string.IsNullOrWhiteSpace(prefab) || prefab.Trim() != prefab)
                throw new ArgumentException("Expected a trimmed prefab name.", nameof(prefab));
            return prefab + "." + field;
        }

        /// <summary>
        /// The lambdas capture min and max, so these bounds are the same for every ship.
        /// </summary>
        private static ShipFieldSpec Absolute(
            ShipField field, Func<ShipDefaults, float> value, float min, float max, string description)
            => new ShipFieldSpec(field, false, description, value,
                d => min, d => max);

        /// <summary>
        /// The upper bound is ten times the vanilla value when that value is positive and 1
        /// otherwise, so a ship reading 0 can still be tuned from 0 to 1. The range note is
        /// appended to the description.
        /// </summary>
        private static ShipFieldSpec Relative(
            ShipField field, Func<ShipDefaults, float> value, string description)
            => new ShipFieldSpec(field, false, description + " Range 0 to 10 times this ship's vanilla value.",
                value, d => 0f, d => value(d) > 0f ? value(d) * RelativeRange : 1f);
    }
}
