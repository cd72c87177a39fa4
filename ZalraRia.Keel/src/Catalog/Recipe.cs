/*
 * Parses build recipes written as comma-separated Prefab:Amount pairs and chooses which recipe to
 * use. Resolve runs the configured text through TryParse, which checks each pair's shape, its
 * amount and whether the known callback accepts the prefab, then checks the item count. If the
 * configured text fails, the fallback is tried, and an empty recipe is used when that fails too.
 * The result is a ResolvedRecipe that records whether the fallback path was taken and why the
 * configured text was refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Keel.Catalog
{
    public readonly struct RecipeItem
    {
        public RecipeItem(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }

        public string Prefab { get; }
        public int Amount { get; }
    }

    /// <summary>A build recipe: one to five <c>Prefab:Amount</c> pairs.</summary>
    public sealed class Recipe
    {
        public const int MaxItems = 5;

        private Recipe(IReadOnlyList<RecipeItem> items) => Items = items;

        public IReadOnlyList<RecipeItem> Items { get; }

        /// <summary>The normal text: <c>Prefab:Amount</c> pairs joined by commas.</summary>
        public override string ToString() =>
            string.Join(",", Items.Select(i => i.Prefab + ":" + i.Amount.ToString(CultureInfo.InvariantCulture)));

        /// <summary>The configured recipe when it is valid and every item is known; else the
        /// fallback (empty when that fails too) with the reason the configured one was refused.</summary>
        public static ResolvedRecipe Resolve(string configured, string fallback, Func<string, bool> known)
        {
            if (TryParse(configured, known, out var recipe, out var reason)) return new ResolvedRecipe(recipe, false, "");
            // The fallback's own failure reason is discarded, so Reason always explains the
            // configured text. If both fail, for example because each names an unknown item,
            // Recipe has no items.
            if (!TryParse(fallback, known, out recipe, out _)) recipe = new Recipe(Array.Empty<RecipeItem>());
            return new ResolvedRecipe(recipe, true, reason);
        }

        private static bool TryParse(string text, Func<string, bool> known, out Recipe recipe, out string reason)
        {
            recipe = null;
            var items = new List<RecipeItem>();
            foreach (var raw in (text ?? "").Split(','))
            {
                var pair = raw.Trim();
                // Empty segments are skipped, so "Wood:2,,Stone:1" or a trailing comma still
                // parse. Null or blank text yields no items and fails with "no items".
                if (pair.Length == 0) continue;
                var parts = pair.Split(':');
                var prefab = parts[0].Trim();
                if (parts.Length != 2 || prefab.Length == 0)
                {
                    reason = "not Prefab:Amount \"" + pair + "\"";
                    return false;
                }
                // NumberStyles.None rejects signs and decimal points, so "+3" and "2.5" fail, as
                // does a value too large for int. "0" parses but is refused by the amount check.
                if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount < 1)
                {
                    reason = "invalid amount \"" + pair + "\"";
                    return false;
                }
                // The known callback runs only after shape and amount pass, and the first failing
                // pair ends the parse. Duplicate prefabs are not merged: "Wood:2,Wood:3" gives two
                // items.
                if (!known(prefab))
                {
                    reason = "unknown item \"" + prefab + "\"";
                    return false;
                }
                items.Add(new RecipeItem(prefab, amount));
            }
            // The count is checked only after every pair has been read, so six valid pairs fail
            // with "more than five items".
            reason = items.Count == 0 ? "no items" : items.Count > MaxItems ? "more than five items" : "";
            if (reason.Length > 0) return false;
            recipe = new Recipe(items);
            return true;
        }
    }

    public readonly struct ResolvedRecipe
    {
        public ResolvedRecipe(Recipe recipe, bool usedFallback, string reason)
        {
            Recipe = recipe;
            UsedFallback = usedFallback;
            Reason = reason;
        }

        public Recipe Recipe { get; }
        public bool UsedFallback { get; }

        /// <summary>Why the configured recipe was refused; empty when it was used.</summary>
        public string Reason { get; }
    }
}
