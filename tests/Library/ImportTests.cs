/*
 * Tests for SourceImport, which reads another configuration file's INI-style text and turns it
 * into an ImportPlan: Keel setting values, per-ship field values and notes tagged by kind. The
 * file also tests the tuning maths that applies settings and global factors to a hull, the
 * ShipFields table, and the one-line encoding of pending ship values. Imported ship values may be
 * ratios against the base hull, and Resolve turns them into absolute numbers. PendingShipValues
 * loads values into a ShipRegistry, which hands each prefab's values out once.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Conversion;
using ZalraRia.Keel.Tuning;

namespace Keel.Tests.Library
{
    public class SourceImportTests
    {
        /// <summary>
        /// Single fails if a setting appears more than once in the plan, so this helper also proves
        /// that repeated keys yield one value.
        /// </summary>
        static object Value(ImportPlan plan, KeelSetting setting) => plan.Values.Single(v => v.SettingId == setting.Id).Value;

        /// <summary>
        /// Notes of one kind, as "Source: Text", in plan order.
        /// </summary>
        static string[] Notes(ImportPlan plan, ImportNoteKind kind) =>
            plan.Notes.Where(n => n.Kind == kind).Select(n => n.Source + ": " + n.Text).ToArray();

        [Fact]
        public void ShipConfigGivesMultipliersShipValuesAndCheatLists()
        {
            var plan = SourceImport.Plan(ImportSource.ShipConfig, string.Join("\n",
                "# a comment", "[Multipliers]", "Health Multiplier = 2", "Sail Force Multiplier = 50",
                "Paddle Force Multiplier = abc", "Health Multiplier = 3", "[Display]", "Ship Panel = FALSE", "Other = 1",
                "[Ship]", "Karve.SailForce = 123.5", "Karve.WeatherWear = true", "Karve.Bogus = 1", "Karve.1 = 2",
                "Karve.Health = lots", "NoDot = 1", "Karve.AshlandsOceanDamage = false", "Raft.AshlandsOceanDamage = true",
                "VikingShip_Ashlands.AshlandsOceanDamage = false", "VikingShip.Invulnerable = true",
                "Karve.Invulnerable = true", "Karve.Invulnerable = maybe", "Karve.SailForce = 200"));

            Assert.Equal(ImportSource.ShipConfig, plan.Source);
            // For the repeated Health Multiplier, the first value 2 is kept and the later 3 is
            // dropped. A Sail Force of 50 clamps to 10 with a Clamped note. The unreadable Paddle
            // Force falls back to the default 1 with a Fallback note.
            Assert.Equal(2f, Value(plan, KeelSettings.Multipliers.Health));
            Assert.Equal(10f, Value(plan, KeelSettings.Multipliers.SailForce));
            Assert.Equal(1f, Value(plan, KeelSettings.Multipliers.PaddleForce));
            Assert.Equal(false, Value(plan, KeelSettings.Display.ShipPanel));
            // AshlandsOceanDamage = false turns the Ashlands cheat on for that ship. Raft = true
            // adds nothing, and the separate Ashlands VikingShip prefab is skipped. Invulnerable =
            // true collects ships in first-seen order without repeats.
            Assert.Equal(true, Value(plan, KeelSettings.Cheats.AshlandsImmuneShips));
            Assert.Equal("Karve", Value(plan, KeelSettings.Cheats.AshlandsImmuneList));
            Assert.Equal(true, Value(plan, KeelSettings.Cheats.InvulnerableShips));
            Assert.Equal("VikingShip, Karve", Value(plan, KeelSettings.Cheats.InvulnerableList));
            // The eight values are the three multipliers, Ship Panel, and two settings for each
            // cheat.
            Assert.Equal(8, plan.Values.Count);

            // Cheat keys and unreadable values do not become ship values. The repeated
            // Karve.SailForce keeps the later 200 and appears after WeatherWear, unlike the
            // multiplier repeat above.
            Assert.Equal(new[] { "Karve.WeatherWear=true", "Karve.SailForce=200" },
                plan.ShipValues.Select(v => ShipFields.Key(v.Prefab, v.Field) + "=" + v.Text));
            Assert.All(plan.ShipValues, v => Assert.Equal(ShipImportUnit.Absolute, v.Unit));
            // An Absolute value resolves to itself whatever native value is passed, NaN included.
            Assert.Equal(200f, plan.ShipValues[1].Resolve(float.NaN));

            Assert.Equal(new[] { "Multipliers.Sail Force Multiplier: 50 clamped to 10" }, Notes(plan, ImportNoteKind.Clamped));
            Assert.Equal(new[]
            {
                "Multipliers.Paddle Force Multiplier: unreadable \"abc\"; Keel default 1",
                "Ship.Karve.Health: unreadable \"lots\"; not imported",
                "Ship.Karve.Invulnerable: unreadable \"maybe\"; not imported",
            }, Notes(plan, ImportNoteKind.Fallback));
            Assert.Equal(new[]
            {
                "Display.Other: not imported", "Ship.Karve.Bogus: unknown ship field", "Ship.Karve.1: unknown ship field",
                "Ship.NoDot: not Prefab.Field", "Ship.VikingShip_Ashlands.AshlandsOceanDamage: the game already spares this ship",
            }, Notes(plan, ImportNoteKind.Skipped));
            Assert.Equal(new[]
            {
                "Cheats.Ashlands Immune Ships: turned on for Karve (ShipConfig AshlandsOceanDamage = false)",
                "Cheats.Invulnerable Ships: turned on for VikingShip, Karve (ShipConfig Invulnerable = true)",
            }, Notes(plan, ImportNoteKind.Cheat));
            // Report holds one line per imported value, naming the target and the source key.
            Assert.Contains("Set Ships.Karve.SailForce = 200 (from Ship.Karve.SailForce)", plan.Report().Split('\n'));
            Assert.Equal("com.ShipConfig.cfg", SourceImport.FileName(ImportSource.ShipConfig));
        }

        [Fact]
        public void GrindstoneSkillsGivesSailingAbilitiesAndLeavesOtherSectionsAlone()
        {
            var plan = SourceImport.Plan(ImportSource.GrindstoneSkills, string.Join("\n",
                "[1 - Mining]", "Foo = 1", "Bar = 2", "[8 - Sailing]", "Sailing Enabled = false",
                "Ship Speed At 100 = 1000", "Helm Experience Per Kilometre = 55", "Sailing Enabled = true",
                "Unknown Key = 3", "[35 - Wind Call]", "Wind Call Key =  J ", "Wind Call Level = x", "[2 - Other]", "Baz = 1"));

            // Only the Sailing and Wind Call sections are read. Every other section gets one
            // OtherProduct note for the whole section, not one per key. Sailing Enabled keeps its
            // first value, false. The 1000 clamps to 200, and the key text is trimmed to "J".
            Assert.Equal(false, Value(plan, KeelSettings.Sailing.Enabled));
            Assert.Equal(200f, Value(plan, KeelSettings.Sailing.ShipSpeedAt100));
            Assert.Equal(55f, Value(plan, KeelSettings.Sailing.HelmExperiencePerKilometre));
            Assert.Equal("J", Value(plan, KeelSettings.WindCall.Key));
            Assert.Equal(25f, Value(plan, KeelSettings.WindCall.Level));
            // The five values are Enabled, the two sailing numbers, and Key and Level. The Level
            // falls back to its default 25.
            Assert.Equal(5, plan.Values.Count);
            Assert.Empty(plan.ShipValues);
            Assert.Equal(new[] { "1 - Mining: imported by another Cyribex product", "2 - Other: imported by another Cyribex product" },
                Notes(plan, ImportNoteKind.OtherProduct));
            Assert.Equal(new[] { "8 - Sailing.Unknown Key: not imported" }, Notes(plan, ImportNoteKind.Skipped));
            Assert.Equal(new[] { "8 - Sailing.Ship Speed At 100: 1000 clamped to 200" }, Notes(plan, ImportNoteKind.Clamped));
            Assert.Equal(new[] { "35 - Wind Call.Wind Call Level: unreadable \"x\"; Keel default 25" }, Notes(plan, ImportNoteKind.Fallback));
            Assert.Empty(Notes(plan, ImportNoteKind.Cheat));
        }

        [Fact]
        public void TheGreatestShipsGivesDisplayCatalogAndShipValuesWithTheirUnits()
        {
            var knarr = KeelSettings.Catalog(ZalraRia.Keel.Catalog.KeelShip.Knarr);
            var plan = SourceImport.Plan(ImportSource.TheGreatestShips, string.Join("\n",
                "[General]", "Sail Opacity = 1.5", "Name Vanilla Ships = false", "Sail Opacity = 0.5", "Other = x",
                "[Knarr]", "Recipe = Wood:10 ", "Hull Width = 3", "Sail Color = #ff0000", "Hull Stripes = 3",
                "Health = 1500", "Top Speed Multiplier = 1.5", "Rudder Speed = 2", "Rudder Speed = -1", "Mast Height = 3",
                "[Big Busse]", "Top Speed Multiplier = 0.8", "[Nope]", "X = 1"));

            // Sail Opacity keeps the later 0.5, yet the clamp note for the earlier 1.5 stays. The
            // recipe is trimmed, and the width clamps to 2. A lower-case "#" colour becomes
            // upper-case hex and is also reported as clamped.
            Assert.Equal(0.5f, Value(plan, KeelSettings.Display.SailOpacity));
            Assert.Equal(false, Value(plan, KeelSettings.Display.NameVanillaShips));
            Assert.Equal("Wood:10", Value(plan, knarr.Recipe));
            Assert.Equal(2f, Value(plan, knarr.Width));
            Assert.Equal("FF0000", Value(plan, knarr.SailColor));
            Assert.Equal(3, Value(plan, knarr.HullStripes));
            Assert.Equal(6, plan.Values.Count);

            // Health is absolute, Top Speed Multiplier becomes a speed ratio on SailForce, and
            // Rudder Speed becomes a rudder ratio. The rejected -1 leaves the earlier 2 in place.
            // The Big Busse section maps to the Keel_BigBusse prefab.
            Assert.Equal(new[]
            {
                ("Keel_Knarr", ShipField.Health, 1500f, ShipImportUnit.Absolute),
                ("Keel_Knarr", ShipField.SailForce, 1.5f, ShipImportUnit.BaseHullSpeedRatio),
                ("Keel_Knarr", ShipField.RudderSpeed, 2f, ShipImportUnit.BaseHullRudderRatio),
                ("Keel_BigBusse", ShipField.SailForce, 0.8f, ShipImportUnit.BaseHullSpeedRatio),
            }, plan.ShipValues.Select(v => (v.Prefab, v.Field, v.Value, v.Unit)));
            // A speed ratio squares the ratio before scaling the native value: 0.5 × 1.5² = 1.125.
            // A rudder ratio scales linearly: 0.8 × 2 = 1.6. A rudder ratio against a native value
            // of 0 throws instead of resolving.
            Assert.Equal(1500f, plan.ShipValues[0].Resolve(0f));
            Assert.Equal(0.5f * 1.5f * 1.5f, plan.ShipValues[1].Resolve(0.5f), 5);   // speed goes with the root of force
            Assert.Equal(0.8f * 2f, plan.ShipValues[2].Resolve(0.8f), 5);
            Assert.Throws<InvalidOperationException>(() => plan.ShipValues[2].Resolve(0f));
            Assert.Contains("Set Ships.Keel_Knarr.SailForce = 1.5 BaseHullSpeedRatio (resolved against native hull during preview) (from Knarr.Top Speed Multiplier)",
                plan.Report().Split('\n'));

            // An unknown section or General key is skipped as undocumented. So is an unknown key
            // inside a known ship section, but with its own note text.
            Assert.Equal(new[] { "General.Sail Opacity: 1.5 clamped to 1", "Knarr.Hull Width: 3 clamped to 2", "Knarr.Sail Color: #ff0000 clamped to FF0000" },
                Notes(plan, ImportNoteKind.Clamped));
            Assert.Equal(new[] { "Knarr.Rudder Speed: invalid finite nonnegative ship value; not imported" }, Notes(plan, ImportNoteKind.Fallback));
            Assert.Equal(new[]
            {
                "General.Other: not a documented ship section or supported General key",
                "Knarr.Mast Height: key not documented at the pinned README",
                "Nope.X: not a documented ship section or supported General key",
            }, Notes(plan, ImportNoteKind.Skipped));
        }
    }

    public class ShipTuningTests
    {
        /// <summary>
        /// Sample native hull values, with BuildCosts left unset.
        /// </summary>
        static ShipDefaults Defaults() => new ShipDefaults
        {
            Health = 1000f, SailForce = 0.05f, SailForceOffset = 2f, PaddleForce = 0.5f, RudderSpeed = 1f,
            TurnForceSailing = 10f, TurnForcePaddling = 20f, ForwardDrag = 1f, SidewaysDrag = 2f, AngularDamping = 0.5f,
            WaterImpactDamage = 10f, UpsideDownDamage = 20f, WeatherWear = true, AshlandsReady = false,
        };

        [Fact]
        public void EffectiveValuesAreSettingsTimesTheGlobalFactors()
        {
            // FromDefaults turns WeatherWear off even though the hull has it on. Vanilla keeps the
            // hull's value.
            var settings = ShipSettings.FromDefaults(Defaults());
            Assert.False(settings.WeatherWear);
            Assert.True(ShipSettings.Vanilla(Defaults()).WeatherWear);
            settings.ForwardDrag = -4f;
            settings.BuildCost = 2f;
            // Traced with these factors: Health 1000 × 2 = 2000, SailForce 0.05 × 3 = 0.15,
            // PaddleForce 0.5 × 0.5 = 0.25, and the turn forces 10 and 20 × 2 give 20 and 40.
            // BuildCost is 2 × 1.5 = 3. RudderSpeed and SailForceOffset are not scaled. The
            // negative ForwardDrag floors at 0. The fourth argument turns AshlandsReady on
            // although the setting is off.
            var e = ShipTuning.Compute(settings, GlobalMultipliers.From(2f, 3f, 0.5f, 2f, 1f, 1.5f), false, true);
            Assert.Equal((2000f, 0.25f, 1f), (e.Health, e.PaddleForce, e.RudderSpeed));
            Assert.Equal(0.15f, e.SailForce, 5);
            Assert.Equal((20f, 40f), (e.TurnForceSailing, e.TurnForcePaddling));
            Assert.Equal(0f, e.ForwardDrag);
            Assert.Equal(2f, e.SailForceOffset);
            Assert.Equal(3f, e.BuildCost);
            Assert.True(e.AshlandsReady);
            Assert.False(e.TakesNoDamage);

            // A negative fifth factor or a true third argument gives TakesNoDamage. A NaN health
            // factor gives Health 0 rather than NaN.
            Assert.True(ShipTuning.Compute(settings, GlobalMultipliers.From(1f, 1f, 1f, 1f, -1f, 1f), false, false).TakesNoDamage);
            Assert.True(ShipTuning.Compute(settings, GlobalMultipliers.Vanilla, true, false).TakesNoDamage);
            Assert.Equal(0f, ShipTuning.Compute(settings, GlobalMultipliers.From(float.NaN, 1f, 1f, 1f, 1f, 1f), false, false).Health);
            Assert.False(ShipTuning.Compute(settings, GlobalMultipliers.Vanilla, false, false).AshlandsReady);
        }

        [Fact]
        public void BuildAmountsAreRoundedAndAtLeastOne()
        {
            // Each amount is rounded, never below 1: 10 × 1.4 = 14, 3 × 1.4 = 4.2 gives 4, 1 × 1.4
            // gives 1. At 0.1, both 1 and 0.3 become 1. Null amounts give null.
            Assert.Equal(new[] { 14, 4, 1 }, ShipTuning.BuildAmounts(new[] { 10, 3, 1 }, 1.4f));
            Assert.Equal(new[] { 1, 1 }, ShipTuning.BuildAmounts(new[] { 10, 3 }, 0.1f));
            Assert.Null(ShipTuning.BuildAmounts(null, 2f));
        }

        [Fact]
        public void ShipFieldsFollowTheirEnumAndTheirRange()
        {
            // Get must return the entry for the field asked, for every enum value. For leaves out
            // BuildCost until the hull has BuildCosts.
            foreach (ShipField field in Enum.GetValues(typeof(ShipField)))
                Assert.Equal(field, ShipFields.Get(field).Field);
            var d = Defaults();
            Assert.DoesNotContain(ShipFields.For(d), f => f.Field == ShipField.BuildCost);
            d.BuildCosts = new[] { 1 };
            Assert.Equal(ShipFields.All.Count, ShipFields.For(d).Count());
            var sail = ShipFields.Get(ShipField.SailForce);
            // The SailForce maximum is derived from the hull: 0.5 for a default of 0.05, and 1
            // when the default is 0. NaN gives the hull default, and negatives give 0. The boolean
            // WeatherWear clamps 5 to 1.
            Assert.Equal(0.5f, sail.Normalize(d, 9f), 5);
            Assert.Equal(0.05f, sail.Normalize(d, float.NaN));
            Assert.Equal(0f, sail.Normalize(d, -1f));
            d.SailForce = 0f;
            Assert.Equal(1f, sail.MaximumFor(d));
            Assert.Equal(1f, ShipFields.Get(ShipField.WeatherWear).Normalize(d, 5f));
            Assert.Equal("Karve.DamageTaken", ShipFields.Key("Karve", ShipField.DamageTaken));
            // Key joins prefab and field with a dot, and refuses a padded prefab.
            Assert.Throws<ArgumentException>(() => ShipFields.Key(" Karve", ShipField.Health));
        }
    }

    public class PendingShipValuesTests
    {
        [Fact]
        public void PendingValuesTravelInOneLineAndWaitForTheirShip()
        {
            // Text is trimmed and null is written as empty. A prefab that itself contains dots is
            // kept whole.
            var line = PendingShipValues.Encode(new[] { ("Karve", ShipField.SailForce, " 1.5 "), ("My.Ship", ShipField.WeatherWear, (string)null) });
            Assert.Equal("Karve.SailForce=1.5;My.Ship.WeatherWear=", line);

            var registry = new ShipRegistry();
            // Of the eight pairs, four are accepted: both encoded pairs, Health, and the second
            // SailForce. The digit field, the lower-case field name, the empty key and the dotless
            // key are rejected. Repeats count again and overwrite, so SailForce ends as "2", and "
            // 900 " is trimmed.
            var added = PendingShipValues.Load(line + ";Karve.1=3;Karve.sailforce=2;=5;NoDot=1;Karve.Health= 900 ;Karve.SailForce=2", registry);
            Assert.Equal(4, added);
            // TakePending removes that prefab's values, so a second call is empty. Pending lists
            // what is left, and it encodes back to the same line.
            var karve = registry.TakePending("Karve");
            Assert.Equal("2", karve[ShipField.SailForce]);
            Assert.Equal("900", karve[ShipField.Health]);
            Assert.Equal(2, karve.Count);
            Assert.Empty(registry.TakePending("Karve"));
            Assert.Equal(new[] { ("My.Ship", ShipField.WeatherWear, "") }, registry.Pending());
            Assert.Equal("My.Ship.WeatherWear=", PendingShipValues.Encode(registry.Pending()));
        }
    }
}
