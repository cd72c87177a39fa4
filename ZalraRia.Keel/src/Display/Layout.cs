using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Keel.Config;

namespace ZalraRia.Keel.Display
{
    /// <summary>
    /// The player hold panel's placement: how much its slot row widens past the eight slots,
    /// how much of the screen an over-wide panel fits to, and where it sits once it does.
    /// </summary>
    public static class HoldPanel
    {
        /// <summary>The eight slots of the game's own row.</summary>
        public const int GameColumns = 8;

        public const float ScreenMargin = 8f;

        /// <summary>The smallest scale the fit applies.</summary>
        public const float MinScale = 0.25f;

        /// <summary>
        /// The panel's width: its game width plus one grid step for every slot beyond the eight.
        /// </summary>
        public static float Width(float gameWidth, float step, int columns)
            => Finite(gameWidth) + Math.Max(0, columns - GameColumns) * Math.Max(0f, Finite(step));

        /// <summary>How far the grid must move right for its centre to sit on the panel's.</summary>
        public static float CentreShift(float gameWidth, float width)
            => (Finite(width) - Finite(gameWidth)) / 2f;

        /// <summary>
        /// The scale that shows all of the panel and the horizontal move that keeps it in the
        /// screen's bounds at that scale, about the left edge.
        /// </summary>
        public static (float scale, float dx) Place(
            float left, float width, float screenLeft, float screenRight, float margin = ScreenMargin)
        {
            if (!(width > 0f) || float.IsInfinity(width) || float.IsNaN(left)
                || float.IsNaN(screenLeft) || float.IsNaN(screenRight))
            {
                return (1f, 0f);
            }

            float usable = screenRight - screenLeft - 2f * margin;
            float scale = usable > 0f
                ? Math.Max(MinScale, Math.Min(1f, usable / width))
                : MinScale;

            float scaled = width * scale;
            float floor = screenLeft + margin;
            float target = Math.Min(Math.Max(floor, screenRight - margin - scaled), Math.Max(floor, left));
            return (scale, target - left);
        }

        /// <summary>
        /// The `(left, right)` span of a horizontal grid of `columns` cells about `centre`.
        /// </summary>
        public static (float left, float right) GridSpan(float centre, float step, int columns)
        {
            float half = Math.Max(0, columns) * step / 2f;
            return (centre - half, centre + half);
        }

        private static float Finite(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }

    /// <summary>One readout line: a key, its number and the unit's key, where there is one.</summary>
    public readonly struct PanelLine
    {
        public PanelLine(string key, string number, string unitKey)
        {
            Key = key;
            Number = number;
            UnitKey = unitKey;
        }

        /// <summary>`panel_speed`, `panel_speed_factor`, or `panel_radius`.</summary>
        public string Key { get; }

        /// <summary>The number, already formatted.</summary>
        public string Number { get; }

        /// <summary>`unit_meters`, a speed unit, or empty where the number stands alone.</summary>
        public string UnitKey { get; }
    }

    /// <summary>
    /// How an active ability's readout reads: not yet unlocked, charging, or ready.
    /// </summary>
    public readonly struct AbilityMeter
    {
        public AbilityMeter(bool visible, string key, string argument, float fill)
        {
            Visible = visible;
            Key = key;
            Argument = argument;
            Fill = fill;
        }

        /// <summary>Off where the ability cannot be unlocked at all.</summary>
        public bool Visible { get; }

        /// <summary>`ability_needs_level` while locked, `ability_ready` when charged, else `ability_cooldown`.</summary>
        public string Key { get; }

        /// <summary>The unlock level or the remaining seconds; empty where the key takes none.</summary>
        public string Argument { get; }

        public float Fill { get; }
    }

    /// <summary>
    /// The pure model of the info panel's contents: the speed, the speed factor, the radius
    /// and the two abilities.
    /// </summary>
    public static class PanelModel
    {
        /// <summary>The margin the panel is pinned at, in points.</summary>
        public const int Margin = 10;

