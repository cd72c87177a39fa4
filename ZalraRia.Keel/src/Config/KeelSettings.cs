using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Keel.Catalog;

namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// The table itself: every setting Keel has, in the order the settings page reads them.
    /// </summary>
    public static class KeelSettings
    {
        /// <summary>
        /// A keyboard shortcut or gamepad chord. Local: a shortcut is each player's own key.
        /// The value is stored trimmed.
        /// </summary>
        static KeelSetting<string> Shortcut(string section, string key, string defaultValue, string description)
        {
            return KeelSetting.Text(section, key, defaultValue, SettingScope.Local, description, Trimmed);
        }

        private static string Trimmed(string value) { return (value ?? "").Trim(); }

        /// <summary>
        /// Every setting of one catalog ship.
        /// </summary>
        public static CatalogSettings Catalog(KeelShip ship) { return catalog.Value[(int)ship]; }

        /// <summary>
        /// The settings of every catalog ship, one entry per ship in catalog order.
        /// </summary>
        static readonly Lazy<CatalogSettings[]> catalog = new Lazy<CatalogSettings[]>(() =>
            ShipCatalog.All.Select(t => new CatalogSettings(t)).ToArray());

        /// <summary>
        /// The General group, in the order it is listed.
        /// </summary>
        static readonly Lazy<KeelSetting[]> general = new Lazy<KeelSetting[]>(() => new KeelSetting[]
        {
            // Multipliers
            KeelSettings.Multipliers.Health,
            KeelSettings.Multipliers.SailForce,
            KeelSettings.Multipliers.PaddleForce,
            KeelSettings.Multipliers.Turning,
            KeelSettings.Multipliers.DamageTaken,
            KeelSettings.Multipliers.BuildCost,
            // Pens
            KeelSettings.Pens.ContainmentSpeed,
            KeelSettings.Pens.GatesOpenAtRestOnly,
            // Sailing and what it gives
            KeelSettings.Sailing.Enabled,
            KeelSettings.Sailing.ShipHealthAt100,
            KeelSettings.Sailing.ShipSpeedAt100,
            KeelSettings.Sailing.ExplorationRadiusAt100,
            KeelSettings.Sailing.HelmExperiencePerKilometre,
            KeelSettings.Sailing.CrewExperienceShare,
            // Wind Call
            KeelSettings.WindCall.Level,
            KeelSettings.WindCall.Duration,
            KeelSettings.WindCall.Cooldown,
            KeelSettings.WindCall.Key,
            KeelSettings.WindCall.Pad,
            // Lookout
            KeelSettings.Lookout.Level,
            KeelSettings.Lookout.Radius,
            KeelSettings.Lookout.Duration,
            KeelSettings.Lookout.Cooldown,
            KeelSettings.Lookout.Key,
            KeelSettings.Lookout.Pad,
            // Display
            KeelSettings.Display.ShipPanel,
            KeelSettings.Display.SpeedUnit,
            KeelSettings.Display.BoatCameraMaxDistance,
            KeelSettings.Display.SailOpacity,
            KeelSettings.Display.SailOpacityBothSides,
            KeelSettings.Display.SailOpacityOnDeck,
            KeelSettings.Display.NameVanillaShips,
            // Cheats
            KeelSettings.Cheats.AshlandsImmuneShips,
            KeelSettings.Cheats.AshlandsImmuneList,
            KeelSettings.Cheats.InvulnerableShips,
            KeelSettings.Cheats.InvulnerableList,
            KeelSettings.Cheats.Tailwind,
            KeelSettings.Cheats.FastSailing,
        });

        /// <summary>
        /// Every setting Keel has: the General group first, then every ship's settings,
        /// ship by ship in catalog order.
        /// </summary>
        static readonly Lazy<KeelSetting[]> all = new Lazy<KeelSetting[]>(() => general.Value
            .Concat(catalog.Value.SelectMany(c => c.Entries()))
            .ToArray());

        /// <summary>
        /// Every setting by its id, ignoring case.
        /// </summary>
        static readonly Lazy<Dictionary<string, KeelSetting>> byId = new Lazy<Dictionary<string, KeelSetting>>(() =>
            all.Value.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// The keyboard shortcut settings.
        /// </summary>
        public static IReadOnlyList<KeelSetting<string>> KeyboardShortcuts { get; } = Array.AsReadOnly(new[]
        {
            WindCall.Key,
            Lookout.Key,
        });

        /// <summary>
        /// The General group.
        /// </summary>
        public static IReadOnlyList<KeelSetting> General { get { return general.Value; } }

        /// <summary>
        /// Every setting Keel has, general and per-ship.
        /// </summary>
        public static IReadOnlyList<KeelSetting> All { get { return all.Value; } }

        /// <summary>
        /// The setting with this id, ignoring case and surrounding blanks, or null.
        /// </summary>
        public static KeelSetting Find(string id)
        {
            KeelSetting setting;
            if (id == null || !byId.Value.TryGetValue(id.Trim(), out setting))
            {
                return null;
            }

            return setting;
        }

        /// <summary>
        /// One number applied across every ship, on top of the per-ship value.
        /// </summary>
        public static class Multipliers
        {
            /// <summary>
            /// The group it is listed under: fixed strings, since saved values are stored
            /// under them.
            /// </summary>
            public const string Section = "Multipliers";

            private static KeelSetting<float> Factor(string key, float min, string subject)
            {
                return KeelSetting.Number(Section, key, 1f, min, 10f,
                    SettingScope.ServerAuthoritative,
                    "Multiplier on " + subject + ", on top of the per-ship value. 1 is vanilla.");
            }

            /// <summary>Minimum 0.1 and not 0: zero maximum health is a ship that is born destroyed.</summary>
            public static readonly KeelSetting<float> Health = Factor("Health Multiplier", 0.1f, "the health of every ship");

            public static readonly KeelSetting<float> SailForce = Factor("Sail Force Multiplier", 0.1f, "the sail force of every ship");

            public static readonly KeelSetting<float> PaddleForce = Factor("Paddle Force Multiplier", 0.1f, "the paddle force of every ship");

            public static readonly KeelSetting<float> Turning = Factor("Turning Multiplier", 0.1f, "the turning force of every ship, under sail and at the oars");

            /// <summary>
            /// Zero is the point of the setting: a ship that takes no damage.
            /// </summary>
            public static readonly KeelSetting<float> DamageTaken = Factor("Damage Taken Multiplier", 0f, "the damage every ship takes; 0 means no damage");

            public static readonly KeelSetting<float> BuildCost = Factor("Build Cost Multiplier", 0.1f, "the materials every ship costs (each material rounded, at least 1; free ships come from Timber's Free Build cheat)");
        }

        /// <summary>
        /// The invisible lip around a deck pen, and the rule for its gates.
        /// </summary>
        public static class Pens
        {
            /// <summary>The group it is listed under: fixed string, the same reason as above.</summary>
            public const string Section = "Pens";

            /// <summary>
            /// Above this ship speed the lip keeps animals aboard; at rest it is gone so they can leave.
            /// </summary>
            public static readonly KeelSetting<float> ContainmentSpeed = KeelSetting.Number(Section, "Containment Speed", 0.5f, 0f, 5f,
                SettingScope.ServerAuthoritative,
                "Ship speed in m/s above which the invisible lip along a deck pen's rails keeps jostled animals aboard. At rest the lip is gone so animals can leave.");

            /// <summary>
            /// A gate that refuses to open while the ship moves; closing always works.
            /// </summary>
            public static readonly KeelSetting<bool> GatesOpenAtRestOnly = KeelSetting.Toggle(
                Section, "Gates Open At Rest Only", false, SettingScope.ServerAuthoritative,
                "On: a pen gate refuses to open while the ship moves faster than Containment Speed. Closing always works.");
        }

        /// <summary>
        /// The Sailing skill and what it gives.
        /// </summary>
        public static class Sailing
        {
            /// <summary>The group it is listed under: fixed string, the same reason as above.</summary>
            public const string Section = "Sailing";

            /// <summary>
            /// The off switch for every Sailing perk and for Sailing experience.
            /// </summary>
            public static readonly KeelSetting<bool> Enabled = KeelSetting.Toggle(Section, "Sailing Enabled", true,
                SettingScope.ServerAuthoritative,
                "Every Sailing perk, Wind Call, Lookout and Sailing experience. Off keeps everyone's Sailing level.");

            public static readonly KeelSetting<float> ShipHealthAt100 = KeelSetting.Number(Section, "Ship Health At 100", 50f, 0f, 500f,
                SettingScope.ServerAuthoritative,
                "Percent more health for a ship built by a level 100 sailor, fixed by the builder's level when the ship is placed.");

            public static readonly KeelSetting<float> ShipSpeedAt100 = KeelSetting.Number(Section, "Ship Speed At 100", 20f, 0f, 200f,
                SettingScope.ServerAuthoritative,
                "Percent more top speed, under sail and at the oars, for a ship a level 100 sailor steers.");

            /// <summary>
            /// Measured against the game's own exploration radius.
            /// </summary>
            public static readonly KeelSetting<float> ExplorationRadiusAt100 = KeelSetting.Number(Section, "Exploration Radius At 100", 100f, 0f, 500f,
                SettingScope.ServerAuthoritative,
                "Percent larger map exploration radius while a level 100 sailor is aboard a ship (the game's radius is 100 m).");

            /// <summary>
            /// 0 turns it off.
            /// </summary>
            public static readonly KeelSetting<float> HelmExperiencePerKilometre = KeelSetting.Number(Section, "Helm Experience Per Kilometer", 40f, 0f, 1000f,
                SettingScope.ServerAuthoritative,
                "Sailing experience per kilometer a ship travels while you steer it. 0 turns it off.");

            public static readonly KeelSetting<float> CrewExperienceShare = KeelSetting.Number(Section, "Crew Experience Share", 25f, 0f, 100f,
                SettingScope.ServerAuthoritative,
                "Percent of the helmsman's experience everyone else aboard earns while someone steers. 0 turns it off.");
        }

        /// <summary>
        /// Wind Call's level, timing and presses.
        /// </summary>
        public static class WindCall
        {
            /// <summary>The group it is listed under: fixed string, the same reason as above.</summary>
            public const string Section = "Wind Call";

            /// <summary>
            /// Sailing level to call the wind: 0 puts it in reach of everyone, above 100 out
            /// of reach of everyone.
            /// </summary>
            public static readonly KeelSetting<float> Level = KeelSetting.Number(Section, "Wind Call Level", 25f, 0f, 101f,
                SettingScope.ServerAuthoritative,
                "Sailing level that unlocks Wind Call. 0 gives it to everyone; above 100 turns it off.");

            public static readonly KeelSetting<float> Duration = KeelSetting.Number(Section, "Wind Call Duration", 60f, 5f, 600f,
                SettingScope.ServerAuthoritative,
                "Seconds the called wind blows for everyone aboard that ship.");

            public static readonly KeelSetting<float> Cooldown = KeelSetting.Number(Section, "Wind Call Cooldown", 180f, 0f, 3600f,
                SettingScope.ServerAuthoritative,
                "Seconds before the same player can call the wind again.");

            public static readonly KeelSetting<string> Key = KeelSettings.Shortcut(Section, "Wind Call Key", "H",
                "Turns the wind to blow the way you look while you steer a ship. Your own key.");

            /// <summary>
            /// The gamepad chord for Wind Call. Empty by default, so nothing collides with steering.
            /// </summary>
            public static readonly KeelSetting<string> Pad = KeelSettings.Shortcut(Section, "Gamepad Wind Call", "",
                "Gamepad chord for Wind Call (Crucible pad buttons joined by +). Empty: none, so nothing collides with steering.");
        }

        /// <summary>
        /// Lookout's level, reach, timing and presses.
        /// </summary>
        public static class Lookout
        {
            /// <summary>The group it is listed under: fixed string, the same reason as above.</summary>
            public const string Section = "Lookout";

            public static readonly KeelSetting<float> Level = KeelSetting.Number(Section, "Lookout Level", 50f, 0f, 101f,
                SettingScope.ServerAuthoritative,
                "Sailing level that unlocks Lookout. 0 gives it to everyone; above 100 turns it off.");

            /// <summary>
            /// How far the pulse reaches from the ship, between 10 and 300 meters.
            /// </summary>
            public static readonly KeelSetting<float> Radius = KeelSetting.Number(Section, "Lookout Radius", 100f, 10f, 300f,
                SettingScope.ServerAuthoritative,
                "How far from the ship the Lookout pulse reaches, in meters.");

            public static readonly KeelSetting<float> Duration = KeelSetting.Number(Section, "Lookout Duration", 30f, 1f, 300f,
                SettingScope.ServerAuthoritative,
                "Seconds the enemies the pulse reached keep their name tags for everyone aboard.");

            public static readonly KeelSetting<float> Cooldown = KeelSetting.Number(Section, "Lookout Cooldown", 60f, 0f, 3600f,
                SettingScope.ServerAuthoritative,
                "Seconds before the same player can send the next pulse.");

            public static readonly KeelSetting<string> Key = KeelSettings.Shortcut(Section, "Lookout Key", "O",
                "Sends the Lookout pulse while you are aboard a ship. Your own key.");

            public static readonly KeelSetting<string> Pad = KeelSettings.Shortcut(Section, "Gamepad Lookout", "",
                "Gamepad chord for Lookout (Crucible pad buttons joined by +). Empty: none.");
        }

        /// <summary>
        /// What Keel puts on the screen. Local: each player's own.
        /// </summary>
        public static class Display
        {
            /// <summary>The group it is listed under: fixed string, the same reason as above.</summary>
            public const string Section = "Display";

            public static readonly KeelSetting<bool> ShipPanel = KeelSetting.Toggle(Section, "Ship Panel", true,
                SettingScope.Local,
                "A panel under the minimap while you are aboard: speed, speed against vanilla, exploration radius and your Sailing abilities.");

            public static readonly KeelSetting<SpeedUnit> SpeedUnit = KeelSetting.Choice(Section, "Speed Unit",
                ZalraRia.Keel.Config.SpeedUnit.KilometersPerHour, SettingScope.Local,
                "How the ship panel shows speed: meters per second (MetersPerSecond), knots (Knots) or kilometers per hour (KilometersPerHour).");

            public static readonly KeelSetting<float> BoatCameraMaxDistance = KeelSetting.Number(Section, "Boat Camera Max Distance", 16f, 8f, 40f,
                SettingScope.Local,
                "How far the camera may zoom out while you steer, in meters. 16 is the game's own limit; try 24 for the biggest ships.");

            /// <summary>
            /// Sail opacity of the ship you steer; other ships are unchanged.
            /// </summary>
            public static readonly KeelSetting<float> SailOpacity = KeelSetting.Number(Section, "Sail Opacity", 1f, 0f, 1f,
                SettingScope.Local,
                "Sail opacity of the ship you steer: 1 as the game draws it, lower is see-through, 0 hides it. Other ships are unchanged.");

            public static readonly KeelSetting<bool> SailOpacityBothSides = KeelSetting.Toggle(Section, "Sail Opacity Both Sides", false,
                SettingScope.Local,
                "Off: only the side of the sail you see from the rudder is see-through. On: both sides.");

            public static readonly KeelSetting<bool> SailOpacityOnDeck = KeelSetting.Toggle(Section, "Sail Opacity On Deck", false,
                SettingScope.Local,
                "Sail Opacity always applies at the rudder. On: also anywhere on the deck.");

            public static readonly KeelSetting<bool> NameVanillaShips = KeelSetting.Toggle(Section, "Name Vanilla Ships", true,
                SettingScope.Local,
                "Vanilla rudders and holds name their ship too: \"Use rudder (Karve)\", \"Karve Storage\".");
        }

        /// <summary>
        /// The cheats.
        /// </summary>
        public static class Cheats
        {
            /// <summary>
            /// The group it is listed under: fixed string, the same reason as above.
            /// </summary>
            public const string Section = "Cheats";

            /// <summary>Cheat scope.</summary>
            public static readonly KeelSetting<bool> AshlandsImmuneShips = KeelSetting.Toggle(Section, "Ashlands Immune Ships", false,
                SettingScope.Cheat,
                "Cheat. The ships on Ashlands Immune List sail the burning Ashlands ocean unharmed. "
                + "This removes the progression gate that makes the Drakkar necessary, with the ocean effects and world key it triggers.",
                false);

            /// <summary>
            /// Ship prefab names separated by commas, or * for every ship, stored normalized.
            /// </summary>
            public static readonly KeelSetting<string> AshlandsImmuneList = KeelSetting.Text(Section, "Ashlands Immune List", ShipList.Every.ToString(),
                SettingScope.ServerAuthoritative,
                "Ship prefab names separated by commas, or * for every ship. Acts only while Ashlands Immune Ships is on.",
                ShipList.Normalize);

            /// <summary>Cheat scope.</summary>
            public static readonly KeelSetting<bool> InvulnerableShips = KeelSetting.Toggle(Section, "Invulnerable Ships", false,
                SettingScope.Cheat,
                "Cheat. The ships on Invulnerable List take no damage of any kind: hits, collisions, weather or the Ashlands ocean.",
                false);

            /// <summary>As <see cref="AshlandsImmuneList"/>: one notation for both lists.</summary>
            public static readonly KeelSetting<string> InvulnerableList = KeelSetting.Text(Section, "Invulnerable List", ShipList.Every.ToString(),
                SettingScope.ServerAuthoritative,
                "Ship prefab names separated by commas, or * for every ship. Acts only while Invulnerable Ships is on.",
                ShipList.Normalize);

            /// <summary>Cheat scope. The wind it changes is the helmsman's own.</summary>
            public static readonly KeelSetting<bool> Tailwind = KeelSetting.Toggle(Section, "Tailwind", false,
                SettingScope.Cheat,
                "Cheat. The wind always blows from behind the ship you steer, for you alone: your sail fills whichever way you head. Other players' wind is unchanged.",
                false);

            /// <summary>
            /// Cheat scope.
            /// </summary>
            public static readonly KeelSetting<bool> FastSailing = KeelSetting.Toggle(Section, "Fast Sailing", false,
                SettingScope.Cheat,
                "Cheat. The ship you steer sails at up to twice its top speed. Acts on the machine that moves the ship, which is usually the helmsman's.",
                false);
        }
    }
}
