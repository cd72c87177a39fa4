/*
 * Tests of the Keel catalog helpers: recipe text parsing with a fallback, hex color normalizing
 * and parsing, hammer ordering, pen gate and ramp rules, hold sizing and hull scaling. Each class
 * drives static methods with fixed inputs and pins their exact outputs, so the numbers here record
 * the expected arithmetic. Recipe reasons are compared as exact strings, so rewording a message
 * breaks them.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Keel.Catalog;

namespace Keel.Tests.Library
{
    public class RecipeTests
    {
        /// <summary>
        /// Every name except "Foo" counts as a known prefab, so "Foo" is how these tests reach the
        /// unknown-item case.
        /// </summary>
        static bool Known(string item) => item != "Foo";

        [Fact]
        public void AValidRecipeIsUsedInItsNormalText()
        {
            // Spaces around names, amounts and commas are dropped and the trailing empty entry is
            // ignored, so ToString gives the canonical "Wood:5,Stone:2".
            var r = Recipe.Resolve(" Wood : 5 ,Stone:2, ", "Wood:1", Known);
            Assert.False(r.UsedFallback);
            Assert.Equal("", r.Reason);
            Assert.Equal(new[] { ("Wood", 5), ("Stone", 2) }, r.Recipe.Items.Select(i => (i.Prefab, i.Amount)));
            Assert.Equal("Wood:5,Stone:2", r.Recipe.ToString());
            // Five items is still valid; the sixth item is what fails in the theory below.
            Assert.False(Recipe.Resolve("A:1,B:1,C:1,D:1,E:1", "Wood:1", Known).UsedFallback);
        }

        [Theory]
        [InlineData("", "no items")]
        [InlineData("Wood:5,Foo:1", "unknown item \"Foo\"")]
        [InlineData("A:1,B:1,C:1,D:1,E:1,F:1", "more than five items")]
        [InlineData("Wood:0", "invalid amount \"Wood:0\"")]
        [InlineData("Wood:1.5", "invalid amount \"Wood:1.5\"")]
        [InlineData("Wood:-2", "invalid amount \"Wood:-2\"")]
        [InlineData("Wood", "not Prefab:Amount \"Wood\"")]
        [InlineData(":3", "not Prefab:Amount \":3\"")]
        public void AnInvalidRecipeFallsBackWithItsReason(string configured, string reason)
        {
            // Each bad configuration must yield the fallback text unchanged, with UsedFallback
            // set.
            var r = Recipe.Resolve(configured, "Resin:20,DeerHide:10", Known);
            Assert.True(r.UsedFallback);
            Assert.Equal(reason, r.Reason);
            Assert.Equal("Resin:20,DeerHide:10", r.Recipe.ToString());
        }

        [Fact]
        public void AnInvalidFallbackGivesAnEmptyRecipe()
        {
            // When the fallback is also invalid, the result is an empty recipe that still reports
            // the fallback.
            var r = Recipe.Resolve("Foo:1", "Foo:2", Known);
            Assert.True(r.UsedFallback);
            Assert.Empty(r.Recipe.Items);
            // Every catalog ship's own recipe must parse on its own, since the empty fallback
            // would give nothing.
            foreach (var type in ShipCatalog.All)
                Assert.False(Recipe.Resolve(type.Recipe, "", _ => true).UsedFallback);
        }
    }

    public class HexColorTests
    {
        [Fact]
        public void NormalizeGivesSixUpperCaseDigitsOrTheFallback()
        {
            // Surrounding spaces and one leading "#" are stripped and the digits upper-cased; a
            // second "#" makes the text invalid.
            Assert.Equal("FF80A0", HexColor.Normalize(" #ff80a0 ", "FFFFFF", false));
            Assert.Equal("FFFFFF", HexColor.Normalize("##ff80a0", "FFFFFF", false));
            Assert.Equal("FFFFFF", HexColor.Normalize("12345G", "FFFFFF", true));
            Assert.Equal("FFFFFF", HexColor.Normalize("1234567", "FFFFFF", true));
            // Blank text gives the fallback here, while null and a lone "#" give an empty string
            // when the last argument is true.
            Assert.Equal("ABCDEF", HexColor.Normalize("  ", "ABCDEF", false));
            Assert.Equal("", HexColor.Normalize(null, "ABCDEF", true));
            Assert.Equal("", HexColor.Normalize("#", "ABCDEF", true));
        }

        [Fact]
        public void TryParseReadsChannels()
        {
            Assert.True(HexColor.TryParse("#FF8000", out var c));
            // Each channel is its byte over 255: FF is 1, 80 is 128/255 and 00 is 0.
            Assert.Equal((1f, 128f / 255f, 0f), (c.Red, c.Green, c.Blue));
            Assert.True(HexColor.TryParse("0a0B0c", out c));
            // Mixed case is accepted: "0B" reads as 11.
            Assert.Equal(11f / 255f, c.Green);
            Assert.False(HexColor.TryParse("", out _));
            Assert.False(HexColor.TryParse("red", out _));
        }
    }

    public class HammerOrderTests
    {
        [Fact]
        public void CatalogShipsFollowTheOthersInCatalogOrder()
        {
            // Names outside the catalog keep their order and duplicates; the Keel_ ships move
            // behind them in ShipCatalog.All order.
            var arranged = HammerOrder.Arrange(
                new[] { "Raft", "Keel_Busse", "Karve", "Keel_FastKarve", "Raft", "Keel_Knarr" }, ShipCatalog.All);
            Assert.Equal(new[] { "Raft", "Karve", "Raft", "Keel_FastKarve", "Keel_Knarr", "Keel_Busse" }, arranged);
        }
    }

    public class PenRulesTests
    {
        [Fact]
        public void GatesOpenOnlyAtRestWhenAskedAndAlwaysClose()
        {
            // A gate index outside 0 to count minus 1 is rejected first, whatever the other
            // arguments.
            Assert.Equal(GateDecision.NoSuchGate, PenRules.Gate(2, 2, false, 0f, 0.5f, false));
            Assert.Equal(GateDecision.NoSuchGate, PenRules.Gate(-1, 2, true, 0f, 0.5f, false));
            // The speed check applies only when both flags are true; 0.6 exceeds the 0.5 limit,
            // while 0.5 itself passes.
            Assert.Equal(GateDecision.Moving, PenRules.Gate(1, 2, true, 0.6f, 0.5f, true));
            Assert.Equal(GateDecision.Permitted, PenRules.Gate(1, 2, true, 0.5f, 0.5f, true));
            Assert.Equal(GateDecision.Permitted, PenRules.Gate(0, 2, false, 9f, 0.5f, true));
            Assert.Equal(GateDecision.Permitted, PenRules.Gate(0, 2, true, 9f, 0.5f, false));
            Assert.Equal("keel.pen_gate1", PenRules.GateKey(1));
            Assert.Equal(5f, PenRules.RestSpeed(3f, 100f, 4f));
        }

        [Fact]
        public void LipHoldsAnimalsOnlyAboveContainmentWithEveryGateClosed()
        {
            // The lip holds only when the height is above 0.5 and every gate is closed; a height
            // equal to 0.5 does not count.
            Assert.True(PenRules.LipActive(0.6f, 0.5f, PenRules.EveryGateClosed(new[] { false, false })));
            Assert.False(PenRules.LipActive(0.6f, 0.5f, PenRules.EveryGateClosed(new[] { false, true })));
            Assert.False(PenRules.LipActive(0.5f, 0.5f, true));
            Assert.Equal(0, PenRules.HerdLimit(-3));
            Assert.Equal(6, PenRules.HerdLimit(6));
            // For a floor top at 1 the solid is 0.2 thick, so its center sits at 0.9.
            var (center, thickness) = PenRules.FloorSolid(1f);
            Assert.Equal(1f, center + thickness / 2f, 5);
            Assert.Equal(0.2f, thickness, 5);
        }

        [Fact]
        public void OnAFlatDeckTheGateLiesAtThePenSide()
        {
            // A rail no higher than 0.58 leaves the hinge at the pen side with no boarding run, as
            // does an empty rail.
            var ramp = PenRules.OpenRamp(1.2f, 0.5f, 1.3f, new[] { (1.2f, 0.5f), (1.5f, 0.58f), (2f, 0.5f) });
            Assert.Equal((1.2f, 1.2f, 0.5f, 1.3f), (ramp.HingeOut, ramp.BoardingStart, ramp.HingeHeight, ramp.Length));
            Assert.Equal((0f, 0f, 0f), (ramp.BoardingRise, ramp.BoardingLength, ramp.BoardingSlope));
            Assert.True(ramp.Walkable);
            Assert.Equal(1.2f, PenRules.FloorReach(1.2f, ramp));
            Assert.Equal(90f, PenRules.BoardingAngle(0, ramp));
            Assert.True(PenRules.OpenRamp(1f, 0.5f, 1f, new (float, float)[0]).Walkable);
        }

        [Fact]
        public void OverAGunwaleTheGateHingesOnTheCrestAndTheBoardingRunClimbsToIt()
        {
            var rail = new[] { (1.2f, 0.5f), (1.5f, 0.5f), (1.8f, 0.7f), (2f, 0.9f), (2.1f, 0.8f) };
            // The crest at (2, 0.9) becomes the hinge; the rise is 0.9 - 0.5 = 0.4, the run 2 -
            // 1.75 = 0.25, so the slope is atan(0.4/0.25) ≈ 57.99 degrees, too steep to walk.
            var ramp = PenRules.OpenRamp(1.2f, 0.5f, 1.3f, rail);
            Assert.Equal(1.75f, ramp.BoardingStart, 5);         // foot 1.8 less 0.05
            Assert.Equal(0.4f, ramp.BoardingRise, 5);
            Assert.Equal(Math.Sqrt(0.25 * 0.25 + 0.4 * 0.4), ramp.BoardingLength, 4);
            Assert.Equal(57.99, ramp.BoardingSlope, 2);
            Assert.False(ramp.Walkable);
            Assert.Equal((2f, 0.9f), (ramp.HingeOut, ramp.HingeHeight));
            // The length grows from 1.3 by the 0.4 rise to 1.7.
            Assert.Equal(1.7f, ramp.Length, 5);
            Assert.Equal(1.75f, PenRules.FloorReach(1.2f, ramp), 5);
            // Side 0 tilts by 90 minus the slope and side 1 by the mirrored negative.
            Assert.Equal(90f - ramp.BoardingSlope, PenRules.BoardingAngle(0, ramp), 4);
            Assert.Equal(ramp.BoardingSlope - 90f, PenRules.BoardingAngle(1, ramp), 4);

            // The foot near 1.22 is held at 1.2, giving a 1.2 run under a 0.4 rise: atan(1/3) ≈
            // 18.43 degrees, walkable.
            var gentle = PenRules.OpenRamp(1.2f, 0.5f, 1.3f, new[] { (1.22f, 0.65f), (2.4f, 0.9f) });
            Assert.Equal(1.2f, gentle.BoardingStart);           // never inside the pen
            Assert.Equal(18.43, gentle.BoardingSlope, 2);
            Assert.True(gentle.Walkable);
        }

        [Fact]
        public void AnOpenGatePointsOutwardAndDown()
        {
            // Closed gates stand at 0; open ones swing 120 degrees, mirrored by side.
            Assert.Equal(0f, PenRules.GateAngle(0, false));
            Assert.Equal(0f, PenRules.GateAngle(1, false));
            Assert.Equal(120f, PenRules.GateAngle(0, true));
            Assert.Equal(-120f, PenRules.GateAngle(1, true));
        }
    }

    public class HoldAndShapeTests
    {
        [Fact]
        public void HoldSizeClampsButNeverBelowWhatItemsStandOn()
        {
            // A request of 20 by 0 is clamped to 12 by 1.
            Assert.Equal((12, 1), HoldSize.Resolve(20, 0, 0, 0));
            // A request below what the stored items need is raised to that need, and a need above
            // the clamp is kept.
            Assert.Equal((6, 3), HoldSize.Resolve(4, 2, 6, 3));
            Assert.Equal((14, 11), HoldSize.Resolve(20, 20, 14, 11));
            // The need is the largest x plus 1 and largest y plus 1 over item cells: (4,0) and
            // (1,2) give 5 by 3.
            Assert.Equal((5, 3), HoldSize.Needed(new[] { (4, 0), (1, 2), (0, 0) }));
            Assert.Equal((0, 0), HoldSize.Needed(null));
            Assert.False(HoldSize.HasItems(8));
            Assert.True(HoldSize.HasItems(9));
            Assert.Equal((0, 0), HoldSize.NeededAtLoad(false, 6, 3, 4, 2));
            Assert.Equal((6, 3), HoldSize.NeededAtLoad(true, 6, 3, 4, 2));
            // A stored size with zero width falls back to the other pair.
            Assert.Equal((4, 2), HoldSize.NeededAtLoad(true, 0, 3, 4, 2));
        }

        [Fact]
        public void ShipShapeScalesAndMovesOffsetsWithTheHull()
        {
            // The first factor scales x and is clamped to 0.5..2, NaN or infinity counts as 1, and
            // the third factor multiplies both horizontal axes: 1.25·1.5, 1.5 and 2·1.5.
            Assert.Equal((1.875f, 1.5f, 3f), ShipShape.LocalScale(1.25f, 2f, 1.5f));
            Assert.Equal((0.25f, 0.5f, 0.5f), ShipShape.LocalScale(0.1f, float.NaN, 0.5f));
            Assert.Equal((2f, 1f, 1f), ShipShape.LocalScale(9f, 1f, float.PositiveInfinity));
            // The steering offset takes the fifth and sixth factors, while sail and water take
            // only the sixth.
            var (steer, sail, water) = ShipShape.Offsets(-2f, 3f, 0.4f, 1.5f, 1.2f, 1.1f);
            Assert.Equal(-2f * 1.2f * 1.1f, steer, 5);
            Assert.Equal(3f * 1.1f, sail, 5);
            Assert.Equal(0.4f * 1.1f, water, 5);
        }
    }
}
