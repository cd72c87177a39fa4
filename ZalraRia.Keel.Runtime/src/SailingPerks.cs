/*
 * Applies Sailing's passive effects through Harmony patches and a Tick driven from outside this
 * code. When a ship's owner places it, the builder's level is written once to the ship's ZDO.
 * ShipwrightFactor and the Awake prefix turn that stored level into a health multiplier. While the
 * owner simulates a hull, the helmsman's level raises sail and backward force for one fixed
 * update, and the explore prefix widens the minimap radius for one pass; both keep the originals
 * in Harmony state and restore them in finalizers. Tick passes each measurement to SailingXp and
 * raises the skill by what it returns.
 */
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Conversion;
using ZalraRia.Keel.Integration;
using ZalraRia.Keel.Sailing;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

/// <summary>Sailing's passive effects in the game: hull health by the builder's level, ship speed by the helmsman's level, a wider exploration radius at sea, and experience for distance sailed.</summary>
public static class SailingPerks
{
    /// <summary>
    /// Keel's own stored level. The second key holds a level written under another mod's key, and
    /// StoredBuilderLevel merges the two through SourceImport.
    /// </summary>
    static readonly int LevelHash = StringExtensionMethods.GetStableHashCode("keel.shipwright");
    static readonly int SourceLevelHash = StringExtensionMethods.GetStableHashCode("grindstone_shipwright");
    /// <summary>
    /// Keeps distance-tracking state between Tick calls.
    /// </summary>
    static readonly SailingXp xp = new();

    /// <summary>When another mod owns this feature it runs the exploration radius, and Keel steps aside.</summary>
    static readonly FeatureLink radiusOwner = new(FeatureOwnerContract.Id("explore_radius"));

    /// <summary>Whether the sailing module is on and the skill is registered.</summary>
    public static bool Active => KeelModules.Active(KeelModule.Sailing) && KeelSailing.Skill is not null;

    /// <summary>
    /// Capabilities are queried only once the Crucible plugin is ready; before that, TryOwned
    /// receives null.
    /// </summary>
    public static bool RadiusOwned => radiusOwner.TryOwned(ZalraRia.Cyribex.Crucible.Plugin.IsReady ? ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities : null, out bool owned) && owned;

    public static Player Helmsman(Ship ship)
    {
        // The helm's user ID must match a player in m_players. An empty helm (0), or a user not
        // aboard, yields null.
        var controls = ship != null ? ship.m_shipControlls : null;
        var user = controls != null ? controls.GetUser() : 0L;
        if (user == 0L || ship == null || ship.m_players is null)
            return null;
        foreach (var p in ship.m_players)
            if (p != null && p.GetPlayerID() == user)
                return p;
        return null;
    }

    /// <summary>The builder's level stored on the hull, Keel's own or an imported one, -1 when none was stored.</summary>
    public static float StoredBuilderLevel(ZDO zdo) => zdo is not null ? SourceImport.ShipwrightLevel(zdo.GetFloat(LevelHash, -1f), zdo.GetFloat(SourceLevelHash, -1f)) : -1f;

    /// <summary>The factor a hull's health is scaled by, 1 for a ship that never stored a level.</summary>
    public static float ShipwrightFactor(WearNTear wearNTear)
    {
        // A factor of 1 leaves health alone. A disabled module, missing components and a hull with
        // no stored level all end here.
        if (!Active || wearNTear == null || wearNTear.m_nview == null)
            return 1f;
        var level = StoredBuilderLevel(wearNTear.m_nview.GetZDO());
        // A level stored as 0 is still at least 0 and goes through SailingRules. Only the -1
        // default returns 1 directly.
        return level >= 0f ? SailingRules.ShipwrightFactor(true, Plugin.Settings.Get(KeelSettings.Sailing.ShipHealthAt100), level) : 1f;
    }

