/*
 * Tests for the settings table, the rules each setting declaration must keep, how values are
 * normalised, which BlockReason a session gets, ship-name lists, and the host lock list with its
 * one-line value encoding. The lock tests run in order: parse a lock list through a name resolver,
 * Compose the host's own values into a line, Decode it, then ask PlayerLocks whether a player's
 * setting is held at the host's value. Setting instances are shared, so several checks use
 * Assert.Same rather than equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Localization;

namespace Keel.Tests.Library
{
    public class SettingsTableTests
    {
        [Fact]
        public void EveryDefaultPassesItsOwnRuleAndEveryIdIsFound()
        {
            var all = KeelSettings.All;
            // Adding a setting anywhere in the table without changing this count makes the test
            // fail.
            Assert.Equal(KeelSettings.General.Count + 8 * 10 + 3, all.Count); // a pen setting on the three pen ships
            foreach (var s in all)
            {
                // A default that its own rule would change is out of its range, so normalising
                // every default must give it back unchanged.
                Assert.Equal(s.DefaultValue, s.NormalizeBoxed(s.DefaultValue));
                // Find trims and ignores case, and it returns the very instance held in All rather
                // than a copy.
                Assert.Same(s, KeelSettings.Find(" " + s.Id.ToUpperInvariant() + " "));
                // Only cheat-scoped settings carry a SafeValue, and it must equal their default.
                // They are also never hidden, which matches the declaration rules refused in
                // KeelSettingTests.
                if (s.Scope == SettingScope.Cheat)
                {
                    Assert.Equal(s.DefaultValue, s.SafeValue);
                    Assert.False(s.Hidden);
                }
                else Assert.Null(s.SafeValue);
            }
            // An unknown id gives null and does not throw.
            Assert.Null(KeelSettings.Find("Display.Nothing"));
        }

        [Fact]
        public void CatalogSettingsFollowTheirShip()
        {
            // Every ship's name and description key must exist in the localisation key table
            // collected here.
            var keys = KeelTextKeys.All.Select(k => k.Key).ToHashSet();
            // Each KeelShip value maps to the ShipType at the same integer index in
            // ShipCatalog.All, so the enum order and the catalog order have to stay aligned.
            foreach (KeelShip ship in Enum.GetValues(typeof(KeelShip)))
            {
                var c = KeelSettings.Catalog(ship);
                Assert.Equal(ship, c.Type.Ship);
                Assert.Same(c.Type, ShipCatalog.All[(int)ship]);
                Assert.Equal(c.Type.Name, c.Enabled.Section);
                // PenCapacity is present exactly when the ship type has a pen, and is null
                // otherwise.
                Assert.Equal(c.Type.HasPen, c.PenCapacity != null);
                Assert.Contains(c.Type.TextKey, keys);
                Assert.Contains(c.Type.DescriptionKey, keys);
                // Prefab lookup must round-trip to the same type. A name outside the catalog, like
                // "Karve" below, fails the lookup.
                Assert.True(ShipCatalog.TryGetByPrefab(c.Type.Prefab, out var found) && found == c.Type);
            }
            Assert.Equal(new[] { KeelShip.Knarr, KeelShip.BigBusse, KeelShip.SmallByrding },
                ShipCatalog.All.Where(t => t.HasPen).Select(t => t.Ship));
            Assert.False(ShipCatalog.TryGetByPrefab("Karve", out _));

            var knarr = KeelSettings.Catalog(KeelShip.Knarr);
            // Recipe text is only trimmed. An all-space hull colour becomes empty, a colour name
            // becomes a six-digit hex string, and an empty sail colour falls back to its default
            // hex.
            Assert.Equal("Wood:2", knarr.Recipe.Normalize("  Wood:2 "));
            Assert.Equal("", knarr.HullColor.Normalize(" "));
            Assert.Equal("7A4A2A", knarr.HullColor.Normalize("brown"));
            Assert.Equal("E8DCC0", knarr.SailColor.Normalize(""));
            // Numbers above range clamp to the top: a width of 7 becomes 2, 20 cargo columns
            // become 12, and a pen capacity of 99 becomes 40.
            Assert.Equal(2f, knarr.Width.Normalize(7f));
            Assert.Equal(12, knarr.CargoColumns.Normalize(20));
            Assert.Equal(40, knarr.PenCapacity.Normalize(99));
        }

        [Fact]
        public void ShipTypeDefaultsScaleTheVanillaHull()
        {
            var fast = ShipCatalog.All[(int)KeelShip.FastKarve];
            Assert.Equal("Keel_FastKarve", fast.Prefab);
            // For a base of 2 the expected sail force is 1.5625 × 2 = 3.125. Rudder speed scales
            // linearly instead, so 3 × 1.2 = 3.6.
            Assert.Equal(1.5625f * 2f, fast.DefaultSailForce(2f), 5); // speed 1.25, squared
            Assert.Equal(1.2f * 3f, fast.DefaultRudderSpeed(3f), 5);
        }
    }

    public class KeelSettingTests
    {
        [Fact]
        public void DeclarationsBreakingARuleAreRefused()
        {
            // Each call breaks one rule and must throw. The cheat rules are: a cheat with no safe
            // value, a cheat whose safe value differs from its default, a local setting given a
            // safe value, and a hidden cheat.
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle("S", "K", false, SettingScope.Cheat, "d"));
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle("S", "K", true, SettingScope.Cheat, "d", false));
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle("S", "K", false, SettingScope.Local, "d", false));
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle("S", "K", false, SettingScope.Cheat, "d", false, hidden: true));
            // Ranges must hold their default and need min ≤ max. Number bounds may not be infinite
            // or NaN.
            Assert.Throws<ArgumentException>(() => KeelSetting.Integer("S", "K", 20, 0, 10, SettingScope.Local, "d"));
            Assert.Throws<ArgumentException>(() => KeelSetting.Integer("S", "K", 5, 10, 0, SettingScope.Local, "d"));
            Assert.Throws<ArgumentException>(() => KeelSetting.Number("S", "K", 1f, 0f, float.PositiveInfinity, SettingScope.Local, "d"));
            Assert.Throws<ArgumentException>(() => KeelSetting.Number("S", "K", 1f, 0f, float.NaN, SettingScope.Local, "d"));
            // A text default that its own normaliser would change (" x" trims to "x") is refused.
            Assert.Throws<ArgumentException>(() => KeelSetting.Text("S", "K", " x", SettingScope.Local, "d", v => v.Trim()));
            // A padded section, a blank description and an undefined scope value all throw
            // ArgumentException. A null normaliser throws ArgumentNullException instead.
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle(" S", "K", false, SettingScope.Local, "d"));
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle("S", "K", false, SettingScope.Local, " "));
            Assert.Throws<ArgumentException>(() => KeelSetting.Toggle("S", "K", false, (SettingScope)9, "d"));
            Assert.Throws<ArgumentNullException>(() => KeelSetting.Text("S", "K", "", SettingScope.Local, "d", null));
            // ToString gives Section.Key, then the scope and a hidden marker in brackets.
            Assert.Equal("S.K (Local, hidden)", KeelSetting.Toggle("S", "K", false, SettingScope.Local, "d", hidden: true).ToString());
        }

        [Fact]
        public void ValuesNormaliseByTheirRule()
        {
            // With range 1..5 and default 2, finite values clamp to a bound, but NaN and both
            // infinities fall back to the default. So negative infinity gives 2, not the minimum
            // 1.
            var number = KeelSetting.Number("S", "N", 2f, 1f, 5f, SettingScope.ServerAuthoritative, "d");
            Assert.Equal(5f, number.Normalize(9f));
            Assert.Equal(1f, number.Normalize(-3f));
            Assert.Equal(2f, number.Normalize(float.NaN));
            Assert.Equal(2f, number.Normalize(float.NegativeInfinity));
            // A boxed value of the wrong type, here the string "3", is not parsed and gives the
            // default.
            Assert.Equal(2f, number.NormalizeBoxed("3"));
            Assert.Equal((1f, 5f), ((float)number.Minimum, (float)number.Maximum));
            var choice = KeelSetting.Choice("S", "C", SpeedUnit.Knots, SettingScope.Local, "d");
            // An undefined enum value falls back to the default. Choices lists the enum names in
            // declaration order, and a choice has no Minimum.
            Assert.Equal(SpeedUnit.Knots, choice.Normalize((SpeedUnit)42));
            Assert.Equal(new[] { "MetersPerSecond", "Knots", "KilometersPerHour" }, choice.Choices);
            Assert.Null(choice.Minimum);
        }

        [Fact]
        public void CheatsReadSafeWhileLockedAndListsOnlyWhileOn()
        {
            var cheat = KeelSettings.Cheats.InvulnerableShips;
            var list = KeelSettings.Cheats.InvulnerableList;
            // When the second flag is set, the cheat reads as its safe value (off) even though the
            // third argument is true. Passing a non-cheat setting throws.
            Assert.False(KeelCheats.Effective(cheat, true, true));
            Assert.True(KeelCheats.Effective(cheat, false, true));
            Assert.Throws<ArgumentException>(() => KeelCheats.Effective(KeelSettings.Display.ShipPanel, false, true));
            // While the cheat is in effect, the list text is parsed with repeats dropped.
            // Otherwise the shared Empty list comes back, even for "*". Only a ship-list setting
            // is accepted as the list, so passing WindCall.Key throws.
            Assert.Equal(new[] { "Karve" }, KeelCheats.ShipsInEffect(cheat, false, true, list, "Karve, Karve").Names);
            Assert.Same(ShipList.Empty, KeelCheats.ShipsInEffect(cheat, true, true, list, "Karve"));
            Assert.Same(ShipList.Empty, KeelCheats.ShipsInEffect(cheat, false, false, list, "*"));
            Assert.Throws<ArgumentException>(() => KeelCheats.ShipsInEffect(cheat, false, true, KeelSettings.WindCall.Key, "H"));
        }
    }

    public class SettingAccessTests
    {
        /// <summary>
        /// Builds a remote-client session on the given server kind, with or without admin.
        /// </summary>
        static SessionFacts Client(ServerKind server, bool admin) => new SessionFacts(SessionKind.RemoteClient, server, admin);

        [Fact]
        public void DecideNamesWhyAClientMayNotChangeASetting()
        {
            // Single player never blocks any scope, even when its facts say Vanilla and not admin.
            // A Local setting is never blocked for a remote client either.
            foreach (SettingScope scope in Enum.GetValues(typeof(SettingScope)))
            {
                Assert.Equal(BlockReason.None, SettingAccess.Decide(scope, SessionFacts.SinglePlayer));
                Assert.Equal(BlockReason.None, SettingAccess.Decide(scope, new SessionFacts(SessionKind.SinglePlayer, ServerKind.Vanilla, false)));
                Assert.Equal(BlockReason.None, SettingAccess.Decide(SettingScope.Local, Client(ServerKind.Vanilla, false)));
            }
            // An unknown server gives AuthorityPending even for an admin, so the server kind is
            // checked before the admin flag. A non-admin on a Keel server gets NotAdmin for a
            // cheat but SetByServer for a server-authoritative setting.
            Assert.Equal(BlockReason.AuthorityPending, SettingAccess.Decide(SettingScope.Cheat, Client(ServerKind.Unknown, true)));
            Assert.Equal(BlockReason.VanillaServer, SettingAccess.Decide(SettingScope.ServerAuthoritative, Client(ServerKind.Vanilla, true)));
            Assert.Equal(BlockReason.ProductDisabled, SettingAccess.Decide(SettingScope.Cheat, Client(ServerKind.CrucibleWithoutKeel, true)));
            Assert.Equal(BlockReason.None, SettingAccess.Decide(SettingScope.Cheat, Client(ServerKind.Keel, true)));
            Assert.Equal(BlockReason.NotAdmin, SettingAccess.Decide(SettingScope.Cheat, Client(ServerKind.Keel, false)));
            Assert.Equal(BlockReason.SetByServer, SettingAccess.Decide(SettingScope.ServerAuthoritative, Client(ServerKind.Keel, false)));
        }

        [Fact]
        public void CheatsLockOnAnyServerButKeel()
        {
            // CheatLocked ignores the admin flag: cheats are locked for every remote client whose
            // server is not Keel, and unlocked in single player and on Keel.
            Assert.False(SettingAccess.CheatLocked(SessionFacts.SinglePlayer));
            Assert.False(SettingAccess.CheatLocked(Client(ServerKind.Keel, false)));
            Assert.True(SettingAccess.CheatLocked(Client(ServerKind.Unknown, true)));
            Assert.True(SettingAccess.CheatLocked(Client(ServerKind.Vanilla, true)));
            Assert.True(SettingAccess.CheatLocked(Client(ServerKind.CrucibleWithoutKeel, true)));
        }
    }

    public class ShipListTests
    {
        [Fact]
        public void ParsesNamesInOrderWithoutRepeats()
        {
            // Parsing trims each name, drops empty entries and later repeats, and keeps first-seen
            // order. Matching is case-sensitive, so "karve" fails, and null never matches. An
            // input with no names gives the shared Empty instance.
            var list = ShipList.Parse(" Karve, VikingShip ,Karve,, ");
            Assert.Equal(new[] { "Karve", "VikingShip" }, list.Names);
            Assert.Equal("Karve, VikingShip", list.ToString());
            Assert.True(list.Matches("VikingShip"));
            Assert.False(list.Matches("karve"));
            Assert.False(list.Matches("Raft"));
            Assert.False(list.Matches(null));
            Assert.Equal("a, b", ShipList.Normalize("a,b , a"));
            Assert.Same(ShipList.Empty, ShipList.Parse(" , "));
        }

        [Fact]
        public void AStarAnywhereIsEveryShip()
        {
            // A "*" anywhere makes the whole list the shared Every instance, whatever other names
            // are present. Every matches any non-empty name but not "".
            var list = ShipList.Parse("Karve, * ,Raft");
            Assert.Same(ShipList.Every, list);
            Assert.True(list.Matches("Anything"));
            Assert.False(list.Matches(""));
            Assert.Equal("*", ShipList.Normalize("Raft,*"));
        }
    }

    public class LockTests
    {
        /// <summary>
        /// Keys are canonical ids, and the values say whether an id may be locked.
        /// </summary>
        static readonly Dictionary<string, bool> Known = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "Display.Ship Panel", true }, { "Display.Sail Opacity", true }, { "Cheats.Tailwind", false },
        };

        /// <summary>
        /// Resolves a name case-insensitively to its canonical id and lockable flag, or to null
        /// when unknown; LockList.Parse calls it for each name.
        /// </summary>
        static LockTarget? Find(string name) =>
            Known.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) is string id
                ? new LockTarget(id, Known[id]) : (LockTarget?)null;

        [Fact]
        public void LockListSortsNamesIntoLockedUnknownAndNotLockable()
        {
            // Names are trimmed and resolved, and stored under their canonical spelling. Repeats
            // are dropped ignoring case, so "nope" joins "Nope" only once, in the first spelling
            // seen. Known but unlockable ids go to NotLockable.
            var list = LockList.Parse("display.ship panel, Nope, Cheats.Tailwind,, DISPLAY.SHIP PANEL,nope", Find);
            Assert.Equal(new[] { "Display.Ship Panel" }, list.Locked);
            Assert.Equal(new[] { "Nope" }, list.Unknown);
            Assert.Equal(new[] { "Cheats.Tailwind" }, list.NotLockable);
            // IsLocked trims and ignores case, and is false for null and for unlockable ids.
            Assert.True(list.IsLocked(" display.SHIP panel "));
            Assert.False(list.IsLocked("Cheats.Tailwind"));
            Assert.False(list.IsLocked(null));
            // Describe gives the locked count, then only the non-empty unknown and not-lockable
            // lists.
            Assert.Equal("1 locked; unknown: Nope; not lockable: Cheats.Tailwind", list.Describe());
            Assert.Same(LockList.Empty, LockList.Parse(" , ", Find));
            Assert.Equal("0 locked", LockList.Empty.Describe());
        }

        [Fact]
        public void LockedValuesRoundTripAndSkipDamagedPairs()
        {
            var pairs = new[]
            {
                new KeyValuePair<string, string>("a;b", "x=y\\z"),
                new KeyValuePair<string, string>("Empty", null),
            };
            var line = LockedValues.Encode(pairs);
            // Semicolon, equals sign and backslash are escaped with a backslash, and a null value
            // is written as empty. Decoding gives a case-insensitive dictionary, so "A;B" finds
            // "a;b".
            Assert.Equal("a\\;b=x\\=y\\\\z;Empty=", line);
            var back = LockedValues.Decode(line);
            Assert.Equal("x=y\\z", back["A;B"]);
            Assert.Equal("", back["empty"]);

            // After decoding, only the first pair survives. The pairs after it are a
            // case-insensitive repeat, an empty key, a pair without '=', a second unescaped '=',
            // and a trailing lone backslash. Null input decodes to an empty dictionary.
            var damaged = LockedValues.Decode("one=1; One =2;=3;two;three=a=b;four=4\\");
            Assert.Equal(new[] { "one" }, damaged.Keys);
            Assert.Equal("1", damaged["ONE"]);
            Assert.Empty(LockedValues.Decode(null));
        }

        [Fact]
        public void ComposedLineLocksPlayerSettingsToTheHostsValue()
        {
            var list = LockList.Parse("Display.Ship Panel, Display.Sail Opacity", Find);
            var own = new Dictionary<string, string> { { "Display.Ship Panel", "false" } };
            // Compose asks the getter for each locked id and leaves out ids whose value is null.
            // That is why Sail Opacity is missing from the line.
            var line = LockedValues.Compose(list, id => own.TryGetValue(id, out var v) ? v : null);
            Assert.Equal("Display.Ship Panel=false", line);
            var values = LockedValues.Decode(line);

            // Evaluate trims and ignores case. It reports Locked with the host's text only when
            // the id is in the lock list, the second argument is true and the host sent a value.
            // An empty lock list leaves ServerText null.
            var locked = PlayerLocks.Evaluate(" display.ship panel", true, list, values);
            Assert.True(locked.Locked);
            Assert.Equal("false", locked.ServerText);
            Assert.Equal("Locked (false)", locked.ToString());
            Assert.False(PlayerLocks.Evaluate("Display.Ship Panel", false, list, values).Locked);
            Assert.False(PlayerLocks.Evaluate("Display.Sail Opacity", true, list, values).Locked); // no value sent
            var own2 = PlayerLocks.Evaluate("Display.Ship Panel", true, LockList.Empty, values);
            Assert.False(own2.Locked);
            Assert.Null(own2.ServerText);
        }
    }
}
