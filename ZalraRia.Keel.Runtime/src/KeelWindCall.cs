/*
 * Lets a player at a ship's controls call a wind from the direction they are looking. Pressed
 * checks unlock, level and cooldown, starts the cooldown and broadcasts an RPC that every ship
 * registers in Awake. Receive derives the caller from the network sender and checks it. The hull's
 * owner then stores the direction and the expiry on the ship's ZDO, and players aboard get a
 * message. Each time the environment picks a target wind, the SetTargetWind prefix reads that ZDO
 * through Called and substitutes the called direction until the call expires.
 */
using System;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Localization;
using ZalraRia.Keel.Sailing;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

/// <summary>The ability that changes the weather for everyone.</summary>
internal static class KeelWindCall
{
    /// <summary>
    /// ZDO keys for the called direction and its expiry in network ticks. Only the hull owner
    /// writes them, in Receive; Called reads them on every client.
    /// </summary>
    static readonly int DirectionHash = StringExtensionMethods.GetStableHashCode("keel.wind_dir");
    static readonly int UntilHash = StringExtensionMethods.GetStableHashCode("keel.wind_until");

    /// <summary>The local cooldown between calls.</summary>
    public static readonly AbilityCooldown Cooldown = new();

    /// <summary>Whether the ability can be unlocked at all.</summary>
    public static bool Unlockable => SailingPerks.Active && AbilityRules.Unlockable(true, Level);

    public static float Level => Plugin.Settings.Get(KeelSettings.WindCall.Level);

    public static void Pressed(Player player)
    {
        var ship = player.GetControlledShip();
        // Not steering, or not unlockable, returns without a message. Only refusals from
        // AbilityRules are reported.
        if (!Unlockable || ship == null || ship.m_nview == null || !ship.m_nview.IsValid())
            return;
        var view = ship.m_nview;
        var config = Plugin.Settings;
        var name = KeelText.Text("ability_wind_call");
        switch (AbilityRules.Refuse(KeelSailing.Skill.Local(), Level, Cooldown, Time.time, out var remaining))
        {
            // CeilToInt rounds a fractional requirement up for display, so a level setting of 12.3
            // shows as 13.
            case AbilityRefusal.NeedsLevel: player.Message(MessageHud.MessageType.Center, KeelText.Format("ability_needs_level", name, Mathf.CeilToInt(Level))); break;
            case AbilityRefusal.CoolingDown: player.Message(MessageHud.MessageType.Center, KeelText.Format("ability_cooldown", name, remaining)); break;
            default:
                // The cooldown starts before sending and is not undone if receivers reject the
                // call.
                Cooldown.Start(Time.time, config.Get(KeelSettings.WindCall.Cooldown));
                // The player ID in the payload is discarded by the registered handler. Receive
                // identifies the caller from the network sender instead.
                view.InvokeRPC(ZNetView.Everybody, "keel_WindCall", LookDirection(player), player.GetPlayerID());
                break;
        }
    }

    /// <summary>The way the player is looking, flattened to the horizontal.</summary>
    static Vector3 LookDirection(Player player)
    {
        var camera = Utils.GetMainCamera();
        // With no main camera, the body's yaw is used. Pitch is dropped, so the result is a unit
        // vector on the horizontal plane.
        var yaw = camera != null ? camera.transform.eulerAngles.y : player.transform.eulerAngles.y;
        return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
    }

    /// <summary>Every copy of the hull receives this; only the owner writes the call to the ship's ZDO.</summary>
    internal static void Receive(Ship ship, long sender, Vector3 direction)
    {
        direction.y = 0f; // the wind blows along the water
        // A squared length under 0.01, that is a length under 0.1, is rejected before Normalize
        // could blow up a near-zero vector.
        if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid() || !SailingPerks.Active || direction.sqrMagnitude < 0.01f)
            return;
        var view = ship.m_nview;
        var caller = ShipCallGate.PlayerId(sender);
        // MayCallWind decides from the sender-derived ID and from whether that player is aboard
        // and at the helm.
        if (!ShipCall.MayCallWind(caller, ShipCallGate.Aboard(ship, caller), ShipCallGate.Controlling(ship, caller)))
            return;

