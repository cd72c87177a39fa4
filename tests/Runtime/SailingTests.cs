using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Runtime;
using CrucibleHost = ZalraRia.Cyribex.Crucible.CrucibleHost;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using ZalraRia.Cyribex.Crucible;

namespace Keel.Tests.Runtime;

public class SailingTests : IDisposable
{
    const int SailingId = 1690349047;

    static Player Me => Player.m_localPlayer;

    static void Level(float level) => CrucibleHost.SetSkillLevel(Me, SailingId, level);

    /// <summary>Presses a key for one frame, as the player would.</summary>
    static void Press(KeyCode key)
    {
        EngineHost.PressKey(key);
        EngineHost.Frame();
        EngineHost.ReleaseKey(key);
    }

    /// <summary>The ability cooldowns are static on the game clock, which the stand-in restarts with every world.</summary>
    public SailingTests() => Dispose();

    public void Dispose()
    {
        KeelWindCall.Cooldown.Start(0f, 0f);
        KeelLookout.Cooldown.Start(0f, 0f);
    }

    /// <summary>Another product holds the feature's owner capability but does not run the feature now.</summary>
    static void OwnerAnswersNo(string feature) =>
        CruciblePlugin.Services.Register(new ProductMetadata("other." + feature, "Other", new Version(1, 0), null, null, MultiplayerPolicy.RequiredSameVersion, ""))
            .AddCapability<Func<bool>>(FeatureOwnerContract.Id(feature), FeatureOwnerContract.ContractVersion, () => false);

    static string LastMessage => MessageHud.instance.m_messages.Last().m_text;

    /// <summary>Sets full sail with the Forward button, then the speed the ship gains in one frame from rest.</summary>
    static float Gain(Ship ship)
    {
        for (int i = 0; ship.m_speed != Ship.Speed.Full && i < 4; i++)
        {
            GameHost.HoldButton("Forward", true);
            EngineHost.Frame();
            GameHost.HoldButton("Forward", false);
        }
        ship.m_body.linearVelocity = Vector3.zero;
        EngineHost.Frame();
        return ship.GetSpeed();
    }

    [Fact]
    public void Job12_SailingSkillGrowsAndRaisesHealthSpeedAndRadius()
    {
        using var world = new KeelWorld();
        Assert.Equal(SailingId, KeelSailing.Skill.Definition.Id);
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve("cyribex.explore.radius", ExploreRadiusContract.ContractVersion, out Func<float> radius));
        var ship = world.Sail("Keel_Knarr");
        Assert.Equal(1f, radius());

        // Sailing 59 m a second (the game moves the hull) earns experience at the helm: 3 x 59 m at 40 a km reach level 2.
        for (int i = 0; i < 4; i++)
        {
            ship.transform.position += ship.transform.forward * 59f;
            EngineHost.Frame(1f);
        }
        Assert.True(KeelSailing.Skill.Local() >= 2f);

        // The helmsman's level raises the sail force inside the fixed update only.
        Level(0f);
        float force = ship.m_sailForceFactor, slow = Gain(ship);
        Level(100f);
        float fast = Gain(ship);
        Assert.Equal(1.2f * 1.2f, fast / slow, 2);
        Assert.Equal(force, ship.m_sailForceFactor);
        Assert.Equal(2f, radius());
        // Another product holds the exploration radius but does not run it now: the level-100 helmsman explores twice as far.
        OwnerAnswersNo("explore_radius");
        EngineHost.Frame(3f);
        Assert.True(Minimap.instance.IsExplored(Me.transform.position + new Vector3(150f, 0f, 0f)));

