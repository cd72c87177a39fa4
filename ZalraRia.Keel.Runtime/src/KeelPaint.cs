/*
 * Recolors ship prefabs at runtime by replacing their renderers' shared materials with per-prefab
 * copies and tinting those copies from configured sail and hull colours. Apply reads three
 * settings and builds a State through Prepare the first time a ship type is seen. It skips the
 * repaint when the combined settings key is unchanged. Prepare sorts renderers into sail or hull
 * by transform ancestry and copies each source material once per class. Each copy gets a Slot that
 * keeps its original colour and texture, so every repaint starts from those values. Hull stripes
 * are baked into a new texture by Striped.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Keel.Catalog;
using UnityEngine;

namespace ZalraRia.Keel.Runtime
{
    /// <summary>Per-model runtime recolor. Rewrites material copies only.</summary>
    internal static class KeelPaint
    {
        /// <summary>
        /// Keyed by ship type, so the first Built seen for a type decides which prefab's renderers
        /// are rewritten.
        /// </summary>
        private static readonly Dictionary<KeelShip, State> states = new();

        public static void Apply(KeelCatalog.Built b)
        {
            var config = Plugin.Settings;
            if (config == null || b?.Prefab == null) return;

            string sail = config.Get<string>(b.Settings.SailColor);
            string hull = config.Get<string>(b.Settings.HullColor);
            int stripes = config.Get<int>(b.Settings.HullStripes);
            if (!states.TryGetValue(b.Type.Ship, out var state))
                states[b.Type.Ship] = state = Prepare(b.Prefab);

            // Sail "FF0000", empty hull and 0 stripes give "FF0000||0". Because every key holds
            // two pipes, the first call never matches the initial empty Key.
            string key = sail + "|" + hull + "|" + stripes;
            if (state.Key == key) return;
            state.Key = key;

            var paint = Tint(sail);
            // An empty hull string means no hull paint, so hull slots go back to their original
            // colour and texture.
            var hullPaint = hull.Length > 0 ? Tint(hull) : (Color?)null;
            foreach (var slot in state.Slots)
            {
                if (slot.Sail)
                {
                    // Sails only take a colour tint, always multiplied from the recorded original,
                    // so repeated applies don't compound.
                    if (slot.Copy.HasProperty("_Color")) slot.Copy.color = Multiply(slot.Color, paint);
                    continue;
                }
                var texture = slot.Texture;
                var colour = slot.Color;
                // Without stripes the whole hull is tinted through the material colour. With
                // stripes the colour stays original and the tint goes into the texture rows
                // instead.
                if (hullPaint.HasValue && stripes <= 0) colour = Multiply(slot.Color, hullPaint.Value);
                if (slot.Generated != null)
                {
                    // The previous baked texture is destroyed on every pass, so at most one per
                    // slot stays alive.
                    Object.Destroy(slot.Generated);
                    slot.Generated = null;
                }
                if (hullPaint.HasValue && stripes > 0 && slot.Texture != null)
                {
                    slot.Generated = Striped(slot.Texture, hullPaint.Value, stripes);
                    // If Striped returns null, the slot keeps its original texture.
                    if (slot.Generated != null) texture = slot.Generated;
                }
                if (slot.Copy.HasProperty("_Color")) slot.Copy.color = colour;
                if (slot.Copy.HasProperty("_MainTex")) slot.Copy.mainTexture = texture;
            }
        }

        public static void Dispose() => states.Clear();

        private static State Prepare(GameObject prefab)
        {
            var state = new State();
            var ship = prefab.GetComponent<Ship>();
            var wear = prefab.GetComponent<WearNTear>();
            Transform sail = ship != null && ship.m_sailObject != null ? ship.m_sailObject.transform : null;
            Transform mast = ship != null && ship.m_mastObject != null ? ship.m_mastObject.transform : null;
            Transform rudder = ship != null && ship.m_rudderObject != null ? ship.m_rudderObject.transform : null;
            // Without WearNTear this array is empty, and every renderer outside the sail, mast and
            // rudder counts as hull.
            Transform[] visuals = wear == null ? new Transform[0] : new GameObject[] { wear.m_new, wear.m_worn, wear.m_broken }
                .Where(g => g != null).Select(g => g.transform).ToArray();

            // Keyed by material and sail flag, so a material shared by sail and hull gets two
            // copies that are painted separately.
            var copies = new Dictionary<(Material Source, bool Sail), Material>();
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer) continue;
                var t = renderer.transform;
                bool sailPart = Under(t, sail);
                // Mast and rudder parts belong to neither class and keep their source materials.
                bool hullPart = !sailPart && !Under(t, mast) && !Under(t, rudder) &&
                    (visuals.Length == 0 || visuals.Any(h => Under(t, h)));
                if (!sailPart && !hullPart) continue;

                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    if (source == null) continue;
                    if (!copies.TryGetValue((source, sailPart), out var copy))
                    {
                        copy = new Material(source) { name = source.name + " (" + prefab.name + ")" };
                        copies[(source, sailPart)] = copy;
                        state.Slots.Add(new Slot(copy, sailPart));
                    }
                    materials[i] = copy;
                }
                // sharedMaterials returns an array copy, so the edited array must be assigned
                // back.
                renderer.sharedMaterials = materials;
            }
            return state;
        }

        private static bool Under(Transform t, Transform root)
        {
            if (root == null) return false;
            // The walk starts at t itself, so the root counts as under itself.
            for (var p = t; p != null; p = p.parent) if (p == root) return true;
            return false;
        }

        /// <summary>
        /// Alpha is forced to 1. A parse failure gives white, which leaves colours unchanged when
        /// multiplied.
        /// </summary>
        private static Color Tint(string hex) => HexColor.TryParse(hex, out var c) ? new Color(c.Red, c.Green, c.Blue, 1f) : Color.white;

        private static Color Multiply(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);

        private static Texture2D Striped(Texture source, Color paint, int stripes)
        {
            // A 4096×1024 source is read back at 2048×1024.
            int w = Mathf.Clamp(source.width, 4, 2048), h = Mathf.Clamp(source.height, 4, 2048);
            var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            try
            {
                // The texture is blitted into a render texture because ReadPixels reads from the
                // active render texture.
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                var result = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    name = source.name + " (Keel paint)",
                    wrapMode = source.wrapMode,
                    filterMode = source.filterMode,
                    anisoLevel = source.anisoLevel
                };
                result.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                var pixels = result.GetPixels32();
                for (int y = 0; y < h; y++)
                {
                    // Each row is tested at its centre: with h = 4 the samples are 0.125, 0.375,
                    // 0.625 and 0.875.
                    if (!HullPaint.Painted((y + .5f) / h, stripes)) continue;
                    for (int x = 0; x < w; x++)
                    {
                        var p = pixels[(y * w) + x];
                        pixels[(y * w) + x] = new Color32((byte)(p.r * paint.r), (byte)(p.g * paint.g), (byte)(p.b * paint.b), p.a);
                    }
                }
                result.SetPixels32(pixels);
                // Regenerates mipmaps and keeps the texture readable.
                result.Apply(true, false);
                return result;
            }
            catch (System.Exception) { return null; }
            finally
            {
                // Runs on success and on failure, restoring the caller's render target and freeing
                // the temporary one.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        private sealed class Slot
        {
            /// <summary>
            /// Snapshots the copy's values at creation, which equal the source material's, as the
            /// base for every repaint.
            /// </summary>
            public Slot(Material copy, bool sail) { Copy = copy; Sail = sail; Color = copy.HasProperty("_Color") ? copy.color : Color.white; Texture = copy.HasProperty("_MainTex") ? copy.mainTexture : null; }
            public Material Copy { get; }
            public bool Sail { get; }
            public Color Color { get; }
            public Texture Texture { get; }
            public Texture2D Generated { get; set; }
        }

        private sealed class State
        {
            public List<Slot> Slots { get; } = new();
            public string Key { get; set; } = "";
        }
    }
}
