/*
 * Implements the lookout ability end to end. A local press checks the unlock level and cooldown,
 * starts the cooldown and sends the keel_Lookout RPC on the ship's network view to every peer.
 * Each receiver checks that the sender is aboard, then draws a ring and plays the ping at the
 * ship. A receiver on that ship also records each qualifying enemy with an expiry time. Harmony
 * patches register the RPC when a ship wakes, force enemy huds visible for recorded characters,
 * and keep them shown until the latest expiry passes; Reset clears all shared state on teardown.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Sailing;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Keel.Runtime
{
    /// <summary>
    /// Lookout: a press sends a pulse from the local ship to everyone. Each machine draws the ring and
    /// plays the wishbone ping; the players on that ship see the enemy hud of every enemy within the
    /// radius for a while.
    /// </summary>
    internal static class KeelLookout
    {
        public static bool Unlockable
        {
            // Checked first in Pressed, so while this is false a press does nothing and shows no
            // message.
            get { return SailingPerks.Active && AbilityRules.Unlockable(true, KeelLookout.Level); }
        }

        /// <summary>The sailing level the ability needs.</summary>
        public static float Level
        {
            get { return Plugin.Settings.Get(KeelSettings.Lookout.Level); }
        }

        public static readonly AbilityCooldown Cooldown = new AbilityCooldown();
        /// <summary>
        /// Maps each character to the Time.time at which its reveal ends; an entry's expiry only
        /// ever moves later until it is pruned or cleared.
        /// </summary>
        private static readonly Dictionary<Character, float> revealed = new Dictionary<Character, float>();
        /// <summary>
        /// The largest expiry ever written into revealed; once Time.time reaches it, every entry
        /// has expired.
        /// </summary>
        private static float latestUntil;

        /// <summary>The local press: checks level and cooldown, then pulses the ship for everyone.</summary>
        public static void Pressed(Player player)
        {
            if (!Unlockable)
            {
                return;
            }

            Ship ship = Ship.GetLocalShip();
            if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid())
            {
                return;
            }

            string ability = KeelText.Text("ability_lookout");
            // A refusal tells the player why and does not start the cooldown; remaining is filled
            // in for the cooldown refusal and goes into that message.
            switch (AbilityRules.Refuse(KeelSailing.Skill.Local(), KeelLookout.Level, Cooldown, Time.time, out int remaining))
            {
                case AbilityRefusal.NeedsLevel:
                    player.Message(MessageHud.MessageType.Center, KeelText.Format("ability_needs_level", ability, Mathf.CeilToInt(KeelLookout.Level)));
                    return;
                case AbilityRefusal.CoolingDown:
                    player.Message(MessageHud.MessageType.Center, KeelText.Format("ability_cooldown", ability, remaining));
                    return;
            }

            // The cooldown starts on the presser only, before the RPC goes out, so a second press
            // while it runs is refused locally.
            Cooldown.Start(Time.time, Plugin.Settings.Get(KeelSettings.Lookout.Cooldown));
            // Everybody includes the presser, who handles the pulse in Receive like every other
            // peer.
            ship.m_nview.InvokeRPC(ZNetView.Everybody, "keel_Lookout");
        }

        /// <summary>The pulse, where the <c>keel_Lookout</c> RPC arrives: draw the ring and, for a player
        /// on that ship, reveal the enemies within Lookout.Radius.</summary>
        internal static void Receive(Ship ship, long sender)
        {
            Player player = Player.m_localPlayer;
            if (ship == null || player == null || !SailingPerks.Active || !Plugin.AllowsUi)
            {
                return;
            }

            // A pulse must come from someone aboard this ship.
            long senderId = ShipCallGate.PlayerId(sender);
            // The RPC sender is first turned into a player id, and the check takes both that id
            // and whether that player is aboard this ship.
            if (!ShipCall.MayPulseLookout(senderId, ShipCallGate.Aboard(ship, senderId)))
            {
                return;
            }

            KeelConfig settings = Plugin.Settings;
            Vector3 origin = ship.transform.position;
            float radius = settings.Get(KeelSettings.Lookout.Radius);
            LookoutRing.Draw(origin, radius);
            Ping(origin); // the wishbone's own sound, placed where the ring is

            // Peers that are not on this ship stop after the ring and ping; only players on it get
            // the reveal and the count message.
            if (Ship.GetLocalShip() != ship)
            {
                return;
            }

            int found = Reveal(player, origin, radius, settings.Get(KeelSettings.Lookout.Duration));
            player.Message(MessageHud.MessageType.TopLeft, KeelText.Format("lookout_sent", found));
        }

        private static int Reveal(Player player, Vector3 center, float radius, float seconds)
        {
            // Pruning first keeps the table from growing with expired or destroyed characters
            // across pulses.
            Prune();
            // A negative duration is clamped to zero, so such a reveal is already over; for
            // example, at Time.time 100 with 30 seconds, until is 130.
            float until = Time.time + Mathf.Max(0f, seconds);
            latestUntil = Mathf.Max(latestUntil, until);
            int found = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                {
                    continue;
                }

                Vector3 offset = character.transform.position - center;
                if (!LookoutRules.IsTarget(character.IsPlayer(), character.IsDead(), character.IsBoss(), character.m_hideHud, BaseAI.IsEnemy(player, character), offset.x, offset.z, radius))
                {
                    continue;
                }

                // A character already revealed keeps the later of its two expiries: one due at 150
                // stays at 150 when a new pulse sets 130.
                revealed[character] = Mathf.Max(until, revealed.TryGetValue(character, out float existing) ? existing : 0f);
                found++;
            }

            return found;
        }

        private static bool IsRevealed(Character character)
        {
            return character != null && revealed.TryGetValue(character, out float until) && Time.time < until;
        }

        private static void Prune()
        {
            List<Character> stale = new List<Character>();
            foreach (KeyValuePair<Character, float> pair in revealed)
            {
                // Destroyed characters compare equal to null in Unity and are dropped along with
                // expired ones; removal waits for the second loop because a dictionary cannot
                // change while it is enumerated.
                if (pair.Key == null || Time.time >= pair.Value)
                {
                    stale.Add(pair.Key);
                }
            }

            foreach (Character character in stale)
            {
                revealed.Remove(character);
            }
        }

        public static void Reset()
        {
            revealed.Clear();
            latestUntil = 0f;
            // Clearing the cached effect makes the next ping read it again from whatever object
            // database exists then.
            ping = null;
            pingFrom = null;
        }

        /// <summary>The wishbone's near-ping effect, read from the local object database and fetched again
        /// whenever that database changes. The effect is spawned locally only.</summary>
        private static EffectList ping;
        private static ObjectDB pingFrom;

        private static void Ping(Vector3 position)
        {
            // The effect is looked up once per object database instance; a different instance
            // triggers a fresh lookup.
            if (ObjectDB.instance != null && ObjectDB.instance != pingFrom)
            {
                pingFrom = ObjectDB.instance;
                GameObject prefab = ObjectDB.instance.GetItemPrefab("Wishbone");
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Null unless the item's equip status effect is a finder effect, in which case its
                // near ping is used.
                ping = item != null && item.m_itemData.m_shared.m_equipStatusEffect is SE_Finder finder
                    ? finder.m_pingEffectNear
                    : null;
            }

            if (ping?.m_effectPrefabs == null)
            {
                return;
            }

            foreach (EffectList.EffectData data in ping.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null)
                {
                    continue;
                }

                // The flag's previous value is saved and restored in finally, so the instantiated
                // effect's network views skip initialisation and the flag is never left set if
                // Instantiate throws.
                bool guard = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try
                {
                    // Each spawned effect object is destroyed after 8 seconds.
                    UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(data.m_prefab, position, Quaternion.identity), 8f);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = guard;
                }
            }
        }

        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class Register
        {
            [HarmonyPostfix]
            private static void Postfix(Ship __instance)
            {
                ZNetView nview = __instance.m_nview;
                // A ship without a ZDO has no network identity to receive the RPC, so it gets no
                // handler.
                if (nview == null || nview.GetZDO() == null)
                {
                    return;
                }

                nview.Register("keel_Lookout", (long sender) =>
                {
                    try
                    {
                        KeelLookout.Receive(__instance, sender);
                    }
                    catch (Exception error)
                    {
                        KeelShips.Warn("lookout pulse", error);
                    }
                });
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class Show
        {
            [HarmonyPostfix]
            private static void Postfix(Character c, ref bool __result)
            {
                // Only ever turns a hidden hud visible, never hides one; the Count test skips the
                // lookup while nothing is revealed.
                if (!__result && KeelLookout.revealed.Count > 0 && KeelLookout.IsRevealed(c))
                {
                    __result = true;
                }
            }
        }

        /// <summary>Keeps revealed huds showing by resetting their hover timer, and clears every reveal once
        /// the last one has run out.</summary>
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static class KeepShown
        {
            [HarmonyPrefix]
            private static void Prefix(EnemyHud __instance)
            {
                if (KeelLookout.revealed.Count == 0)
                {
                    return;
                }

                // Because latestUntil is the maximum expiry, reaching it means every entry is
                // stale, so the whole table is dropped at once.
                if (Time.time >= KeelLookout.latestUntil)
                {
                    KeelLookout.revealed.Clear();
                    return;
                }

                foreach (KeyValuePair<Character, EnemyHud.HudData> pair in __instance.m_huds)
                {
                    if (KeelLookout.IsRevealed(pair.Key))
                    {
                        pair.Value.m_hoverTimer = 0f;
                    }
                }
            }
        }
    }
}
