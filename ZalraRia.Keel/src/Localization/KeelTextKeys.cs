/*
 * Holds Keel's translation keys in three forms: constants for code that names a key directly,
 * builders that compose compass and speed-unit keys, and the `All` catalogue, which pairs every
 * key with the count of format arguments it takes. Each form is written as its own string literal,
 * and other code also writes some keys as literals (the step-aside, panel and ability keys), so a
 * renamed key must change in all of those places at once or they stop matching.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Keel.Config;

namespace ZalraRia.Keel.Localization
{
    /// <summary>
    /// The Keel translation catalogue: every key a Keel module translates, with the number of
    /// format arguments it takes. `All` is the full inventory.
    /// </summary>
    public static class KeelTextKeys
    {
        // Shared vocabulary.
        public const string OffNoCrucible = "off_no_crucible";
        public const string OffNoKeel = "off_no_keel";
        public const string ImportDone = "import_done";
        public const string RecipeInvalid = "recipe_invalid";

        // Ship names.
        public const string RudderUse = "rudder_use";
        public const string StorageName = "storage_name";

        // Pen gate.
        public const string GateOpen = "gate_open";
        public const string GateClose = "gate_close";
        public const string GateRefusedMoving = "gate_refused_moving";

        // Active abilities.
        public const string AbilityWindCall = "ability_wind_call";
        public const string AbilityLookout = "ability_lookout";
        /// <summary>
        /// PanelModel.Ability returns the needs-level, cooldown and ready keys as literal text
        /// rather than through these constants, so the strings here must stay equal to those.
        /// </summary>
        public const string AbilityNeedsLevel = "ability_needs_level";
        public const string AbilityCooldown = "ability_cooldown";
        public const string AbilityReady = "ability_ready";
        public const string WindCalled = "wind_called";
        public const string WindCalledSelf = "wind_called_self";
        public const string WindCalledBy = "wind_called_by";
        public const string LookoutSent = "lookout_sent";

        // Info panel.
        public const string PanelSpeed = "panel_speed";
        public const string PanelSpeedFactor = "panel_speed_factor";
        public const string PanelRadius = "panel_radius";
        /// <summary>
        /// PanelModel.Lines takes the radius line's unit key from this constant and the speed
        /// line's unit key from Unit.
        /// </summary>
        public const string UnitMetres = "unit_meters";

        // Wind square.
        public const string SquareWind = "square_wind";
        public const string SquareWindText = "square_wind_text";

        /// <summary>The compass key for an eight-point heading; dashes become underscores.</summary>
        public static string Compass(string point)
        {
            // Checking here throws ArgumentNullException, with the parameter's name, before any
            // key is built.
            if (point is null)
            {
                throw new ArgumentNullException(nameof(point));
            }
            // Only dashes are rewritten: "north-east" becomes "compass_north_east", which matches
            // an entry in All. Any other text passes through as it is, so a point outside the
            // eight listed compass entries gives a key that All does not hold.
            return "compass_" + point.Replace('-', '_');
        }

        /// <summary>
        /// Gives one key for each of the three named units. Any other value, such as an integer
        /// cast to SpeedUnit, throws instead of falling back.
        /// </summary>
        public static string Unit(SpeedUnit unit) => unit switch
        {
            SpeedUnit.MetersPerSecond => "unit_meters_per_second",
            SpeedUnit.Knots => "unit_knots",
            SpeedUnit.KilometersPerHour => "unit_kilometers_per_hour",
            _ => throw new ArgumentException("Unknown unit.", nameof(unit)),
        };

        /// <summary>
        /// The step_aside keys at the top equal StepAsideNotice.KeyOf for Tuning, Sailing and
        /// Catalog, which lower-cases the module name. The number beside each key is how many
        /// format arguments its text takes; for example wind_called_by takes three and lookout_sent
        /// takes one.
        /// </summary>
        public static IReadOnlyList<TextKey> All { get; } = Array.AsReadOnly(new[]
        {
            // Shared vocabulary.
            new TextKey("step_aside_tuning", 1),
            new TextKey("step_aside_sailing", 1),
            new TextKey("step_aside_catalog", 1),
            new TextKey("off_no_crucible", 0),
            new TextKey("off_no_keel", 0),
            new TextKey("import_done", 2),
            new TextKey("recipe_invalid", 2),
            new TextKey("cheat_ashlands_immune_ships", 0),
            new TextKey("cheat_invulnerable_ships", 0),
            new TextKey("skill_sailing", 0),
            new TextKey("skill_sailing_description", 0),
            new TextKey("ship_fast_karve", 0),
            new TextKey("ship_fast_longship", 0),
            new TextKey("ship_knarr", 0),
            new TextKey("ship_busse", 0),
            new TextKey("ship_big_busse", 0),
            new TextKey("ship_small_byrding", 0),
            new TextKey("ship_byrding", 0),
            new TextKey("ship_greater_byrding", 0),
            new TextKey("ship_fast_karve_description", 0),
            new TextKey("ship_fast_longship_description", 0),
            new TextKey("ship_knarr_description", 0),
            new TextKey("ship_busse_description", 0),
            new TextKey("ship_big_busse_description", 0),
            new TextKey("ship_small_byrding_description", 0),
            new TextKey("ship_byrding_description", 0),
            new TextKey("ship_greater_byrding_description", 0),

            new TextKey("rudder_use", 1),
            new TextKey("storage_name", 1),

            new TextKey("gate_open", 0),
            new TextKey("gate_close", 0),
            new TextKey("gate_refused_moving", 0),

            new TextKey("ability_wind_call", 0),
            new TextKey("ability_lookout", 0),
            new TextKey("ability_needs_level", 2),
            new TextKey("ability_cooldown", 2),
            new TextKey("ability_ready", 0),
            new TextKey("wind_called", 2),
            new TextKey("wind_called_self", 2),
            new TextKey("wind_called_by", 3),
            new TextKey("lookout_sent", 1),

            new TextKey("compass_north", 0),
            new TextKey("compass_north_east", 0),
            new TextKey("compass_east", 0),
            new TextKey("compass_south_east", 0),
            new TextKey("compass_south", 0),
            new TextKey("compass_south_west", 0),
            new TextKey("compass_west", 0),
            new TextKey("compass_north_west", 0),

            new TextKey("panel_speed", 0),
            new TextKey("panel_speed_factor", 0),
            new TextKey("panel_radius", 0),
            new TextKey("square_wind", 0),
            new TextKey("square_wind_text", 1),

            new TextKey("unit_meters_per_second", 0),
            new TextKey("unit_knots", 0),
            new TextKey("unit_kilometers_per_hour", 0),
            new TextKey("unit_meters", 0),
        });
    }
}