    /// <summary>Gives the local player sailing experience for distance at sea, at the helm or as crew.</summary>
    public static void Tick(float dt)
    {
        var player = Player.m_localPlayer;
        var skill = KeelSailing.Skill;
        var config = Plugin.Settings;
        if (player == null || skill is null || config is null)
            return;

        // Measuring runs only on the calls for which Advance returns true.
        if (!xp.Advance(dt))
            return;
        var ship = Ship.GetLocalShip();
        var helm = ship != null ? Helmsman(ship) : null;
        // No helmsman gives None. The local player at the helm gives Helmsman, and anyone else at
        // the helm gives Crew.
        var role = helm == null ? HelmRole.None : helm == player ? HelmRole.Helmsman : HelmRole.Crew;
        var at = ship != null ? ship.transform.position : Vector3.zero;
        // Active is passed in rather than checked here, so Measure still runs while the module is
        // off and decides what that means.
        var experience = xp.Measure(ship, at.x, at.z, role, Active, config.Get(KeelSettings.Sailing.HelmExperiencePerKilometre), config.Get(KeelSettings.Sailing.CrewExperienceShare));
        if (experience > 0f)
            skill.Raise(experience);
    }

    /// <summary>Stores the builder's sailing level on a ship the local player has just built.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class Placed
    {
        [HarmonyPostfix]
        static void Postfix(Piece __instance, long uid)
        {
            try
            {
                var player = Player.m_localPlayer;
                var view = __instance.m_nview;
                var wearNTear = __instance.GetComponent<WearNTear>();
                // Only the placing player's own client continues, and only for pieces that are
                // ships with a WearNTear.
                if (!Active || player == null || player.GetPlayerID() != uid || wearNTear == null || __instance.GetComponent<Ship>() == null)
                    return;
                // only the owner writes, and only once
                if (view == null || !view.IsValid() || !view.IsOwner() || StoredBuilderLevel(view.GetZDO()) >= 0f)
                    return;
                // Once stored, the earlier check for a level of at least 0 fails on every later
                // call, so the first builder's level is kept.
                view.GetZDO().Set(LevelHash, KeelSailing.Skill.Local());
                // when another mod handles construction health the factor is applied here directly
                if (KeelModules.StepAside.SteppedAside(KeelModule.Tuning))
                    wearNTear.m_health *= SailingPerks.ShipwrightFactor(wearNTear);
                else
                    KeelShips.RefreshHealth(wearNTear);
            }
            catch (System.Exception e) { KeelShips.Warn("shipwright", e); }
        }
    }

