/*
 * Three per-frame display features share this file: sail translucency, a ship info panel and the
 * boat camera distance. Sail opacity works out an alpha and a look from the settings and the
 * camera's place along the ship, captures the sail's renderers once per ship, then swaps in tinted
 * material copies, disables the renderers, or puts the originals back; Restore undoes all of it
 * and destroys the copies. The ship panel builds a HUD panel, rebuilds it when the HUD root
 * changes, and on each refresh tick places it and writes only the text that changed. The boat
 * camera records each camera's own boat distance before overriding it, so Restore can write that
 * value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Display;
using ZalraRia.Keel.Performance;
using ZalraRia.Keel.Integration;
using ZalraRia.Keel.Sailing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Keel.Runtime
{
    /// <summary>
    /// Settings &gt; Display: makes the sail translucent from the player's camera, so a helmsman can see ice and shoals
    /// ahead. Looking past the sail, from its back, or away from the boat, restores it. Renderer state is saved before a
    /// temporary translucent material is assigned; every other ship, setting or UI refresh restores it.
    /// </summary>
    internal static class KeelSailOpacity
    {
        /// <summary>
        /// Snapshot of one renderer, taken before anything is altered, so Restore can return its
        /// enabled flag and materials. Faded holds this part's translucent copies; they are made on
        /// the first faded frame and reused after that.
        /// </summary>
        private sealed class Part
        {
            public Part(Renderer renderer)
            {
                Renderer = renderer;
                Enabled = renderer.enabled;
                Originals = renderer.sharedMaterials;
            }

            public Renderer Renderer { get; }
            public bool Enabled { get; }
            public Material[] Originals { get; }
            public Material[] Faded { get; set; }
        }

        /// <summary>
        /// The ship whose sail is captured in parts. It is null when nothing is captured, and
        /// Restore clears it together with parts.
        /// </summary>
        private static Ship ship;
        private static readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Holds the last (look, alpha) pair that was written. Update skips the renderer loop while
        /// Changed reports nothing new, unless the look is Hidden.
        /// </summary>
        private static readonly ChangeGate<(SailLook look, float alpha)> applied = new ChangeGate<(SailLook, float)>();
        /// <summary>
        /// Type.GetField(string) looks up public fields only, so this is null if the field is not
        /// public, and ClothRenderers then finds nothing.
        /// </summary>
        private static readonly FieldInfo ClothField = typeof(Ship).GetField("m_sailCloth");
        /// <summary>
        /// Fallback tries these names in this order and keeps the first shader it finds.
        /// </summary>
        private static readonly string[] TransparentShaders =
        {
            "Legacy Shaders/Transparent/Diffuse", "Unlit/Transparent", "Sprites/Default"
        };
        /// <summary>
        /// Cached result of the shader search. searched makes Shader.Find run only once, even when
        /// it finds nothing, and warned makes the missing-shader message log once.
        /// </summary>
        private static Shader fallback;
        private static bool searched;
        private static bool warned;

        public static void Update(CyribexLog log)
        {
            KeelConfig settings = Plugin.Settings;
            Player player = Player.m_localPlayer;
            // The ship is only looked up when there is a local player, so player is non-null
            // wherever sailShip is used below.
            Ship sailShip = player != null ? Ship.GetLocalShip() : null;
            Camera camera = Utils.GetMainCamera();
            // If any input is missing, or UI or the Catalog module is off, the sail is put back
            // and the capture is dropped.
            if (settings == null || sailShip == null || camera == null || sailShip.m_sailObject == null
                || !Plugin.AllowsUi || !KeelModules.Active(KeelModule.Catalog))
            {
                Restore();
                return;
            }

            Transform sail = sailShip.m_sailObject.transform;
            // The camera's offset from the sail, projected on the ship's forward axis. It is
            // positive ahead of the sail and negative behind it, so a camera 3 units behind gives
            // -3.
            float astern = Vector3.Dot(camera.transform.position - sail.position, sailShip.transform.forward);
            bool helming = player.GetControlledShip() == sailShip;
            float alpha = SailOpacity.Alpha(
                settings.Get(KeelSettings.Display.SailOpacity), helming, true,
                settings.Get(KeelSettings.Display.SailOpacityOnDeck),
                settings.Get(KeelSettings.Display.SailOpacityBothSides), SailOpacity.Astern(astern));
            SailLook look = SailOpacity.Look(alpha);

            // When the player switches ships, the old ship is restored before the new one is
            // captured, so the old ship never keeps faded materials.
            if (!ReferenceEquals(sailShip, ship))
            {
                Restore();
            }

            // Nothing is captured until a look other than Normal is needed, so a sail that was
            // never changed costs no snapshot.
            if (look == SailLook.Normal && ship == null)
            {
                return;
            }

            // The snapshot is taken before any swap, so Originals holds the untouched materials.
            if (ship == null)
            {
                ship = sailShip;
                foreach (Renderer renderer in SailRenderers(sailShip))
                {
                    parts.Add(new Part(renderer));
                }
            }

            // A faded look needs a transparent shader. Without one the look falls back to Hidden
            // below 0.5 and Normal otherwise, so alpha 0.3 hides the sail and 0.6 shows it fully.
            if (look == SailLook.Faded && Fallback() == null)
            {
                if (!warned)
                {
                    log?.Info("Keel Sail Opacity: no transparent shader found; the sail is hidden below half opacity instead.");
                    warned = true;
                }

                look = alpha < 0.5f ? SailLook.Hidden : SailLook.Normal;
            }

            // Changed is evaluated first on every pass, so the gate always holds the latest pair.
            // Hidden bypasses the gate, so renderers are disabled again each frame.
            if (!applied.Changed((look, alpha)) && look != SailLook.Hidden)
            {
                return;
            }

            foreach (Part part in parts)
            {
                // Renderers destroyed since capture compare equal to null and are skipped.
                if (part.Renderer == null)
                {
                    continue;
                }

                if (look == SailLook.Hidden)
                {
                    part.Renderer.enabled = false;
                    continue;
                }

                // On leaving Hidden, this restores the enabled flag captured in the snapshot
                // rather than forcing it on.
                part.Renderer.enabled = part.Enabled;
                if (look == SailLook.Normal)
                {
                    part.Renderer.sharedMaterials = part.Originals;
                    continue;
                }

                // Copies are made once per part and only retinted on later alpha changes, so
                // changing alpha creates no new materials.
                part.Faded = part.Faded ?? Fade(part.Originals);
                foreach (Material material in part.Faded)
                {
                    // Material.color reads and writes the _Color property, hence the check.
                    if (material != null && material.HasProperty("_Color"))
                    {
                        Color color = material.color;
                        color.a = alpha;
                        material.color = color;
                    }
                }

                part.Renderer.sharedMaterials = part.Faded;
            }
        }

        /// <summary>
        /// Returns every captured renderer to its snapshot and destroys the faded copies this class
        /// created; the original materials are not destroyed. With nothing captured, it only clears
        /// the ship and resets the gate.
        /// </summary>
        public static void Restore()
        {
            foreach (Part part in parts)
            {
                if (part.Renderer != null)
                {
                    part.Renderer.sharedMaterials = part.Originals;
                    part.Renderer.enabled = part.Enabled;
                }

                if (part.Faded != null)
                {
                    foreach (Material material in part.Faded)
                    {
                        if (material != null)
                        {
                            UnityEngine.Object.Destroy(material);
                        }
                    }
                }
            }

            parts.Clear();
            ship = null;
            // With the gate reset, the next capture writes its first look even if it matches the
            // pair from before the restore.
            applied.Reset();
        }

        /// <summary>
        /// The sail's renderers: the sail cloth's, then every renderer under the sail object, and the mast's skinned
        /// renderers only when neither yields any. Particle renderers are skipped.
        /// </summary>
        internal static List<Renderer> SailRenderers(Ship ship)
        {
            // Cloth renderers come first. Add drops duplicates, so renderers that also sit under
            // the sail object appear only once.
            List<Renderer> found = new List<Renderer>();
            foreach (Renderer renderer in ClothRenderers(ship))
            {
                Add(renderer, found);
            }

            if (ship.m_sailObject != null)
            {
                foreach (Renderer renderer in ship.m_sailObject.GetComponentsInChildren<Renderer>(true))
                {
                    Add(renderer, found);
                }
            }

            // The mast's skinned renderers are used only when both the cloth and the sail object
            // gave no renderer.
            if (found.Count == 0 && ship.m_mastObject != null)
            {
                foreach (SkinnedMeshRenderer renderer in ship.m_mastObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Add(renderer, found);
                }
            }

            return found;
        }

        /// <summary>
        /// Reads the ship's sail cloth component by reflection, specifically its SerializeData.sourceRenderers list, and
        /// falls back to the cloth's skinned renderers when that list is empty.
        /// </summary>
        private static IEnumerable<Renderer> ClothRenderers(Ship ship)
        {
            // Each reflection step is null-conditional, so a missing field, property or list leads
            // to an empty result rather than a throw.
            List<Renderer> renderers = new List<Renderer>();
            try
            {
                Component cloth = ClothField?.GetValue(ship) as Component;
                if (cloth == null)
                {
                    return renderers;
                }

                object data = cloth.GetType().GetProperty("SerializeData")?.GetValue(cloth, null);
                // GetField(string) sees public fields only. Items that are not Renderers are
                // ignored.
                IEnumerable source = data?.GetType().GetField("sourceRenderers")?.GetValue(data) as IEnumerable;
                if (source != null)
                {
                    foreach (object item in source)
                    {
                        Renderer renderer = item as Renderer;
                        if (renderer != null)
                        {
                            renderers.Add(renderer);
                        }
                    }
                }

                // When the serialized list yields nothing, the cloth's own skinned renderers are
                // used instead.
                if (renderers.Count == 0)
                {
                    foreach (SkinnedMeshRenderer renderer in cloth.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        renderers.Add(renderer);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception discards the partial results, so SailRenderers falls back to the
                // sail object's renderers.
                renderers.Clear();
            }

            return renderers;
        }

        private static Material[] Fade(Material[] originals)
        {
            // The array keeps one slot per original, so indices still line up with the renderer's
            // submeshes; null originals leave null slots.
            Material[] faded = new Material[originals.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                Material source = originals[i];
                if (source == null)
                {
                    continue;
                }

                Material material = new Material(source)
                {
                    name = source.name + " (Keel sail opacity)"
                };
                // Texture and colour are read from the source while it still has its own shader.
                // They are written back only where the new shader declares the same property.
                Texture texture = source.HasProperty("_MainTex") ? source.mainTexture : null;
                // Without _Color the tint starts from white, so the alpha applied later is the
                // only visible change.
                Color color = source.HasProperty("_Color") ? source.color : Color.white;
                material.shader = Fallback();
                if (material.HasProperty("_MainTex"))
                {
                    material.mainTexture = texture;
                }

                if (material.HasProperty("_Color"))
                {
                    material.color = color;
                }

                // 3000 is Unity's Transparent render queue, so the faded sail draws after opaque
                // geometry.
                material.renderQueue = 3000;
                faded[i] = material;
            }

            return faded;
        }

        private static Shader Fallback()
        {
            if (searched)
            {
                return fallback;
            }

            // The flag is set before the loop, so a failed search is remembered too.
            searched = true;
            foreach (string name in TransparentShaders)
            {
                try
                {
                    // Each name has its own try, so a lookup that throws just moves on to the next
                    // name.
                    fallback = Shader.Find(name);
                }
                catch (Exception)
                {
                    fallback = null;
                }

                if (fallback != null)
                {
                    break;
                }
            }

            return fallback;
        }

        private static void Add(Renderer renderer, List<Renderer> found)
        {
            // Skips null, particle and already-listed renderers. The list order is the order in
            // which renderers were first seen.
            if (renderer != null && !(renderer is ParticleSystemRenderer) && !found.Contains(renderer))
            {
                found.Add(renderer);
            }
        }
    }

    /// <summary>
    /// The Longship panel: three lines for the ship's speed, its speed factor and a radius, over the two ability meters.
    /// </summary>
    internal static class KeelShipPanel
    {
        private static KitHudPanel panel;
        private static TMP_Text title;
        private static readonly Color BoxColour = new Color(0f, 0f, 0f, 0.4f);
        private static readonly Color LabelColour = new Color(0.72f, 0.72f, 0.72f, 1f);
        private static Transform hudParent;
        private static readonly TMP_Text[] lines = new TMP_Text[Lines];
        private static readonly TMP_Text[] values = new TMP_Text[Lines];
        private static readonly KitMeter[] meters = new KitMeter[Meters];
        /// <summary>
        /// Last position written by Place. (-1, -1) means nothing has been placed yet, and Dispose
        /// resets it so a rebuilt panel gets positioned.
        /// </summary>
        private static (int X, int Y) placed = (-1, -1);
        private const int Width = 174;
        private const int LineHeight = 14;
        private const int TitleHeight = 0;
        private const int Lines = 3;
        private const int MeterHeight = 14;
        private const int Meters = 2;
        /// <summary>
        /// Initial height: 0 + 3 × 14 + 2 × (14 + 4) + 10 = 88. Fill shrinks the panel when meters
        /// hide.
        /// </summary>
        private const int Height = TitleHeight + Lines * LineHeight + Meters * (MeterHeight + 4) + 10;
        /// <summary>
        /// Bottom value handed to PanelModel.Home when no steering HUD is visible.
        /// </summary>
        private const int FallbackSteeringBottom = 410;
        private const int Side = 7;
        /// <summary>
        /// With Width 174 and Side 7, each label is 174 − 14 − 56 = 104 wide, and each value starts
        /// at x = 174 − 7 − 56 = 111.
        /// </summary>
        private const int ValueWidth = 56;
        private const double RefreshSeconds = 0.1;
        private static readonly RefreshGate refresh = new RefreshGate(RefreshSeconds);
        private static readonly ChangeGate<string> titleShown = new ChangeGate<string>();
        /// <summary>
        /// One gate per text line; the count has to match Lines, because Fill indexes this array by
        /// line.
        /// </summary>
        private static readonly ChangeGate<string>[] lineShown =
        {
            new ChangeGate<string>(), new ChangeGate<string>(), new ChangeGate<string>()
        };

        /// <summary>
        /// One gate per meter, in the same order as meters.
        /// </summary>
        private static readonly ChangeGate<(bool visible, float fill, string text)>[] meterShown =
        {
            new ChangeGate<(bool, float, string)>(), new ChangeGate<(bool, float, string)>()
        };

        // The steering area's four corners, reused every frame so the placement never allocates.
        private static readonly Vector3[] corners = new Vector3[4];

        public static void Update()
        {
            KeelConfig settings = Plugin.Settings;
            GameObject root = Hud.instance != null ? Hud.instance.m_rootObject : null;
            Player player = Player.m_localPlayer;
            Ship ship = player != null ? Ship.GetLocalShip() : null;
            // A null settings object short-circuits to hidden. The overlay checks (inventory, map,
            // menu, console, pause) are handed to PanelModel as a delegate.
            bool visible = settings != null && PanelModel.Visible(
                settings.Get(KeelSettings.Display.ShipPanel), Plugin.AllowsUi,
                KeelModules.ProductActive(out _), ship != null && !player.IsDead(),
                () => root == null || !root.activeInHierarchy || InventoryGui.IsVisible() || Minimap.IsOpen()
                    || Menu.IsVisible() || Console.IsVisible() || Game.IsPaused());
            // Hiding keeps the objects but resets the gates, so the next show rewrites every text.
            if (!visible)
            {
                Hide();
                return;
            }

            // The panel is rebuilt when it is missing, its root was destroyed, or the HUD root is
            // a different transform. If Create fails, the next frame tries again.
            if (panel == null || panel.Root == null || hudParent != root.transform)
            {
                Dispose();
                if (!Create(root.transform))
                {
                    return;
                }
            }

            // Building happens on any frame, but placing and filling only happen when the refresh
            // gate is due.
            if (!refresh.Due(Time.unscaledTime))
            {
                return;
            }

            Place();
            Fill(settings, ship);
            panel.Update(true);
        }

        /// <summary>
        /// Clears every gate so the next Fill writes all text and meters. It runs whenever the UI
        /// objects are new or were hidden.
        /// </summary>
        private static void ResetGates()
        {
            refresh.Reset();
            titleShown.Reset();
            foreach (ChangeGate<string> gate in lineShown)
            {
                gate.Reset();
            }

            foreach (ChangeGate<(bool visible, float fill, string text)> gate in meterShown)
            {
                gate.Reset();
            }
        }

        /// <summary>
        /// Tears down the panel and meters and clears all references, the position and the gates,
        /// so the next Update rebuilds from scratch.
        /// </summary>
        public static void Dispose()
        {
            panel?.Dispose();
            panel = null;
            title = null;
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = values[i] = null;
            }

            for (int i = 0; i < meters.Length; i++)
            {
                meters[i]?.Dispose();
                meters[i] = null;
            }

            hudParent = null;
            placed = (-1, -1);
            ResetGates();
        }

        private static void Hide()
        {
            if (panel?.Root != null)
            {
                panel.Root.gameObject.SetActive(false);
            }

            ResetGates();
        }

        /// <summary>
        /// Three plain lines and the two ability meters, over a translucent black box so faint text stays readable
        /// against a bright sky.
        /// </summary>
        private static bool Create(Transform parent)
        {
            // hudParent is set before the attempt. A failed Create leaves panel null, which
            // triggers the retry on the next frame.
            hudParent = parent;
            ResetGates();
            panel = KitHudPanel.Create(
                parent, "Keel_ShipPanel", new Vector2(Width, Height), default, "com.cyribex.keel",
                "Keel_ShipPanel");
            if (panel == null)
            {
                return false;
            }

            // The title has zero height and stays inactive, but Fill still keeps its text current.
            title = KitCanvas.Text(panel.Content, "Title", "", 14f, Color.white, TextAlignmentOptions.Left, false);
            Put(title.rectTransform, 8, 4, Width - 16, TitleHeight);
            title.gameObject.SetActive(false);

            Image box = new GameObject("Box", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            box.rectTransform.SetParent(panel.Content, false);
            // The box was created after the title, so moving it to first sibling makes it render
            // beneath the title, the lines and the meters.
            box.rectTransform.SetAsFirstSibling();
            box.rectTransform.anchorMin = Vector2.zero;
            box.rectTransform.anchorMax = Vector2.one;
            box.rectTransform.offsetMin = box.rectTransform.offsetMax = Vector2.zero;
            box.color = BoxColour;
            // Without raycast target the box does not block clicks on the HUD beneath it.
            box.raycastTarget = false;

            for (int i = 0; i < Lines; i++)
            {
                // Rows sit at y = 4, 18 and 32 from the panel's top.
                int y = 4 + i * LineHeight;
                lines[i] = KitCanvas.Fit(KitCanvas.Text(
                    panel.Content, "Line" + i, "", 12f, LabelColour, TextAlignmentOptions.Left, false));
                Put(lines[i].rectTransform, Side, y, Width - 2 * Side - ValueWidth, LineHeight);
                values[i] = KitCanvas.Fit(KitCanvas.Text(
                    panel.Content, "Value" + i, "", 12f, Color.white, TextAlignmentOptions.Right, false));
                Put(values[i].rectTransform, Width - Side - ValueWidth, y, ValueWidth, LineHeight);
            }

            for (int i = 0; i < Meters; i++)
            {
                // Initial slots sit at y = −46 and −64. Fill moves them again depending on which
                // meters are visible.
                meters[i] = KitMeter.Create(
                    panel.Content, i == 0 ? "WindCall" : "Lookout",
                    new Vector2(8, -(TitleHeight + Lines * LineHeight + 4 + i * (MeterHeight + 4))),
                    new Vector2(Width - 16, MeterHeight));
                if (meters[i] != null)
                {
                    meters[i].Label.fontSize = 11f;
                }
            }

            return true;
        }

        private static void Put(RectTransform rect, int x, int y, int width, int height)
        {
            // The rect is anchored and pivoted at the top-left, so x runs right and y, negated,
            // runs down.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Moves the panel to its steering home, only when that home has changed.
        /// </summary>
        private static void Place()
        {
            // If the parent is not a RectTransform there is no layout to measure, so the panel is
            // left where it is.
            if (!(panel.Root.parent is RectTransform parent))
            {
                return;
            }

            (int X, int Y) position = SteeringHome(parent);
            if (position.X == placed.X && position.Y == placed.Y)
            {
                return;
            }

            placed = position;
            panel.SetPosition(new Vector2(position.X, position.Y));
        }

        /// <summary>
        /// Right-aligned with Valheim&apos;s wind indicator and just below it, and below the Keel dial when that shows.
        /// Without a visible steering HUD, the panel model&apos;s fallback position.
        /// </summary>
        private static (int X, int Y) SteeringHome(RectTransform parent)
        {
            // The wind indicator is used only while the ship HUD root is active in the hierarchy.
            RectTransform anchor = Hud.instance != null && Hud.instance.m_shipHudRoot != null
                && Hud.instance.m_shipHudRoot.activeInHierarchy
                    ? Hud.instance.m_shipWindIndicatorRoot
                    : null;
            if (anchor == null || !anchor.gameObject.activeInHierarchy)
            {
                return PanelModel.Home((int)parent.rect.width, Width, FallbackSteeringBottom);
            }

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 3 is
            // the indicator's bottom-right corner.
            anchor.GetWorldCorners(corners);
            Vector3 local = parent.InverseTransformPoint(corners[3]);
            RectTransform dial = KeelDial.Shown;
            if (dial != null)
            {
                dial.GetWorldCorners(corners);
                // Keeping the lower bottom edge places the panel below both the wind indicator and
                // the dial.
                local.y = Mathf.Min(local.y, parent.InverseTransformPoint(corners[3]).y);
            }

            // x is the right edge, measured from the parent's left, minus the panel width; y is
            // measured down from the parent's top, plus an 8-pixel gap. With xMin −960, yMax 540
            // and a corner at (700, 200), this gives (1486, 348).
            return (Mathf.RoundToInt(local.x - parent.rect.xMin - Width), Mathf.RoundToInt(parent.rect.yMax - local.y) + 8);
        }

        private static void Fill(KeelConfig settings, Ship ship)
        {
            string name = KeelCatalog.ShipName(ship);
            // When the catalog has no name, the localized name of the ship's Piece is used, or an
            // empty string if there is neither.
            if (name.Length == 0)
            {
                Piece piece = ship.GetComponent<Piece>();
                name = piece != null && global::Localization.instance != null
                    ? global::Localization.instance.Localize(piece.m_name) : "";
            }

            if (titleShown.Changed(name))
            {
                title.text = name;
            }

            SpeedUnit unit = settings.Get(KeelSettings.Display.SpeedUnit);
            // When no vanilla sail force is known, 0 is passed to SpeedFactor.
            float vanillaForce = KeelCatalog.TryVanillaSailForce(Utils.GetPrefabName(ship.gameObject), out float vanilla)
                ? vanilla : 0f;
            double speedFactor = PanelModel.SpeedFactor(ship.m_sailForceFactor, vanillaForce, HelmFactor(settings, ship));
            List<PanelLine> rows = PanelModel.Lines(
                ship.GetSpeed(), unit, speedFactor, KeelExplore.PanelRadius(),
                System.Globalization.CultureInfo.CurrentCulture).ToList();
            // Bounded by both counts: extra rows are dropped, and lines without a row keep their
            // previous text.
            for (int i = 0; i < Lines && i < rows.Count; i++)
            {
                PanelLine line = rows[i];
                string label = KeelText.Text(line.Key);
                string number = line.UnitKey.Length == 0 ? line.Number : line.Number + " " + KeelText.Text(line.UnitKey);
                // The gate key joins label and value, so a change in either one rewrites both
                // texts.
                if (lineShown[i].Changed(label + "|" + number))
                {
                    lines[i].text = label;
                    values[i].text = number;
                }
            }

            // occupied packs the visible meters upward, so a hidden wind-call meter moves the
            // lookout meter up to y = −46.
            int occupied = 0;
            for (int i = 0; i < Meters; i++)
            {
                Meter(meters[i], i == 0, meterShown[i]);
                if (meters[i]?.Root != null && meters[i].Root.gameObject.activeSelf)
                {
                    meters[i].Root.anchoredPosition = new Vector2(8, -(TitleHeight + Lines * LineHeight + 4 + occupied * (MeterHeight + 4)));
                    occupied++;
                }
            }

            // The height follows the visible meters: 52 with none, 70 with one, 88 with both.
            panel.Root.sizeDelta = new Vector2(Width, TitleHeight + Lines * LineHeight + occupied * (MeterHeight + 4) + 10);
        }

        /// <summary>
        /// One ability meter: hidden while the ability is unavailable or still needs a level, otherwise showing its fill
        /// and its ready or cooldown text.
        /// </summary>
        private static void Meter(KitMeter meter, bool windCall, ChangeGate<(bool visible, float fill, string text)> shown)
        {
            if (meter == null || meter.Root == null)
            {
                return;
            }

            AbilityMeter state = KeelActives.Meter(windCall);
            // An ability that still needs a level is treated like one that is unavailable.
            bool visible = state.Visible && state.Key != "ability_needs_level";
            meter.Root.gameObject.SetActive(visible);
            if (!visible)
            {
                // Resetting the gate makes a meter that reappears write its fill and text again.
                shown.Reset();
                return;
            }

            string name = KeelText.Text(windCall ? "ability_wind_call" : "ability_lookout");
            // The ready state shows the name followed by the ready text. Every other state formats
            // its key with the name and the state's argument.
            string text = state.Key == "ability_ready" ? name + ": " + KeelText.Text(state.Key)
                : KeelText.Format(state.Key, name, state.Argument);
            if (shown.Changed((true, state.Fill, text)))
            {
                meter.Set(state.Fill, 1f, text);
            }
        }

        /// <summary>
        /// The helm&apos;s contribution to the ship&apos;s speed from the helmsman&apos;s sailing level, or 1 while sailing
        /// perks are off.
        /// </summary>
        private static float HelmFactor(KeelConfig settings, Ship ship)
        {
            // With sailing perks off, the factor is a neutral 1, so it leaves the speed unchanged.
            if (!SailingPerks.Active)
            {
                return 1f;
            }

            Player helmsman = SailingPerks.Helmsman(ship);
            return SailingRules.HelmSpeedFactor(
                true, helmsman != null, settings.Get(KeelSettings.Sailing.ShipSpeedAt100), KeelSailing.Level(helmsman));
        }
    }

    /// <summary>
    /// Settings &gt; Display: sets how far the third-person camera may pull back on a boat.
    /// </summary>
    internal static class KeelBoatCamera
    {
        /// <summary>
        /// The camera instance whose boat distance is stored in original.
        /// </summary>
        private static GameCamera camera;
        private static float original;

        public static void Update()
        {
            GameCamera game = GameCamera.instance;
            if (game == null)
            {
                return;
            }

            // A new camera instance has its current distance recorded before anything is written
            // to it, so original is never one of this class's own values.
            if (game != camera)
            {
                camera = game;
                original = game.m_maxDistanceBoat;
            }

            KeelConfig settings = Plugin.Settings;
            // When settings are missing, the recorded original is passed as the setting, together
            // with the enable flag.
            float target = PanelModel.BoatCamera(
                settings != null && Plugin.AllowsUi && KeelModules.Active(KeelModule.Catalog),
                settings != null ? settings.Get(KeelSettings.Display.BoatCameraMaxDistance) : original, original);
            // The value is written only when it differs, so it is not rewritten every frame.
            if (!Mathf.Approximately(game.m_maxDistanceBoat, target))
            {
                game.m_maxDistanceBoat = target;
            }
        }

        /// <summary>
        /// Writes the recorded distance back and forgets the instance, so the next Update records a
        /// fresh original.
        /// </summary>
        public static void Restore()
        {
            if (camera != null)
            {
                camera.m_maxDistanceBoat = original;
            }

            camera = null;
        }
    }
}
