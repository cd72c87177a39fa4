/*
 * Drives Keel's lifetime as a BepInEx plugin. Awake registers the product with the shared services
 * and binds settings, text and the exploration capability. Start then brings up the sailing
 * modules and applies the Harmony patches, and Update ticks them every frame. The static Ready
 * flag and the instance started flag order these phases: Update does nothing before Awake
 * succeeds, and it ticks modules only once Start has finished. A failure in Awake or Start, and
 * OnDestroy, all go through one Shutdown that undoes everything step by step; KeelActives turns
 * keyboard and gamepad chords into the two abilities and feeds the ability meters.
 */
using System;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Sailing;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Keel.Runtime
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.33")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.keel";
        public const string Name = "Keel";
        public const string Version = "0.1.16";
        public const string Family = "Waystone";

        private ProductRegistration registration;
        private CyribexLog log;
        private KeelImport import;
        private Harmony harmony;
        private bool started;
        /// <summary>
        /// One failure flag and one retry time per guarded display part; the index passed to
        /// Guarded, 0 to 5, selects the slot.
        /// </summary>
        private readonly bool[] displayFailed = new bool[6];
        private readonly float[] displayRetryAt = new float[6];

        /// <summary>
        /// Keel's registration, found through the chainloader so static code can reach it; null when
        /// the plugin is not loaded.
        /// </summary>
        internal static ProductRegistration Source
        {
            // Looks the plugin up by its Guid among the chainloader's loaded plugins, so it yields
            // null when Keel is not loaded and also while the registration is not set.
            get
            {
                PluginInfo info;
                return Chainloader.PluginInfos.TryGetValue(Guid, out info) && info.Instance is Plugin plugin ? plugin.registration : null;
            }
        }

        public static bool Ready { get; private set; }
        public static bool AllowsUi { get; private set; }
        public static KeelConfig Settings { get; private set; }

        private void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            try
            {
                // Registration needs the shared services, so Awake refuses early and lands in the
                // catch below, which tears down whatever was already set up.
                if (!Cyribex.Crucible.Plugin.IsReady)
                {
                    throw new InvalidOperationException("Required Crucible is not ready");
                }

                registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    Guid,
                    Name,
                    new Version(Version),
                    new Version(0, 1),
                    new Version(0, 1),
                    MultiplayerPolicy.RequiredSameVersion,
                    Family));
                AllowsUi = CyribexHeadless.AllowsUi;
                Settings = KeelConfig.Bind(Config, log);
                KeelText.Initialize(Info.Metadata, Logger);
                KeelExplore.Register(registration);
                // Set last, so Ready is true only if every step above succeeded; Start and Update
                // both check it.
                Ready = true;
                log.Info(AllowsUi ? "Keel registered; modules start after plugin discovery." : "Keel registered on a headless process; no UI is created.");
            }
            catch (Exception error)
            {
                log.Error("Keel initialization rejected: " + error.GetType().Name + ": " + error.Message);
                Shutdown();
            }
        }

        private void Start()
        {
            // Module start-up is skipped when Awake failed or Shutdown already ran, since both
            // leave Ready false.
            if (!Ready || registration == null || log == null)
            {
                return;
            }

            try
            {
                KeelModules.Decide(log);
                import = new KeelImport(Config, Settings, log);
                KeelSailing.Register(log);
                KeelShips.Initialize(log, import);
                KeelCatalog.Initialize(log);
                KeelPenCommands.Initialize(registration);
                // Patches are applied only after every module is initialised, so no patched game
                // method reaches a module that is not set up yet.
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Set only when every step succeeded; a throw anywhere leaves it false and
                // Shutdown undoes the steps that did run.
                started = true;
            }
            catch (Exception error)
            {
                log.Error("Keel modules rejected: " + error.GetType().Name + ": " + error.Message);
                Shutdown();
            }
        }

        private void Update()
        {
            if (!Ready)
            {
                return;
            }

            // Text and settings tick as soon as Awake has succeeded, even before Start has run.
            KeelText.Tick();
            Settings?.Tick();
            if (!started || log == null)
            {
                return;
            }

            KeelModules.Tick(log);
            KeelShips.Tick();
            KeelCatalog.Tick();
            KeelPenCommands.Tick();
            SailingPerks.Tick(Time.deltaTime);
            // Everything below runs only in a process that allows UI.
            if (!AllowsUi)
            {
                return;
            }

            // Each display part runs through Guarded with its own slot and undo action; the
            // actives have no undo, so a failure there only pauses them.
            Guarded(0, "Keel actives", KeelActives.Tick, null);
            Guarded(1, "Keel ship panel", KeelShipPanel.Update, KeelShipPanel.Dispose);
            Guarded(4, "Keel wind square", KeelWindSquare.Update, KeelWindSquare.Dispose);
            Guarded(5, "Keel dial", KeelDial.Update, KeelDial.Dispose);
            Guarded(2, "Keel boat camera", KeelBoatCamera.Update, KeelBoatCamera.Restore);
            Guarded(3, "Keel sail opacity", () => KeelSailOpacity.Update(log), KeelSailOpacity.Restore);
        }

        private void Guarded(int part, string name, Action tick, Action undo)
        {
            // After a failure the part is skipped until its retry time. For example, a throw at
            // unscaled time 10 s pauses the part until 15 s, and if it runs cleanly after that it
            // keeps running every frame.
            if (displayFailed[part] && Time.unscaledTime < displayRetryAt[part])
            {
                return;
            }

            try
            {
                tick();
            }
            catch (Exception error)
            {
                // Only the first failure of each part is logged with the full exception, because
                // the flag is never cleared; later failures stay silent but still restart the
                // five-second wait and run the undo.
                if (!displayFailed[part])
                {
                    log?.Warning(name + ": " + error);
                }

                displayFailed[part] = true;
                displayRetryAt[part] = Time.unscaledTime + 5f;
                try
                {
                    // The undo puts a half-updated display back while the part waits; its own
                    // failure is caught so it cannot escape Update.
                    undo?.Invoke();
                }
                catch (Exception undoError)
                {
                    log?.Warning(name + " cleanup: " + undoError.GetType().Name);
                }
            }
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void Shutdown()
        {
            // Cleared first so Update stops ticking anything while the parts are torn down.
            Ready = false;
            started = false;
            try
            {
                // Patches are removed before the parts below are released, so game methods no
                // longer call into state that is going away.
                harmony?.UnpatchAll(harmony.Id);
            }
            catch (Exception error)
            {
                log?.Warning("Keel unpatch: " + error.GetType().Name);
            }

            harmony = null;
            Action[] steps =
            {
                KeelLookout.Reset,
                KeelShipPanel.Dispose,
                KeelDial.Dispose,
                KeelWindSquare.Dispose,
                KeelBoatCamera.Restore,
                KeelSailOpacity.Restore,
                KeelHoldPanel.Restore,
                KeelPenCommands.Shutdown,
                KeelPen.Shutdown,
                KeelCatalog.Shutdown,
                KeelShips.Shutdown,
                () => import?.Dispose(),
                KeelSailing.Dispose,
                KeelModules.Reset,
                KeelText.Shutdown
            };
            // Each step has its own try, so a failing step never stops the later ones; the steps
            // also run when Awake failed, on parts that were never started.
            foreach (Action step in steps)
            {
                try
                {
                    step();
                }
                catch (Exception error)
                {
                    log?.Warning("Keel teardown: " + error.GetType().Name);
                }
            }

            import = null;
            // Settings and the registration are released only after all module steps have run.
            Settings?.Shutdown();
            Settings = null;
            registration?.Dispose();
            registration = null;
        }
    }

    internal static class KeelActives
    {
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            KeelConfig settings = Plugin.Settings;
            // Nothing fires without a local player and loaded settings, while sailing perks are
            // inactive, or while the player cannot take input.
            if (player == null || settings == null || !SailingPerks.Active || !player.TakeInput())
            {
                return;
            }

            if (Pressed(settings, KeelSettings.WindCall.Key, KeelSettings.WindCall.Pad))
            {
                Guard("wind call key", () => KeelWindCall.Pressed(player));
            }

            if (Pressed(settings, KeelSettings.Lookout.Key, KeelSettings.Lookout.Pad))
            {
                Guard("lookout key", () => KeelLookout.Pressed(player));
            }
        }

        /// <summary>The card's meter for an ability; an empty one while gated off.</summary>
        public static ZalraRia.Keel.Display.AbilityMeter Meter(bool windCall)
        {
            KeelConfig settings = Plugin.Settings;
            if (settings == null || !SailingPerks.Active)
            {
                // The gated-off meter: not unlockable, and every number zero.
                return ZalraRia.Keel.Display.PanelModel.Ability(false, 0f, 0f, 0f, 0f);
            }

            bool unlockable = windCall ? KeelWindCall.Unlockable : KeelLookout.Unlockable;
            float needs = windCall ? KeelWindCall.Level : KeelLookout.Level;
            // Each value below is chosen for the requested ability; the meter receives the local
            // sailing skill, the level needed, the cooldown left at Time.time, and the configured
            // cooldown length.
            var timer = windCall ? KeelWindCall.Cooldown : KeelLookout.Cooldown;
            float length = settings.Get(windCall ? KeelSettings.WindCall.Cooldown : KeelSettings.Lookout.Cooldown);
            return ZalraRia.Keel.Display.PanelModel.Ability(
                unlockable, KeelSailing.Skill.Local(), needs, timer.Left(Time.time), length);
        }

        private static bool Pressed(KeelConfig settings, KeelSetting<string> key, KeelSetting<string> pad)
        {
            return ShortcutPressed(settings, key) || PadPressed(settings.Get(pad));
        }

        private static bool ShortcutPressed(KeelConfig settings, KeelSetting<string> key)
        {
            return settings.ShortcutLocked(key)
                   ? CyribexInput.Pressed(settings.Shortcut(key), InputContext.Gameplay)
                   : CyribexInput.Pressed(settings.ShortcutEntry(key), InputContext.Gameplay);
        }

        private static bool PadPressed(string chord)
        {
            System.Collections.Generic.IReadOnlyList<string> buttons = PadChord.Cached(chord);
            // An empty chord never fires, and no chord fires while gameplay input is blocked.
            if (buttons.Count == 0 || !CyribexInput.Allows(InputContext.Gameplay))
            {
                return false;
            }

            // A chord fires on the frame when every button is held and at least one of them went
            // down. For example, holding A and pressing B this frame fires A+B, while holding both
            // on later frames does not fire again.
            bool held = true;
            bool pulse = false;
            for (int i = 0; i < buttons.Count; i++)
            {
                if (!GamepadMap.TryParse(buttons[i], out PadButton button))
                {
                    // One unreadable button name disables the whole chord.
                    return false;
                }

                string name = GamepadMap.ZInputName(button);
                held &= ZInput.GetButton(name);
                pulse |= ZInput.GetButtonDown(name);
            }

            return held && pulse;
        }

        private static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                // A throwing ability is reported and swallowed, so the other ability and the rest
                // of Update still run.
                KeelShips.Warn(what, error);
            }
        }
    }
}
