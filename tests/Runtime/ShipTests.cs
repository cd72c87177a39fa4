/*
 * Builds a KeelWorld, changes Keel config entries through KeelWorld.Set, runs world.Frames() so
 * the changes take effect, then checks prefabs, placed ships and the Hammer piece table. Each
 * world is disposed by its using declaration at the end of its method. The helpers at the bottom
 * read a piece's recipe as comma-joined "Item:amount" text, measure the health lost to a 100-point
 * blunt hit, and compare colours to three decimals.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Runtime;
using ZalraRia.Keel.Tuning;

namespace Keel.Tests.Runtime;

public class ShipTests
{
    [Fact]
    public void Job6_CatalogShipsJoinTheHammerInOrderWithRecipeHealthSpeedAndRudder()
    {
        using var world = new KeelWorld();
        // Hammer is a local function, so each call reads the table as it stands after the latest
        // Frames rather than a snapshot.
        string[] Hammer() => PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.name).ToArray();
        var catalog = ShipCatalog.All.Select(t => t.Prefab).ToArray();
        // Catalog ships must follow the seven existing entries, in catalog order.
        Assert.Equal(new[] { "piece_workbench", "wood_pole", "wood_beam", "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" }
            .Concat(catalog), Hammer());
        foreach (var type in ShipCatalog.All)
        {
            var prefab = PrefabManager.Instance.GetPrefab(type.Prefab);
            var ship = prefab.GetComponent<Ship>();
            var hull = GameHost.Prefabs[type.BaseHull].GetComponent<Ship>();
            // The sail must sit directly under the prefab root and keep the base hull's sail name.
            Assert.True(ship.m_sailObject.transform.parent == prefab.transform && ship.m_sailObject.name == hull.m_sailObject.name);
            Assert.Equal(type.Recipe, Recipe(prefab));
            Assert.Equal(type.Health, prefab.GetComponent<WearNTear>().m_health);
            // Sail force and rudder speed are derived from the base hull's own values by the
            // type's defaults and compared to six decimals.
            Assert.Equal(type.DefaultSailForce(hull.m_sailForceFactor), ship.m_sailForceFactor, 6);
            Assert.Equal(type.DefaultRudderSpeed(hull.m_rudderSpeed), ship.m_rudderSpeed, 6);
        }

        var karve = KeelSettings.Catalog(KeelShip.FastKarve);
        var fast = PrefabManager.Instance.GetPrefab("Keel_FastKarve");
        KeelWorld.Set(karve.Recipe, "Wood:5,Resin:2");
        world.Frames();
        Assert.Equal("Wood:5,Resin:2", Recipe(fast));
        // Two invalid cases: an unknown item, and six entries against a five-item limit. Each must
        // fall back to the default recipe and log the reason.
        foreach (var (text, reason) in new[] { ("Foo:3", "unknown item \"Foo\""), ("Wood:1,Resin:1,FineWood:1,RoundLog:1,DeerHide:1,TrollHide:1", "more than five items") })
        {
            KeelWorld.Set(karve.Recipe, text);
            world.Frames();
            // The fallback is compared with the first catalog entry's recipe, so Fast Karve is
            // expected at index 0.
            Assert.Equal(ShipCatalog.All[0].Recipe, Recipe(fast));
            Assert.Contains($"Fast Karve: the configured recipe is invalid ({reason}); the default recipe is used.", world.Log);
        }

        // Disabling removes the piece. Re-enabling must restore it at its catalog position, which
        // the Skip(7) sequence check proves, rather than appending it.
        KeelWorld.Set(KeelSettings.Catalog(KeelShip.Byrding).Enabled, false);
        world.Frames();
        Assert.DoesNotContain("Keel_Byrding", Hammer());
        KeelWorld.Set(KeelSettings.Catalog(KeelShip.Byrding).Enabled, true);
        world.Frames();
        Assert.Equal(catalog, Hammer().Skip(7));
    }

    [Fact]
    public void Job7_ShapeResizesPrefabAndLiveShipAndTheHoldKeepsWhatItsItemsStandOn()
    {
        using var world = new KeelWorld();
        var s = KeelSettings.Catalog(KeelShip.Knarr);
        var prefab = PrefabManager.Instance.GetPrefab("Keel_Knarr");
        var ship = world.Sail("Keel_Knarr", helm: false);
        var hold = ship.GetComponentInChildren<Container>();
        // The Knarr hold starts at 8 columns by 4 rows.
        Assert.Equal((8, 4), (hold.m_width, hold.m_height));
        hold.GetInventory().AddItem(GameHost.Prefabs["Wood"], 1);
        // An item at column 6, row 2 needs a grid of at least 7 by 3 to keep its cell.
        hold.GetInventory().GetAllItems()[0].m_gridPos = new Vector2i(6, 2);

        KeelWorld.Set(s.Width, 1.5f);
        KeelWorld.Set(s.Length, 0.8f);
        KeelWorld.Set(s.Scale, 2f);
        KeelWorld.Set(s.CargoColumns, 3);
        KeelWorld.Set(s.CargoRows, 2);
        world.Frames();
        // Expected scale: x = width 1.5 × scale 2 = 3, y = scale 2, z = length 0.8 × 2 = 1.6.
        // Rounding to four decimals absorbs float error.
        foreach (var scale in new[] { prefab.transform.localScale, ship.transform.localScale })
            Assert.Equal((3f, 2f, 1.6f), ((float)Math.Round(scale.x, 4), (float)Math.Round(scale.y, 4), (float)Math.Round(scale.z, 4)));
        // A ship placed after the change has an empty hold, so it takes the configured 3 by 2
        // exactly.
        var empty = GameHost.Place("Keel_Knarr", new Vector3(40f, 0f, 0f)).GetComponentInChildren<Container>();
        world.Frames();
        Assert.Equal((3, 2), (prefab.GetComponentInChildren<Container>(true).m_width, prefab.GetComponentInChildren<Container>(true).m_height));
        Assert.Equal((3, 2), (empty.m_width, empty.m_height));
        // The live hold is limited by its item at (6,2): max(3, 6+1) = 7 columns and max(2, 2+1) =
        // 3 rows. The container and its inventory must agree.
        Assert.Equal((7, 3), (hold.m_width, hold.m_height));
        Assert.Equal((7, 3), (hold.GetInventory().GetWidth(), hold.GetInventory().GetHeight()));
    }

    [Fact]
    public void Job8_PaintTintsSailAndHullAndStripesACopyOfTheHullTexture()
    {
        using var world = new KeelWorld();
        var s = KeelSettings.Catalog(KeelShip.FastKarve);
        var ship = PrefabManager.Instance.GetPrefab("Keel_FastKarve").GetComponent<Ship>();
        var hull = ship.GetComponent<WearNTear>().m_new.GetComponentInChildren<MeshRenderer>(true);
        // The vanilla Karve texture is read here so the check below can prove that striping leaves
        // it untouched.
        var original = (Texture2D)GameHost.Prefabs["Karve"].GetComponent<WearNTear>().m_new.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.mainTexture;
        var before = original.GetPixels32();

        KeelWorld.Set(s.SailColor, "FF8000");
        KeelWorld.Set(s.HullColor, "80FF40");
        world.Frames();
        // "FF8000" gives (1, 128/255, 0) and "80FF40" gives (128/255, 1, 64/255).
        Near(new Color(1f, 128 / 255f, 0f), ship.m_sailObject.GetComponent<MeshRenderer>().sharedMaterial.color);
        Near(new Color(128 / 255f, 1f, 64 / 255f), hull.sharedMaterial.color);
        // The mast stays white, so only the sail and hull are tinted.
        Near(Color.white, ship.m_mastObject.GetComponent<MeshRenderer>().sharedMaterial.color);

        KeelWorld.Set(s.HullStripes, 2);
        world.Frames();
        var copy = (Texture2D)hull.sharedMaterial.mainTexture;
        // Stripes go onto a new texture, and the original's pixels stay unchanged.
        Assert.NotSame(original, copy);
        Assert.Equal(before, original.GetPixels32());
        var after = copy.GetPixels32();
        int w = copy.width, h = copy.height;
        // A row must differ from the original exactly when HullPaint.Painted is true at the row's
        // centre fraction (y + 0.5) / h with two stripes. For h = 4, row 0 is sampled at 0.125.
        for (int y = 0; y < h; y++)
        {
            var row = Enumerable.Range(y * w, w);
            Assert.Equal(HullPaint.Painted((y + .5f) / h, 2), row.Any(i => !after[i].Equals(before[i])));
        }
    }

    [Fact]
    public void Job9_RudderAndHoldCarryTheShipsName()
    {
        using var world = new KeelWorld();
        var knarr = world.Sail("Keel_Knarr");
        // The catalog ship's name appears in the rudder's hover text and in its storage name.
        Assert.Contains("Use rudder (Knarr)", knarr.m_shipControlls.GetHoverText());
        Assert.Equal("Knarr Storage", knarr.GetComponentInChildren<Container>().m_name);

        var karve = GameHost.Place("Karve", new Vector3(40f, 0f, 0f)).GetComponent<Ship>();
        world.Frames();
        // With the default setting, vanilla ships are named too.
        Assert.Equal("Use rudder (Karve)", karve.m_shipControlls.GetHoverName());
        Assert.Equal("Karve Storage", karve.GetComponentInChildren<Container>().m_name);
        // Turning naming off for vanilla ships restores the Karve's stock labels, while the Knarr
        // keeps its name.
        KeelWorld.Set(KeelSettings.Display.NameVanillaShips, false);
        world.Frames();
        Assert.Equal("Rudder", karve.m_shipControlls.GetHoverName());
        Assert.Equal("$ship_storage", karve.GetComponentInChildren<Container>().m_name);
        Assert.Equal("Knarr Storage", knarr.GetComponentInChildren<Container>().m_name);
    }

    [Fact]
    public void Job10_PenGatesOpenThroughTheAuthorityRefuseWhileMovingAndLipsHoldAnimals()
    {
        using var world = new KeelWorld();
        // Stays -1 unless the pen lease is requested; otherwise it holds the requested animal
        // limit.
        int leased = -1;
        // Registers a Shepherd product with the livestock pens capability. Its lease function
        // records the limit and returns a MemoryStream as the IDisposable, and its point lookup
        // returns null.
        var shepherd = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata("com.cyribex.shepherd", "Shepherd",
            new Version(1, 0), new Version(1, 0), new Version(1, 0), MultiplayerPolicy.RequiredSameVersion, "cyribex"));
        shepherd.AddCapability("cyribex.livestock.pens", new Version(1, 0), Tuple.Create<Func<ZNetView, Bounds, int, IDisposable>, Func<Vector3, Tuple<ZNetView, int, bool>>>(
            (view, box, limit) => { leased = limit; return new MemoryStream(); }, point => null));
        var ship = world.Sail("Keel_Knarr", helm: false);
        var pen = ship.GetComponentInChildren<KeelPen>();
        Assert.Equal(2, pen.Gates.Length);
        Assert.True(pen.Lips.Length > 0 && pen.GetComponentsInChildren<MeshRenderer>().Length > 16);
        // The Knarr pen must have leased a limit of 6.
        Assert.Equal(6, leased);
        var gates = pen.GetComponentsInChildren<KeelPenGate>();
        Assert.Equal(2, gates.Length);
        // No lip is enabled before any gate is used.
        Assert.All(pen.Lips, l => Assert.False(l.enabled));

        Assert.True(gates[0].Interact(Player.m_localPlayer, false, false));
        // Three frames let the gate request go through the authority before the state is read.
        world.Frames(3);
        Assert.True(pen.Open(0));

        // With the rest-only rule on and a forward speed of 3, opening gate 1 is refused and the
        // HUD shows the message.
        KeelWorld.Set(KeelSettings.Pens.GatesOpenAtRestOnly, true);
        ship.m_body.linearVelocity = ship.transform.forward * 3f;
        gates[1].Interact(Player.m_localPlayer, false, false);
        world.Frames(3);
        Assert.False(pen.Open(1));
        Assert.Contains(MessageHud.instance.m_messages, m => m.m_text == "The gate stays shut while the ship is moving.");
        Assert.All(pen.Lips, l => Assert.False(l.enabled));

        // Closing the opened gate enables every lip.
        gates[0].Interact(Player.m_localPlayer, false, false);
        world.Frames(3);
        Assert.False(pen.Open(0));
        Assert.All(pen.Lips, l => Assert.True(l.enabled));
    }

    [Fact]
    public void Job11_ShipTuningReachesPrefabsLiveShipsCostsAndHits()
    {
        using var world = new KeelWorld();
        var cfg = File.ReadAllText(world.ConfigPath);
        // The config must hold a [Ships] section with one key per vanilla or catalog prefab for
        // each field.
        Assert.Contains("[Ships]", cfg);
        foreach (var prefab in new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" }.Concat(ShipCatalog.All.Select(t => t.Prefab)))
            foreach (var spec in ShipFields.All)
                Assert.Contains("\n" + ShipFields.Key(prefab, spec.Field) + " = ", cfg);

        var karve = world.Sail("Karve", helm: false);
        var longship = GameHost.Place("VikingShip", new Vector3(40f, 0f, 0f)).GetComponent<Ship>();
        world.Frames();
        // The per-ship 0.06 times the global multiplier of 2 gives the live Karve's 0.12.
        Ships("Karve.SailForce").BoxedValue = 0.06f;
        KeelWorld.Set(KeelSettings.Multipliers.SailForce, 2f);
        // A BuildCost of 2 doubles the Karve recipe; the Raft's 0.1 yields the reduced recipe
        // asserted below.
        Ships("Karve.BuildCost").BoxedValue = 2f;
        Ships("Raft.BuildCost").BoxedValue = 0.1f;
        // A DamageTaken of 0.5 halves the 100 blunt hit to 50.
        Ships("Karve.DamageTaken").BoxedValue = 0.5f;
        // Ashlands immunity reaches only the listed Karve, so the longship stays unready.
        KeelWorld.Set(KeelSettings.Cheats.AshlandsImmuneShips, true);
        KeelWorld.Set(KeelSettings.Cheats.AshlandsImmuneList, "Karve");
        world.Frames();
        Assert.Equal(0.12f, karve.m_sailForceFactor, 5);
        Assert.Equal("FineWood:60,DeerHide:20,Resin:40,BronzeNails:160", Recipe(GameHost.Prefabs["Karve"]));
        Assert.Equal("Wood:2,Resin:1,DeerHide:1", Recipe(GameHost.Prefabs["Raft"]));
        Assert.True(karve.m_ashlandsReady);
        Assert.False(longship.m_ashlandsReady);
        Assert.Equal(50f, Hit(karve));

        // The invulnerable list names only the Karve, so the longship still loses the full 100.
        KeelWorld.Set(KeelSettings.Cheats.InvulnerableShips, true);
        KeelWorld.Set(KeelSettings.Cheats.InvulnerableList, "Karve");
        world.Frames();
        Assert.Equal(0f, Hit(karve));
        Assert.Equal(100f, Hit(longship));
    }

    /// <summary>
    /// Looks up an entry in the Ships section by its key, such as "Karve.SailForce".
    /// </summary>
    private static ConfigEntryBase Ships(string key) => KeelWorld.Settings.File[new ConfigDefinition(ShipFields.Section, key)];

    /// <summary>
    /// Returns the health lost to one 100-point blunt hit, so any damage scaling shows up directly
    /// in the result.
    /// </summary>
    private static float Hit(Ship ship)
    {
        var wear = ship.GetComponent<WearNTear>();
        var health = wear.GetHealth();
        wear.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 100f } });
        return health - wear.GetHealth();
    }

    /// <summary>
    /// Joins the piece's resources in order, e.g. "Wood:5,Resin:2".
    /// </summary>
    private static string Recipe(GameObject prefab) =>
        string.Join(",", prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

    /// <summary>
    /// Compares red, green and blue to three decimals and ignores alpha.
    /// </summary>
    private static void Near(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 3);
        Assert.Equal(expected.g, actual.g, 3);
        Assert.Equal(expected.b, actual.b, 3);
    }
}