        /// <summary>The gap below the minimap.</summary>
        public const int Gap = 8;

        /// <summary>The nearest boat camera distance kept while the panel shows.</summary>
        public const float MinimumBoatCamera = 8f;

        /// <summary>The farthest boat camera distance kept while the panel shows.</summary>
        public const float MaximumBoatCamera = 40f;

        private const double MetresPerNauticalMile = 1852d;

        /// <summary>The absolute speed in the chosen unit.</summary>
        public static double Speed(float metresPerSecond, SpeedUnit unit)
        {
            if (float.IsNaN(metresPerSecond) || float.IsInfinity(metresPerSecond))
            {
                return 0d;
            }

            double metres = Math.Abs(metresPerSecond);
            return unit switch
            {
                SpeedUnit.Knots => metres * 3600d / MetresPerNauticalMile,
                SpeedUnit.KilometersPerHour => metres * 3.6d,
                _ => metres,
            };
        }

        /// <summary>
        /// The square root of the sail force over the vanilla one, times the helm factor. An
        /// unusable force reads as the helm factor alone.
        /// </summary>
        public static double SpeedFactor(float sailForce, float vanillaSailForce, float helmFactor)
        {
            double helm = float.IsNaN(helmFactor) || float.IsInfinity(helmFactor) || helmFactor <= 0f
                ? 1d
                : helmFactor;
            if (float.IsNaN(sailForce) || float.IsInfinity(sailForce) || sailForce < 0f
                || float.IsNaN(vanillaSailForce) || float.IsInfinity(vanillaSailForce) || vanillaSailForce <= 0f)
            {
                return helm;
            }

            return Math.Sqrt(sailForce / vanillaSailForce) * helm;
        }

        /// <summary>The panel's lines in order: speed with one decimal, factor with two, whole-metre radius.</summary>
        public static IEnumerable<PanelLine> Lines(
            float metresPerSecond, SpeedUnit unit, double speedFactor, float radius, CultureInfo? culture)
        {
            CultureInfo format = culture ?? CultureInfo.InvariantCulture;
            yield return new PanelLine(
                "panel_speed",
                Speed(metresPerSecond, unit).ToString("0.0", format),
                Localization.KeelTextKeys.Unit(unit));
            yield return new PanelLine(
                "panel_speed_factor",
                "x" + (double.IsNaN(speedFactor) ? 1d : speedFactor).ToString("0.00", format),
                "");
            yield return new PanelLine(
                "panel_radius",
                (float.IsNaN(radius) ? 0f : Math.Max(0f, radius)).ToString("0", format),
                Localization.KeelTextKeys.UnitMetres);
        }

        /// <summary>
        /// One ability readout: the unlock level, the seconds left, or ready. The fill is the
        /// charge taken, 0..1.
        /// </summary>
        public static AbilityMeter Ability(
            bool unlockable, float level, float unlockLevel, float cooldownLeft, float cooldownLength)
        {
            if (!unlockable)
            {
                return new AbilityMeter(false, "", "", 0f);
            }

            if (level < unlockLevel)
            {
                return new AbilityMeter(true, "ability_needs_level",
                    Math.Ceiling(unlockLevel).ToString("0", CultureInfo.InvariantCulture), 0f);
            }

            float left = float.IsNaN(cooldownLeft) ? 0f : Math.Max(0f, cooldownLeft);
            if (left <= 0f || !(cooldownLength > 0f))
            {
                return new AbilityMeter(true, "ability_ready", "", 1f);
            }

            float fill = (float)Math.Min(1d, Math.Max(0d, 1d - left / cooldownLength));
            return new AbilityMeter(true, "ability_cooldown",
                Math.Ceiling(left).ToString("0", CultureInfo.InvariantCulture), fill);
        }

        /// <summary>
        /// On only while every switch is on and nothing blocks the panel.
        /// </summary>
        public static bool Visible(bool setting, bool allowsUi, bool productActive, bool aboard, bool blocked)
            => setting && allowsUi && productActive && aboard && !blocked;