        direction.Normalize();
        var duration = Plugin.Settings.Get(KeelSettings.WindCall.Duration);

        // Only the owner writes, so a call sets one expiry. Every other copy still runs the
        // announcement below.
        if (view.IsOwner() && ZNet.instance != null)
        {
            var zdo = view.GetZDO();
            zdo.Set(DirectionHash, direction);
            // The expiry is measured on the network clock, the same one Called compares against on
            // every client.
            zdo.Set(UntilHash, WindCallState.Until(ZNet.instance.GetTime().Ticks, duration));
        }

        var player = Player.m_localPlayer;
        // Only players whose local ship is this hull see the message.
        if (player == null || Ship.GetLocalShip() != ship)
            return;
        var compass = KeelText.Text(KeelTextKeys.Compass(WindCallState.Compass(direction.x, direction.z)));
        var seconds = Mathf.RoundToInt(duration);
        // The caller's entry among this ship's players supplies a name. Only the ByName form uses
        // it, and Announce is told whether the entry was found.
        var callerEntry = ship.m_players.Find(p => p != null && p.GetPlayerID() == caller);
        var announcement = WindCallState.Announce(caller, player.GetPlayerID(), callerEntry != null);
        var key = WindCallState.KeyOf(announcement);
        var msg = announcement == WindAnnouncement.ByName ? KeelText.Format(key, callerEntry.GetPlayerName(), compass, seconds) : KeelText.Format(key, compass, seconds);
        player.Message(MessageHud.MessageType.Center, msg);
    }

    /// <summary>Whether a called wind is blowing on the local player's ship, and from where.</summary>
    internal static bool Called(EnvMan env, out Vector3 direction)
    {
        direction = Vector3.zero;
        var player = Player.m_localPlayer;
        if (player == null || !SailingPerks.Active || ZNet.instance == null)
            return false;
        // no called wind at the edge of the world
        if (Utils.LengthXZ(player.transform.position) > 10500f - env.m_edgeOfWorldWidth)
            return false;
        // The called wind follows the ship the local player is on now.
        var ship = Ship.GetLocalShip();
        var zdo = ship != null && ship.m_nview != null && ship.m_nview.IsValid() ? ship.m_nview.GetZDO() : null;
        if (zdo is null)
            return false;
        direction = zdo.GetVec3(DirectionHash, Vector3.zero);
        // A ship that was never called reads expiry 0 and a zero direction, and Blows decides from
        // those values.
        return WindCallState.Blows(zdo.GetLong(UntilHash, 0L), ZNet.instance.GetTime().Ticks, direction.x, direction.z);
    }

    /// <summary>Registers the wind call RPC on every ship.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    static class Register
    {
        [HarmonyPostfix]
        static void Postfix(Ship __instance)
        {
            var view = __instance.m_nview;
            // Views without a ZDO get no handler.
            if (view == null || view.GetZDO() is null)
                return;
            view.Register<Vector3, long>("keel_WindCall", (sender, direction, _) =>
            {
                // Any exception from Receive is logged here instead of leaving the handler.
                try { Receive(__instance, sender, direction); }
                catch (Exception e) { KeelShips.Warn("wind call", e); }
            });
        }
    }

    /// <summary>Points the target wind along the called direction while the call blows.</summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetTargetWind))]
    static class Target
    {
        [HarmonyPrefix]
        static void Prefix(EnvMan __instance, ref Vector3 dir)
        {
            try
            {
                // The debug wind takes precedence.
                if (__instance.m_debugWind || !Called(__instance, out var called))
                    return;
                dir = called;
                // m_windDir2 is replaced only when Retarget agrees, given whether a transition is
                // running and the current x and z against the called ones. Its w is kept.
                var target = __instance.m_windDir2;
                if (WindCallState.Retarget(__instance.m_windTransitionTimer >= 0f, target.x, target.z, called.x, called.z))
                    __instance.m_windDir2 = new Vector4(called.x, called.y, called.z, target.w);
            }
            catch (Exception e) { KeelShips.Warn("called wind", e); }
        }
    }
}