        // A level-100 builder's ship has half again the health of a level-0 builder's.
        var built = GameHost.Place("Keel_Knarr", new Vector3(200f, 0f, 0f)).GetComponent<WearNTear>();
        Assert.Equal(ship.GetComponent<WearNTear>().m_health * 1.5f, built.m_health, 2);
    }

    [Fact]
    public void Job13_WindCallRefusesThenTurnsTheShipsWind()
    {
        using var world = new KeelWorld();
        var ship = world.Sail("Keel_Knarr");
        Press(KeyCode.H);
        Assert.Equal("Wind Call needs Sailing level 25.", LastMessage);

        // Looking east (the ship and its helmsman turned east), the call blows east.
        Level(30f);
        ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        world.Frames();
        Press(KeyCode.H);
        var zdo = ship.m_nview.GetZDO();
        var called = zdo.GetVec3("keel.wind_dir".GetStableHashCode(), Vector3.zero);
        Assert.Equal(1f, called.x, 3);
        Assert.Equal(0f, called.z, 3);
        Assert.Equal(ZNet.instance.GetTime().Ticks + 60 * TimeSpan.TicksPerSecond, zdo.GetLong("keel.wind_until".GetStableHashCode()), TimeSpan.TicksPerSecond / 10);
        Assert.Equal("You call the wind E for 60 s.", LastMessage);
        world.Frames();
        var env = EnvMan.instance;
        Assert.Equal(1f, env.m_windDir2.x, 3);
        Assert.Equal(0f, env.m_windDir2.z, 3);

        Press(KeyCode.H);
        Assert.Equal("Wind Call is ready in 180 s.", LastMessage);
    }

    [Fact]
    public void Job14_LookoutRingsPingsAndRevealsEnemiesInReach()
    {
        using var world = new KeelWorld();
        world.Sail("Keel_Knarr");
        var near = GameHost.SpawnEnemy(new Vector3(0f, 0f, 80f));
        var far = GameHost.SpawnEnemy(new Vector3(0f, 0f, 130f));
        Press(KeyCode.O);
        Assert.Equal("Lookout needs Sailing level 50.", LastMessage);

        Level(50f);
        Press(KeyCode.O);
        Assert.Equal("Lookout: 1 enemies sighted.", LastMessage);
        Assert.Single(UnityEngine.Object.FindObjectsByType<LookoutRing>(FindObjectsSortMode.None));
        Assert.Single(UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None));
        var huds = EnemyHud.instance.m_huds;
        Assert.True(huds.ContainsKey(near));
        Assert.False(huds.ContainsKey(far));
        Press(KeyCode.O);
        Assert.Equal("Lookout is ready in 60 s.", LastMessage);

        // The ring goes after its seconds; the hud stays for the duration (30 s), then goes.
        EngineHost.Frame(ZalraRia.Keel.Sailing.LookoutRules.RingSeconds);
        Assert.Empty(UnityEngine.Object.FindObjectsByType<LookoutRing>(FindObjectsSortMode.None));
        for (int i = 0; i < 3; i++) EngineHost.Frame(9f);
        Assert.True(huds.ContainsKey(near));
        for (int i = 0; i < 2; i++) EngineHost.Frame(9f);
        Assert.False(huds.ContainsKey(near));
    }

    static string Text(Transform root, string path) => root.Find(path).GetComponent<TMP_Text>().text;

    [Fact]
    public void Job15_ShipPanelShowsSpeedFactorRadiusAndAbilitiesUnderTheWind()
    {
        using var world = new KeelWorld();
        KeelWorld.Set(KeelSettings.Display.SpeedUnit, SpeedUnit.Knots);
        var ship = world.Sail("Keel_Knarr");
        Level(100f);
        KeelWindCall.Cooldown.Start(Time.time, 100f);
        for (int i = 0; i < 6; i++)
        {
            ship.m_body.linearVelocity = ship.transform.forward * 5f;
            world.Frames();
        }
        var panel = Hud.instance.m_rootObject.transform.Find("Keel_ShipPanel");
        Assert.True(panel.gameObject.activeSelf);
        Assert.Equal("Speed", Text(panel, "Content/Line0"));
        Assert.Equal("9.7 kn", Text(panel, "Content/Value0"));
        // The Knarr's sail force is 0.9 squared of its Longship hull's, the level-100 helmsman's factor 1.2.
        Assert.Equal("Speed factor", Text(panel, "Content/Line1"));
        Assert.Equal("x1.08", Text(panel, "Content/Value1"));
        Assert.Equal("Exploration radius", Text(panel, "Content/Line2"));
        Assert.Equal("200 m", Text(panel, "Content/Value2"));
        Assert.Equal("Wind Call is ready in 100 s.", Text(panel, "Content/WindCall/Label"));
        Assert.Equal("Lookout: Ready", Text(panel, "Content/Lookout/Label"));

        // Right-aligned with the wind indicator and below it.
        Vector3[] box = new Vector3[4], wind = new Vector3[4];
        ((RectTransform)panel).GetWorldCorners(box);
        Hud.instance.m_shipWindIndicatorRoot.GetWorldCorners(wind);
        Assert.Equal(wind[3].x, box[2].x, 0);
        Assert.True(box[1].y < wind[0].y);

        GameHost.LeaveShip();
        world.Frames();
        Assert.False(panel.gameObject.activeSelf);
    }

    /// <summary>Holds the wind at a direction and strength (the debug wind stops the weather retargeting it).</summary>
    static void Wind(float x, float z, float strength)
    {
        EnvMan.instance.m_debugWind = true;
        EnvMan.instance.m_wind = new Vector4(x, 0f, z, strength);
    }

    [Fact]
    public void Job16_WindSquareShowsStrengthAndTheArrowAgainstTheShip()
    {
        using var world = new KeelWorld();
        var ship = world.Sail("Keel_Knarr");
        Wind(1f, 0f, 0.734f);
        world.Frames(2);
        var square = KeelWindSquare.Square;
        Assert.Equal("73%", Text(square.Icon.transform.parent, "Value"));
        // Wind blowing east past a ship heading north: the arrow turns a quarter (z -90); blowing west past one heading east, a half.
        Assert.Equal(270f, square.Icon.rectTransform.localEulerAngles.z, 1);
        ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Wind(-1f, 0f, 0.2f);
        world.Frames(2);
        Assert.Equal("20%", Text(square.Icon.transform.parent, "Value"));
        Assert.Equal(180f, square.Icon.rectTransform.localEulerAngles.z, 1);
    }

    [Fact]
    public void Job17_CompassDialRingsTheWindIndicatorAndTurnsWithTheCamera()
    {
        using var world = new KeelWorld();
        var ship = world.Sail("Keel_Knarr");
        world.Frames();
        var wind = Hud.instance.m_shipWindIndicatorRoot;
        var dial = wind.parent.Find("Keel_DialFrame");
        Assert.True(dial.gameObject.activeInHierarchy);
        Assert.Equal(wind.TransformPoint(wind.rect.center), dial.position);
        var rose = dial.Find("Rose");
        Assert.Equal(new[] { "N", "E", "S", "W" }, rose.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>().text));
        Assert.True(((RectTransform)rose.Find("N")).anchoredPosition.y > 0f && ((RectTransform)rose.Find("E")).anchoredPosition.x > 0f);

        ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        world.Frames(2);
        Assert.Equal(90f, rose.localEulerAngles.z, 1);
        foreach (Transform letter in rose)
            Assert.Equal(0f, Mathf.DeltaAngle(0f, letter.rotation.eulerAngles.z), 1);
    }

    [Fact]
    public void Job18_SailFadesOrHidesFromTheHelmAndComesBack()
    {
        using var world = new KeelWorld();
        var ship = world.Sail("Keel_Knarr");
        var sail = ship.m_sailObject.GetComponent<Renderer>();
        var original = sail.sharedMaterial;
        KeelWorld.Set(KeelSettings.Display.SailOpacity, 0.4f);
        world.Frames();
        Assert.NotSame(original, sail.sharedMaterial);
        Assert.Equal(0.4f, sail.sharedMaterial.color.a, 3);
        Assert.Equal(original.mainTexture, sail.sharedMaterial.mainTexture);

        KeelWorld.Set(KeelSettings.Display.SailOpacity, 0f);
        world.Frames();
        Assert.False(sail.enabled);

        // On deck it stays as drawn unless Sail Opacity On Deck is on; ashore it is restored.
        GameHost.LeaveShip();
        GameHost.Board(ship);
        world.Frames();
        Assert.True(sail.enabled);
        Assert.Same(original, sail.sharedMaterial);
        KeelWorld.Set(KeelSettings.Display.SailOpacityOnDeck, true);
        world.Frames();
        Assert.False(sail.enabled);
        GameHost.LeaveShip();
        world.Frames();
        Assert.True(sail.enabled);
        Assert.Same(original, sail.sharedMaterial);
    }

    [Fact]
    public void Job19_BoatCameraFollowsTheSettingAndIsRestored()
    {
        GameCamera camera;
        using (var world = new KeelWorld())
        {
            world.Sail("Keel_Knarr");
            camera = GameCamera.instance;
            KeelWorld.Set(KeelSettings.Display.BoatCameraMaxDistance, 24f);
            world.Frames();
            Assert.Equal(24f, camera.m_maxDistanceBoat);
            KeelWorld.Set(KeelSettings.Display.BoatCameraMaxDistance, 30f);
            world.Frames();
            Assert.Equal(30f, camera.m_maxDistanceBoat);
            BepInEx.Bootstrap.Chainloader.Unload();
            Assert.Equal(8f, camera.m_maxDistanceBoat); // the stand-in camera's own limit
        }
    }

    [Fact]
    public void Job20_HoldPanelWidensForWideHoldsAndStaysOnScreen()
    {
        using var world = new KeelWorld();
        // Another product holds the inventory feature but does not run it now, so Keel lays out the panel.
        OwnerAnswersNo("inventory");
        var gui = InventoryGui.instance;
        float game = gui.m_container.sizeDelta.x;
        gui.m_container.anchoredPosition = new Vector2(600f, -250f); // a layout where the widened panel would pass the right edge
        var hold = GameHost.Place("Keel_BigBusse", new Vector3(0f, 0f, 0f)).GetComponentInChildren<Container>();
        world.Frames();
        Assert.Equal(12, hold.GetInventory().GetWidth());
        gui.Show(hold);
        world.Frames(2);
        Assert.Equal(game + 4 * gui.m_containerGrid.m_elementSpace, gui.m_container.sizeDelta.x);
        Assert.Equal(12, gui.m_containerGrid.m_width);
        Vector3[] panel = new Vector3[4], screen = new Vector3[4];
        gui.m_container.GetWorldCorners(panel);
        ((RectTransform)gui.m_player.parent).GetWorldCorners(screen);
        Assert.True(panel[0].x >= screen[0].x + 8f && panel[2].x <= screen[2].x - 8f);

        // A Karve's two-column hold gets the game's panel back.
        gui.Show(GameHost.Place("Karve", new Vector3(50f, 0f, 0f)).GetComponentInChildren<Container>());
        world.Frames();
        Assert.Equal(game, gui.m_container.sizeDelta.x);
        Assert.Equal(new Vector2(600f, -250f), gui.m_container.anchoredPosition);
    }

    [Fact]
    public void Job21_TailwindAndFastSailingDriveTheSteeredShip()
    {
        using var world = new KeelWorld();
        var ship = world.Sail("Keel_Knarr");
        ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Wind(0f, 1f, 0.5f);
        float plain = Gain(ship), force = ship.GetSailForce(1f).magnitude;

        // Heading east with a north wind the sail draws half; from behind it draws in full, with four times the force.
        KeelWorld.Set(KeelSettings.Cheats.Tailwind, true);
        KeelWorld.Set(KeelSettings.Cheats.FastSailing, true);
        Assert.Equal(4f * force, ship.GetSailForce(1f).magnitude, 5);
        Assert.Equal(8f, Gain(ship) / plain, 2);
        Assert.Equal(new Vector4(0f, 0f, 1f, 0.5f), EnvMan.instance.m_wind);
    }

    [Fact]
    public void ThrowingDisplayPartIsUndonePausedFiveSecondsAndWarnedOnce()
    {
        using var world = new KeelWorld();
        world.Sail("Keel_Knarr");
        var square = KeelWindSquare.Square;
        var hud = Hud.instance;
        var icon = hud.m_shipWindIcon;
        Assert.NotNull(square.Icon);

        // Without the game's wind icon the wind square throws: it is disposed and not run for 5 s.
        hud.m_shipWindIcon = null;
        world.Frames();
        Assert.Null(square.Icon);
        Assert.Null(hud.m_rootObject.transform.Find("keel_wind"));
        hud.m_shipWindIcon = icon;
        EngineHost.Frame(4.5f);
        Assert.Null(square.Icon);

        // Failing again after the pause restarts it, without a second warning.
        hud.m_shipWindIcon = null;
        EngineHost.Frame(1f);
        hud.m_shipWindIcon = icon;
        EngineHost.Frame(4f);
        Assert.Null(square.Icon);
        EngineHost.Frame(1f);
        Assert.NotNull(square.Icon);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(world.Log, "Keel wind square: System.NullReferenceException"));
    }
}
