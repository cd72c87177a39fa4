/*
 * Loads one embedded JSON translation per supported language, registers them under the "keel"
 * product with the shared translation catalogue, and then answers text, format and token lookups
 * through that catalogue. Initialize must run before lookups return translations. Until then, and
 * after Shutdown, the catalogue field is null, and every lookup returns the key or a token built
 * here instead of throwing. Tick lets the catalogue apply deferred work from the main-thread
 * update loop, and Centre chooses between a kit notice, the game's centre message and a log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Keel.Runtime
{
    /// <summary>
    /// Keel's player-visible language. It loads an embedded translation for each supported language
    /// and registers them with the shared Cyribex catalogue. When nothing has been initialised yet
    /// every method falls back to the key itself.
    /// </summary>
    public static class KeelText
    {
        private static CyribexTranslations catalog;

        /// <summary>Keel's translations as registered with the catalogue.</summary>
        public static ProductTranslations Translations { get; private set; }

        /// <summary>
        /// Register the supported languages. Called from Awake once the product has been registered.
        /// A language without an embedded resource is skipped.
        /// </summary>
        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            // Keyed by language name, ignoring case, with the whole resource text as the value; a
            // language whose resource is absent simply has no entry.
            Dictionary<string, string> catalogue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            System.Reflection.Assembly assembly = typeof(KeelText).Assembly;
            foreach (string language in CyribexLanguages.Supported)
            {
                // The resource name is built from the language, so for a language X the stream
                // comes from Keel.localization.X.json.
                using (Stream stream = assembly.GetManifestResourceStream("Keel.localization." + language + ".json"))
                {
                    if (stream == null)
                    {
                        continue;
                    }

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        catalogue.Add(language, reader.ReadToEnd());
                    }
                }
            }

            Translations = new ProductTranslations("keel", catalogue);
            // The returned handle is what Text, Format, Token and Tick read; Shutdown disposes it
            // and sets it back to null.
            catalog = CyribexTranslations.Register(metadata, Translations, null, log);
        }

        /// <summary>
        /// The translated text for a key, or the key itself when no catalogue is registered.
        /// </summary>
        public static string Text(string key)
        {
            return catalog?.Text(key) ?? key;
        }

        /// <summary>The translated format with its placeholders filled in.</summary>
        public static string Format(string key, params object[] arguments)
        {
            return catalog?.Format(key, arguments) ?? key;
        }

        /// <summary>
        /// The value this product writes into its ObjectDB strings: "$" plus the bare token.
        /// </summary>
        public static string Token(string key)
        {
            // Without a registered catalogue the token is built here, so key "sail" gives
            // "$cyribex_keel_sail"; with one, the catalogue supplies the bare token and only the
            // "$" is added.
            return "$" + (catalog != null ? catalog.Token(key) : "cyribex_keel_" + key);
        }

        /// <summary>
        /// Apply anything deferred for one update, on the main thread.
        /// </summary>
        public static void Tick()
        {
            catalog?.Update();
        }

        /// <summary>Release this product's hold on the shared catalogue. Safe to call twice.</summary>
        public static void Shutdown()
        {
            catalog?.Dispose();
            catalog = null;
            Translations = null;
        }

        /// <summary>
        /// Show a short message at the centre of the screen: through Crucible UI's notices when Keel's
        /// registration is active and that layer is present, otherwise through the vanilla
        /// <c>MessageHud</c>. Without a UI the message is only logged.
        /// </summary>
        public static void Centre(string text, CyribexLog log)
        {
            // The UI-allowed check and the hud instance both gate any on-screen output; each
            // branch returns, so the text is shown or logged exactly once.
            if (CyribexHeadless.AllowsUi && MessageHud.instance != null)
            {
                ProductRegistration registration = Plugin.Source;
                if (registration != null && registration.IsActive && CrucibleUiPlugin.Active)
                {
                    KitNotices.Show(registration, new KitNotice(text, KitNoticeKind.Info, "", 0, null, true, false, true));
                    return;
                }
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
                return;
            }
            log.Info(text);
        }
    }
}