    /// <summary>Scales a loaded ship's health by its builder's level when another mod handles construction health.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    static class Loaded
    {
        [HarmonyPrefix]
        static void Prefix(Ship __instance)
        {
            // Without this step-aside, the prefix does nothing and the ship's health is not scaled
            // here.
            if (!KeelModules.StepAside.SteppedAside(KeelModule.Tuning))
                return;
            var wearNTear = __instance.GetComponent<WearNTear>();
            var view = __instance.GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            if (wearNTear == null || zdo is null || !Active)
                return;
            var level = StoredBuilderLevel(zdo);
            if (level < 0f)
                return;
            var factor = SailingRules.ShipwrightFactor(true, Plugin.Settings.Get(KeelSettings.Sailing.ShipHealthAt100), level);
            // A factor of 1 would change nothing, so neither health nor the percentage is touched.
            if (Mathf.Approximately(factor, 1f))
                return;
            wearNTear.m_health *= factor;
            // keep the health percentage in step with the new maximum
            if (wearNTear.m_nview != null)
                wearNTear.m_healthPercentage = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, wearNTear.m_health) / wearNTear.m_health);
        }
    }

    /// <summary>Raises the sail and backward force by the helmsman's level, on the hull's owner only.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    static class Physics
    {
        [HarmonyPrefix]
        static void Prefix(Ship __instance, out Forces __state)
        {
            __state = default;
            var view = __instance.m_nview;
            // Forces are raised only on the owning client. Other copies keep their own factors.
            if (!Active || view == null || !view.IsValid() || !view.IsOwner())
                return;
            var helm = Helmsman(__instance);
            // With no helmsman the level is 0, and HelmSpeedFactor is also told there is no helm.
            var speed = SailingRules.HelmSpeedFactor(true, helm != null, Plugin.Settings.Get(KeelSettings.Sailing.ShipSpeedAt100),
                helm != null ? KeelSailing.Skill.Of(helm) : 0f);
            var force = SailingRules.HelmForceFactor(true, speed);
            // A factor of 1 or less leaves the state at default, so the finalizer restores nothing
            // and a ship is never slowed here.
            if (force <= 1f)
                return;
            // The originals are saved before scaling, so the finalizer restores exact values
            // instead of dividing back.
            __state = new() { Raised = true, Sail = __instance.m_sailForceFactor, Oars = __instance.m_backwardForce };
            __instance.m_sailForceFactor *= force;
            __instance.m_backwardForce *= force;
        }

        /// <summary>Puts the forces back however the update ended.</summary>
        [HarmonyFinalizer]
        static void Finalizer(Ship __instance, Forces __state)
        {
            // The default state has Raised false, which covers every early return in the prefix.
            if (!__state.Raised)
                return;
            __instance.m_sailForceFactor = __state.Sail;
            __instance.m_backwardForce = __state.Oars;
        }
    }

    /// <summary>Widens the local player's exploration radius at sea by the sailing level for one explore pass.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
    static class Explore
    {
        [HarmonyPrefix]
        static void Prefix(Minimap __instance, Player player, out float __state)
        {
            // The finalizer restores only a non-negative saved radius, so -1 means untouched.
            __state = -1f;
            // Frames in which the minimap will not explore are skipped, so the radius is changed
            // only for the pass that uses it.
            if (!ExploreShare.ExploresThisFrame(__instance.m_exploreTimer, Time.deltaTime, __instance.m_exploreInterval))
                return;
            // Keel steps aside when another mod owns the exploration radius.
            if (!Active || player == null || player != Player.m_localPlayer || RadiusOwned)
                return;
            // Whether the local player has a ship tells RadiusFactor if they are at sea.
            var factor = SailingRules.RadiusFactor(true, Ship.GetLocalShip() != null, Plugin.Settings.Get(KeelSettings.Sailing.ExplorationRadiusAt100), KeelSailing.Skill.Local());
            if (factor <= 1f)
                return;
            __state = __instance.m_exploreRadius;
            __instance.m_exploreRadius *= factor;
        }

        [HarmonyFinalizer]
        static void Finalizer(Minimap __instance, float __state)
        {
            if (__state >= 0f)
                __instance.m_exploreRadius = __state;
        }
    }

    /// <summary>The fields the factor is raised into, so the restore cannot miss one.</summary>
    struct Forces
    {
        /// <summary>
        /// Tells a saved state from the default, in which Sail and Oars would be 0.
        /// </summary>
        public bool Raised;
        public float Sail;
        public float Oars;
    }
}

/// <summary>Who sent a ship RPC, and whether that player is aboard or at the helm.</summary>
internal static class ShipCallGate
{
    /// <summary>The sender's player ID, 0 when the sender cannot be named.</summary>
    internal static long PlayerId(long sender)
    {
        var znet = ZNet.instance;
        if (znet == null)
            return 0L;
        // The peer's player ID is used first. Failing that, the ID comes from the player ID stored
        // on the peer's character ZDO. Otherwise the result is 0.
        var peer = znet.GetPeer(sender);
        if (peer is not null)
            return peer.m_playerID != 0L ? peer.m_playerID : !peer.m_characterID.IsNone() && ZDOMan.instance is not null ? ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L : 0L;
        // the host's own calls arrive with its routed id and no peer
        return ZRoutedRpc.instance is not null && sender == ZRoutedRpc.instance.m_id && Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
    }

    internal static bool Aboard(Ship ship, long playerId)
    {
        // An ID of 0 is never aboard, so a sender that cannot be named fails this check.
        if (ship == null || playerId == 0L || ship.m_players is null)
            return false;
        for (var i = 0; i < ship.m_players.Count; i++)
        {
            var player = ship.m_players[i];
            if (player != null && player.GetPlayerID() == playerId)
                return true;
        }
        return false;
    }

    internal static bool Controlling(Ship ship, long playerId)
    {
        var controls = ship != null ? ship.m_shipControlls : null;
        // An ID of 0 never counts as controlling, even though GetUser returns 0 for an empty helm.
        return playerId != 0L && controls != null && controls.GetUser() == playerId;
    }
}
