/*
 * Publishes Keel's exploration-radius factor as a capability on the product registration. The
 * factor is computed from the current settings, whether the local player has a ship, and the local
 * sailing skill. PanelRadius prefers another provider's current radius and falls back to the
 * minimap radius combined with Keel's own factor.
 */
using System;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Sailing;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Keel.Runtime
{
    /// <summary>
    /// Keel's share of the exploration radius, published as the capability
    /// "cyribex.explore.radius" — a <c>Func&lt;float&gt;</c> that answers 1 when the share does not apply.
    /// </summary>
    public static class KeelExplore
    {
        public static void Register(ProductRegistration registration)
        {
            if (registration == null)
            {
                throw new ArgumentNullException(nameof(registration));
            }

            // Passing the method as a delegate means the factor is computed anew each time a
            // consumer calls it, not once here.
            registration.AddCapability(
                "cyribex.explore.radius",
                ExploreRadiusContract.ContractVersion,
                (Func<float>)Factor);
        }

        /// <summary>Keel's share right now; 1 when inactive, with no local player, or on any failure.</summary>
        public static float Factor()
        {
            try
            {
                KeelConfig settings = Plugin.Settings;
                Player player = Player.m_localPlayer;
                if (!SailingPerks.Active || settings == null || player == null)
                {
                    return 1f;
                }

                // The first argument is always true because the gates above passed; the second is
                // whether a local ship exists right now.
                return ExploreShare.Factor(
                    true,
                    Ship.GetLocalShip() != null,
                    settings.Get(KeelSettings.Sailing.ExplorationRadiusAt100),
                    KeelSailing.Skill.Local());
            }
            catch (Exception)
            {
                // Any exception gives the neutral factor 1, so a caller never sees a throw from
                // here.
                return 1f;
            }
        }

        /// <summary>The radius a chart panel draws: the current radius when that capability resolves,
        /// otherwise the minimap's radius (100 m without a minimap) together with Keel's own factor.</summary>
        public static float PanelRadius()
        {
            Func<float> factor = null;
            try
            {
                Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                    "cyribex.explore.current", ExploreCurrentContract.ContractVersion, out factor);
            }
            catch (Exception)
            {
                // A lookup that throws counts as an absent capability.
                factor = null;
            }

            bool present = ExploreCurrentContract.TryRead(factor, out float current);
            float fallback = Minimap.instance != null ? Minimap.instance.m_exploreRadius : ExploreShare.GameRadius;
            // Keel's own factor is evaluated only when no current radius was read; when one was, 0
            // is passed in its place.
            return ExploreShare.PanelRadius(present, current, fallback, present ? 0f : Factor());
        }

    }
}