        /// <summary>The cheap switches first, so the blocked query never runs while the panel is off.</summary>
        public static bool Visible(
            bool setting, bool allowsUi, bool productActive, bool aboard, Func<bool> blocked)
            => setting && allowsUi && productActive && aboard && !blocked();

        /// <summary>
        /// Top-right, just under the minimap.
        /// </summary>
        public static (int left, int top) Home(int parentWidth, int panelWidth, int minimapBottom)
            => (parentWidth - panelWidth - Margin, Math.Max(0, minimapBottom) + Gap);

        /// <summary>
        /// The boat camera distance: the clamped setting while active, the original otherwise.
        /// </summary>
        public static float BoatCamera(bool active, float setting, float original)
        {
            if (!active || float.IsNaN(setting) || float.IsInfinity(setting))
            {
                return original;
            }

            return Math.Min(MaximumBoatCamera, Math.Max(MinimumBoatCamera, setting));
        }
    }
    /// <summary>
    /// The pure model of the sail fading: how the ship's sails read and how that is announced.
    /// </summary>
    public static class SailOpacity
    {
        /// <summary>
        /// At or below this the sails count as hidden.
        /// </summary>
        public const float HiddenBelow = 0.01f;

        /// <summary>
        /// The sails' alpha for this frame, clamped to 0..1.
        /// </summary>
        public static float Alpha(
            float opacity, bool steering, bool aboard, bool onDeck, bool bothSides, bool viewerAstern)
        {
            float clamped = float.IsNaN(opacity) || float.IsInfinity(opacity)
                ? 1f
                : Math.Min(1f, Math.Max(0f, opacity));

            if (!steering && !(aboard && onDeck))
            {
                return 1f;
            }

            if (!bothSides && !viewerAstern)
            {
                return 1f;
            }

            return clamped;
        }

        /// <summary>How this alpha reads: normal, faded or hidden.</summary>
        public static SailLook Look(float alpha)
        {
            if (float.IsNaN(alpha) || alpha >= 1f)
            {
                return SailLook.Normal;
            }

            return alpha <= HiddenBelow ? SailLook.Hidden : SailLook.Faded;
        }

        /// <summary>
        /// The camera counts as astern unless it sits strictly ahead of the ship.
        /// </summary>
        public static bool Astern(float cameraForwardOffset) => !(cameraForwardOffset > 0f);
    }

    /// <summary>
    /// The pure model of the wind square: the arrow's angle and the percentage it shows, plus
    /// the square's fixed identity.
    /// </summary>
    public static class WindSquare
    {
        /// <summary>The square's rank.</summary>
        public const int Rank = 600;

        public const string Id = "keel_wind";

        /// <summary>
        /// Where the wind blows relative to where the ship points, in degrees clockwise, in
        /// (-180, 180]. Zero when either vector is near zero.
        /// </summary>
        public static float RelativeAngle(float forwardX, float forwardZ, float windX, float windZ)
        {
            const float Floor = 1e-8f;
            if (forwardX * forwardX + forwardZ * forwardZ < Floor
                || windX * windX + windZ * windZ < Floor)
            {
                return 0f;
            }

            double relative = (Math.Atan2(windX, windZ) - Math.Atan2(forwardX, forwardZ)) * 180d / Math.PI;
            relative = ((relative % 360d) + 540d) % 360d - 180d;
            return (float)(relative == -180d ? 180d : relative);
        }

        /// <summary>
        /// The wind's intensity as a whole percentage, clamped and rounded half away from zero.
        /// </summary>
        public static int Percent(float intensity)
        {
            if (float.IsNaN(intensity) || float.IsInfinity(intensity))
            {
                intensity = 0f;
            }

            return (int)Math.Round(
                Math.Max(0f, Math.Min(1f, intensity)) * 100f, MidpointRounding.AwayFromZero);
        }

        /// <summary>The percentage with a percent sign.</summary>
        public static string Strength(float intensity)
            => Percent(intensity).ToString(CultureInfo.InvariantCulture) + "%";
    }
}
