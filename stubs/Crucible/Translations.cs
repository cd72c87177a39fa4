// Stand-in for Crucible's translations (ZalraRia.Cyribex.Crucible): a product's flat JSON per language answers text, formats and `$` tokens added to the game's Localization.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        public static IReadOnlyList<string> Supported { get; } = new[] { "English" };
    }

    /// <summary>A product's translations: its short name and, per language, the JSON text of its resource.</summary>
    public sealed class ProductTranslations
    {
        public ProductTranslations(string product, IReadOnlyDictionary<string, string> languages) { Product = product; Languages = languages; }

        public string Product { get; }
        public IReadOnlyDictionary<string, string> Languages { get; }
    }

    /// <summary>A product's registered catalogue; its words go into the game's Localization once it exists.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        private readonly Dictionary<string, Dictionary<string, string>> texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly string prefix;
        private readonly Localization target;
        private Localization appliedTo;
        private string appliedLanguage;

        private CyribexTranslations(ProductTranslations translations, Localization target)
        {
            prefix = "cyribex_" + translations.Product + "_";
            this.target = target;
            foreach (KeyValuePair<string, string> language in translations.Languages)
            {
                texts[language.Key] = JsonSerializer.Deserialize<Dictionary<string, string>>(language.Value);
            }
        }

        /// <summary>Registers a product's languages; target null means the game's Localization.instance whenever it exists.</summary>
        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, Localization target, ManualLogSource log)
        {
            var catalog = new CyribexTranslations(translations, target);
            log.LogDebug(metadata.Name + ": " + catalog.Words().Count + " texts registered for " + string.Join(", ", catalog.texts.Keys) + ".");
            catalog.Update();
            return catalog;
        }

        private static string Language() => Localization.instance?.GetSelectedLanguage() ?? "English";

        private Dictionary<string, string> Words() =>
            texts.TryGetValue(Language(), out Dictionary<string, string> words) ? words
            : texts.TryGetValue("English", out words) ? words : new Dictionary<string, string>();

        /// <summary>The text in the game's language, English when that language lacks it, null when no language has it.</summary>
        public string Text(string key)
        {
            if (Words().TryGetValue(key, out string text)) return text;
            return texts.TryGetValue("English", out Dictionary<string, string> english) && english.TryGetValue(key, out text) ? text : null;
        }

        public string Format(string key, params object[] arguments) =>
            string.Format(CultureInfo.CurrentCulture, Text(key) ?? key, arguments);

        /// <summary>The bare token under which the key's text is added to the game ("$" + token localizes).</summary>
        public string Token(string key) => prefix + key;

        /// <summary>Adds the words to the game's Localization when it appears, and again when it or its language changes.</summary>
        public void Update()
        {
            Localization localization = target ?? Localization.instance;
            if (localization == null || texts.Count == 0 || (localization == appliedTo && Language() == appliedLanguage)) return;
            foreach (KeyValuePair<string, string> word in Words())
            {
                localization.AddWord(Token(word.Key), word.Value);
            }

            appliedTo = localization;
            appliedLanguage = Language();
        }

        /// <summary>Releases the catalogue: it answers nothing more and adds no more words.</summary>
        public void Dispose() => texts.Clear();
    }
}
