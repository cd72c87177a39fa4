/*
 * Two Harmony patches on Ship act only while the local player is at the helm and the matching
 * cheat setting is on. Wind swaps the global wind for a tailwind during the ship's fixed update,
 * passes the old value through Harmony state, and restores it in a finalizer. Speed multiplies the
 * computed sail force after the game returns it.
 */
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Sailing;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

/// <summary>The two ship cheats, which only act on the ship the local player is steering.</summary>
internal static class KeelShipCheats
{
    /// <summary>
    /// Returns false until settings exist, so neither cheat acts during startup.
    /// </summary>
    static bool On(KeelSetting<bool> cheat) => Plugin.Settings is not null && Plugin.Settings.Get(cheat);

    static bool Steering(Ship ship) => Player.m_localPlayer != null && ship != null && SailingPerks.Helmsman(ship) == Player.m_localPlayer;

    /// <summary>Turns the wind to blow from behind the steered ship while its forces are computed, and puts it back afterwards.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    static class Wind
    {
        [HarmonyPrefix]
        static void Prefix(Ship __instance, out Vector4? __state)
        {
            // A null state tells the finalizer there is nothing to put back.
            __state = null;
            var env = EnvMan.instance;
            if (env == null || !Steering(__instance) || !On(KeelSettings.Cheats.Tailwind))
                return;
            var heading = __instance.transform.forward;
            // When the heading gives no tailwind, the wind is left as it is.
            if (!ShipCheats.HasTailwind(heading.x, heading.z))
                return;
            var (x, z) = ShipCheats.Tailwind(heading.x, heading.z);
            // The whole vector is saved because the finalizer writes it back whole. The
            // replacement keeps w, so only x and z change.
            __state = env.m_wind;
            env.m_wind = new Vector4(x, 0f, z, env.m_wind.w);
        }

        /// <summary>Restores the wind however the update ended.</summary>
        [HarmonyFinalizer]
        static void Finalizer(Vector4? __state)
        {
            // A finalizer runs even if the update threw, so the shared wind is not left turned for
            // other ships.
            if (__state.HasValue && EnvMan.instance != null)
                EnvMan.instance.m_wind = __state.Value;
        }
    }

    /// <summary>Scales the sail force of the steered ship.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
    static class Speed
    {
        [HarmonyPostfix]
        static void Postfix(Ship __instance, ref Vector3 __result)
        {
            if (Steering(__instance) && On(KeelSettings.Cheats.FastSailing))
                __result *= ShipCheats.SailForceFactor(true);
        }
    }
}
