/*
 * Tests for the pure helpers behind the sailing panel, sail fading, the wind indicator, the ship
 * cheats, sailing experience, wind calls and ability rules. Most helpers map plain numbers and
 * flags to results, and NaN or negative input is pinned to a fixed fallback in most cases.
 * SailingXp keeps the last ship, position and elapsed time between calls, and AbilityCooldown
 * keeps a start and duration, so those tests depend on the order of their calls.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Display;
using ZalraRia.Keel.Sailing;

namespace Keel.Tests.Library
{
    public class PanelModelTests
    {
        [Fact]
        public void SpeedReadsInTheChosenUnitAndFactorIsTheRootOfForce()
        {
            // Speed uses the magnitude: -10 m/s reads as 36 km/h, knots divide metres per hour by
            // 1852, and NaN reads as 0.
            Assert.Equal(36d, PanelModel.Speed(-10f, SpeedUnit.KilometersPerHour), 6);
            Assert.Equal(10d * 3600d / 1852d, PanelModel.Speed(10f, SpeedUnit.Knots), 6);
            Assert.Equal(0d, PanelModel.Speed(float.NaN, SpeedUnit.Knots));
            // The root of the first factor is applied only when the second argument is non-zero:
            // (4, 1, 1.1) gives 2 × 1.1, while (4, 0, 1.1) gives 1.1. Negative inputs give 1.
            Assert.Equal(2d * 1.1d, PanelModel.SpeedFactor(4f, 1f, 1.1f), 5);
            Assert.Equal(1.1d, PanelModel.SpeedFactor(4f, 0f, 1.1f), 5);
            Assert.Equal(1d, PanelModel.SpeedFactor(-1f, 1f, -2f));
            Assert.Equal(2d, PanelModel.SpeedFactor(ShipCheats.SailForceFactor(true), 1f, 1f)); // Fast Sailing: twice the top speed
            Assert.Equal(1f, ShipCheats.SailForceFactor(false));
        }

        [Fact]
        public void LinesFormatEachReadout()
        {
            // Speed shows one decimal in the chosen unit, the factor shows "x" plus two decimals,
            // and the radius is rounded to whole metres (250.6 gives 251).
            var lines = PanelModel.Lines(10f, SpeedUnit.KilometersPerHour, 1.234d, 250.6f, null)
                .Select(l => (l.Key, l.Number, l.UnitKey));
            Assert.Equal(new[]
            {
                ("panel_speed", "36.0", "unit_kilometers_per_hour"),
                ("panel_speed_factor", "x1.23", ""),
                ("panel_radius", "251", "unit_meters"),
            }, lines);
            // With the German culture, decimals use a comma. A NaN factor shows x1,00 and a
            // negative radius shows 0.
            var german = PanelModel.Lines(1f, SpeedUnit.MetersPerSecond, double.NaN, -5f, new CultureInfo("de-DE")).ToList();
            Assert.Equal(("1,0", "x1,00", "0"), (german[0].Number, german[1].Number, german[2].Number));
        }

        [Fact]
        public void AbilityMeterShowsLevelCooldownOrReady()
        {
            // Below the level, the required 24.2 is shown rounded up to 25 with an empty meter.
            // While cooling, 44.5 s left shows as 45 and the meter fills 1 − 44.5/178 = 0.75.
            // Ready with a zero total shows full.
            var locked = PanelModel.Ability(true, 10f, 24.2f, 0f, 180f);
            Assert.Equal((true, "ability_needs_level", "25", 0f), (locked.Visible, locked.Key, locked.Argument, locked.Fill));
            var cooling = PanelModel.Ability(true, 30f, 25f, 44.5f, 178f);
            Assert.Equal(("ability_cooldown", "45", 0.75f), (cooling.Key, cooling.Argument, cooling.Fill));
            var ready = PanelModel.Ability(true, 30f, 25f, 5f, 0f);
            Assert.Equal(("ability_ready", "", 1f), (ready.Key, ready.Argument, ready.Fill));
            Assert.False(PanelModel.Ability(false, 100f, 0f, 0f, 0f).Visible);
        }

        [Fact]
        public void PanelShowsOnlyWithEverySwitchOnAndSitsUnderTheMinimap()
        {
            // Visible only when the first four switches are on and the last is false. The throwing
            // delegate proves that the last check is not evaluated once an earlier switch is off.
            Assert.True(PanelModel.Visible(true, true, true, true, false));
            Assert.False(PanelModel.Visible(true, true, true, true, true));
            Assert.False(PanelModel.Visible(false, true, true, true, () => throw new InvalidOperationException()));
            Assert.False(PanelModel.Visible(true, true, true, true, () => true));
            // In both cases x is 1920 − 200 − 10. The vertical value adds 8, and a negative one is
            // raised to 0 first, so −50 gives 8.
            Assert.Equal((1710, 308), PanelModel.Home(1920, 200, 300));
            Assert.Equal((1710, 8), PanelModel.Home(1920, 200, -50));
            // Camera distance clamps between 8 and 40 when on. When off, or for NaN, it uses the
            // last argument.
            Assert.Equal(40f, PanelModel.BoatCamera(true, 50f, 16f));
            Assert.Equal(8f, PanelModel.BoatCamera(true, 4f, 16f));
            Assert.Equal(16f, PanelModel.BoatCamera(false, 24f, 16f));
            Assert.Equal(16f, PanelModel.BoatCamera(true, float.NaN, 16f));
        }
    }

    public class SailAndWindTests
    {
        [Fact]
        public void SailFadesAtTheHelmOrOnDeckFromTheSideSeen()
        {
            // Alpha is the set opacity when fading applies and 1 otherwise. A negative opacity
            // clamps to 0, and NaN gives 1.
            Assert.Equal(0.3f, SailOpacity.Alpha(0.3f, true, true, false, false, true));
            Assert.Equal(1f, SailOpacity.Alpha(0.3f, true, true, false, false, false));
            Assert.Equal(0.3f, SailOpacity.Alpha(0.3f, true, true, false, true, false));
            Assert.Equal(1f, SailOpacity.Alpha(0.3f, false, true, false, true, true));
            Assert.Equal(0.3f, SailOpacity.Alpha(0.3f, false, true, true, true, true));
            Assert.Equal(0f, SailOpacity.Alpha(-2f, true, true, false, true, true));
            Assert.Equal(1f, SailOpacity.Alpha(float.NaN, true, true, false, true, true));
            // Look maps 1 to Normal, 0.5 to Faded, 0.01 and 0 to Hidden, and NaN back to Normal.
            Assert.Equal(new[] { SailLook.Normal, SailLook.Faded, SailLook.Hidden, SailLook.Hidden, SailLook.Normal },
                new[] { 1f, 0.5f, 0.01f, 0f, float.NaN }.Select(SailOpacity.Look));
            Assert.True(SailOpacity.Astern(0f));
            Assert.False(SailOpacity.Astern(0.5f));
        }

        [Fact]
        public void WindSquareTurnsTheArrowRelativeToTheShip()
        {
            // The angle is signed in degrees from the ship's heading to the wind, clockwise
            // positive. With the ship heading north, an east wind gives 90 and a south wind 180. A
            // zero heading gives 0.
            Assert.Equal(90f, WindSquare.RelativeAngle(0f, 1f, 1f, 0f), 4);
            Assert.Equal(-90f, WindSquare.RelativeAngle(0f, 1f, -1f, 0f), 4);
            Assert.Equal(180f, WindSquare.RelativeAngle(0f, 1f, 0f, -1f), 4);
            Assert.Equal(-90f, WindSquare.RelativeAngle(1f, 0f, 0f, 1f), 4);
            Assert.Equal(-135f, WindSquare.RelativeAngle(1f, 0f, -1f, 1f), 4);
            Assert.Equal(0f, WindSquare.RelativeAngle(0f, 0f, 1f, 0f));
            // Percent rounds 12.5 up to 13, caps at 100, and gives 0 for negatives and NaN.
            Assert.Equal(new[] { 13, 100, 0, 0 }, new[] { 0.125f, 1.5f, -1f, float.NaN }.Select(WindSquare.Percent));
            Assert.Equal("42%", WindSquare.Strength(0.42f));
        }

        [Fact]
        public void TailwindBlowsTheWayTheShipPoints()
        {
            // A tailwind needs a positive second value, and NaN in the first refuses it.
            Assert.True(ShipCheats.HasTailwind(0f, 0.01f));
            Assert.False(ShipCheats.HasTailwind(0f, 0f));
            Assert.False(ShipCheats.HasTailwind(float.NaN, 1f));
            // The heading (3, −4) has length 5, so the unit direction is (0.6, −0.8).
            var (x, z) = ShipCheats.Tailwind(3f, -4f);
            Assert.Equal(0.6f, x, 5);
            Assert.Equal(-0.8f, z, 5);
            Assert.Equal(180f, WindSquare.RelativeAngle(3f, -4f, -x, -z), 3); // the wind comes from astern
        }
    }

    public class SailingTests
    {
        [Fact]
        public void HelmAndCrewEarnForDistanceSailedOnTheSameShip()
        {
            var ship = new object();
            var xp = new SailingXp();
            // The first call only records the position. Moving to (30, 40) covers 50 m, so the
            // helmsman earns 50 × 40 / 1000 = 2. Crew earn the same times their 25 % share: 0.5.
            Assert.Equal(0f, xp.Measure(ship, 0d, 0d, HelmRole.Helmsman, true, 40f, 25f));
            Assert.Equal(2f, xp.Measure(ship, 30d, 40d, HelmRole.Helmsman, true, 40f, 25f), 4);
            Assert.Equal(0.5f, xp.Measure(ship, 60d, 80d, HelmRole.Crew, true, 40f, 25f), 4);
            Assert.Equal(0f, xp.Measure(ship, 160d, 80d, HelmRole.Helmsman, true, 40f, 25f)); // a jump, not sailing
            // A new ship, no role or the false flag earns nothing. Each of these calls still
            // records the position, so the last 10 m from 190 to 200 earns 0.4.
            Assert.Equal(0f, xp.Measure(new object(), 170d, 80d, HelmRole.Helmsman, true, 40f, 25f));
            Assert.Equal(0f, xp.Measure(ship, 180d, 80d, HelmRole.None, true, 40f, 25f));
            Assert.Equal(0f, xp.Measure(ship, 190d, 80d, HelmRole.Helmsman, false, 40f, 25f));
            Assert.Equal(0.4f, xp.Measure(ship, 200d, 80d, HelmRole.Helmsman, true, 40f, 25f), 4);
            // The crew share is the percentage over 100, capped at 1.
            Assert.Equal(0.4f, SailingXp.Share(HelmRole.Crew, 40f));
            Assert.Equal(1f, SailingXp.Share(HelmRole.Crew, 400f));
        }

        [Fact]
        public void StepMeasuresOncePerInterval()
        {
            var ship = new object();
            var xp = new SailingXp();
            // Step adds up elapsed time and measures only once enough has passed. The negative
            // step does not pull the total back. The positions at 10 and 15 are never recorded, so
            // the measure runs from 0 to 20: 20 m at 1000 per km gives 20.
            Assert.Equal(0f, xp.Step(1f, ship, 0d, 0d, HelmRole.Helmsman, true, 1000f, 0f));
            Assert.Equal(0f, xp.Step(0.5f, ship, 10d, 0d, HelmRole.Helmsman, true, 1000f, 0f));
            Assert.Equal(0f, xp.Step(-5f, ship, 15d, 0d, HelmRole.Helmsman, true, 1000f, 0f));
            Assert.Equal(20f, xp.Step(0.5f, ship, 20d, 0d, HelmRole.Helmsman, true, 1000f, 0f), 4);
        }

        [Fact]
        public void WindCallBlowsUntilItsExpiryAndIsAnnounced()
        {
            // Durations are in 100-nanosecond ticks: 60 s adds 600,000,000. A negative duration
            // adds nothing.
            Assert.Equal(1000L + 600_000_000L, WindCallState.Until(1000L, 60f));
            Assert.Equal(1000L, WindCallState.Until(1000L, -5f));
            // The wind blows only while the expiry lies after the current tick and the third value
            // exceeds the fourth.
            Assert.True(WindCallState.Blows(10L, 9L, 1f, 0f));
            Assert.False(WindCallState.Blows(10L, 10L, 1f, 0f));
            Assert.False(WindCallState.Blows(10L, 9L, 0.5f, 0.5f));
            // Retargeting needs the flag and a different direction. A zero current direction
            // always retargets, while (0, 2) against (0, 1) does not.
            Assert.True(WindCallState.Retarget(true, 1f, 0f, 0f, 1f));
            Assert.False(WindCallState.Retarget(true, 0f, 2f, 0f, 1f));
            Assert.False(WindCallState.Retarget(false, 1f, 0f, 0f, 1f));
            Assert.True(WindCallState.Retarget(true, 0f, 0f, 0f, 1f));
            // Equal ids mean the caller is told directly. Otherwise the true flag names the
            // caller, and false gives a general announcement.
            Assert.Equal(WindAnnouncement.Self, WindCallState.Announce(5L, 5L, false));
            Assert.Equal(WindAnnouncement.ByName, WindCallState.Announce(5L, 6L, true));
            Assert.Equal(WindAnnouncement.Everyone, WindCallState.Announce(5L, 6L, false));
            Assert.Equal(new[] { "wind_called_self", "wind_called_by", "wind_called" },
                new[] { WindAnnouncement.Self, WindAnnouncement.ByName, WindAnnouncement.Everyone }.Select(WindCallState.KeyOf));
            Assert.Equal(new[] { "east", "south", "north-west", "north" },
                new[] { (1f, 0f), (0f, -1f), (-1f, 1f), (0.1f, 1f) }.Select(p => WindCallState.Compass(p.Item1, p.Item2)));
        }

        [Fact]
        public void AbilitiesRefuseBelowTheLevelAndWhileCoolingDown()
        {
            // Levels above 100 cannot unlock an ability.
            Assert.True(AbilityRules.Unlockable(true, 100f));
            Assert.False(AbilityRules.Unlockable(true, 101f));
            Assert.False(AbilityRules.Unlocked(false, 0f, 50f));
            Assert.True(AbilityRules.Unlocked(true, 25f, 25f));
            var cooldown = new AbilityCooldown();
            // The level check comes before the cooldown check, and reports 0 seconds left. A
            // cooldown started at 10 for 30 s has 24.5 s left at 15.5, reported rounded up as 25.
            // It is over at 40, and a NaN duration leaves nothing.
            Assert.Equal(AbilityRefusal.None, AbilityRules.Refuse(25f, 25f, cooldown, 0f, out var left));
            cooldown.Start(10f, 30f);
            Assert.Equal(AbilityRefusal.NeedsLevel, AbilityRules.Refuse(20f, 25f, cooldown, 15f, out left));
            Assert.Equal(0, left);
            Assert.Equal(AbilityRefusal.CoolingDown, AbilityRules.Refuse(25f, 25f, cooldown, 15.5f, out left));
            Assert.Equal(25, left);
            Assert.Equal(AbilityRefusal.None, AbilityRules.Refuse(25f, 25f, cooldown, 40f, out left));
            cooldown.Start(50f, float.NaN);
            Assert.Equal(0f, cooldown.Left(50f));
        }
    }
}
