// Stand-in for Crucible UI's kit (ZalraRia.Cyribex.Crucible.UI): HUD panels, meters, the HUD square column, text, the forged dial ring and notices, built from engine objects.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
using Object = UnityEngine.Object;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class CrucibleUiPlugin
    {
        /// <summary>The UI layer runs with Crucible in a process that allows UI.</summary>
        public static bool Active => ZalraRia.Cyribex.Crucible.Plugin.IsReady && CyribexHeadless.AllowsUi;
    }

    public enum KitNoticeKind
    {
        Info
    }

    public sealed class KitNotice
    {
        public KitNotice(string text, KitNoticeKind kind, string detail, int priority, Sprite icon, bool centre, bool sticky, bool replace) { Text = text; Kind = kind; Replace = replace; }

        public string Text { get; }
        public KitNoticeKind Kind { get; }
        /// <summary>Takes the place of a shown notice with the same text.</summary>
        public bool Replace { get; }
    }

    public static class KitNotices
    {
        /// <summary>The notices on screen, oldest first.</summary>
        public static List<KitNotice> Shown { get; } = new List<KitNotice>();

        public static void Show(ProductRegistration product, KitNotice notice)
        {
            if (product == null || !product.IsActive || !CrucibleUiPlugin.Active) return;
            if (notice.Replace) Shown.RemoveAll(n => n.Text == notice.Text);
            Shown.Add(notice);
        }
    }

    public static class KitCanvas
    {
        private static RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        internal static RectTransform TopLeft(string name, Transform parent, Vector2 position, Vector2 size)
        {
            RectTransform rect = Rect(name, parent);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        internal static RectTransform Stretched(string name, Transform parent)
        {
            RectTransform rect = Rect(name, parent);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        internal static Image Image(Transform parent, string name, Color color)
        {
            Image image = Stretched(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions alignment, bool wrap)
        {
            TextMeshProUGUI label = Stretched(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.enableWordWrapping = wrap;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Shrinks the text to fit its box.</summary>
        public static TMP_Text Fit(TMP_Text text)
        {
            text.enableAutoSizing = true;
            return text;
        }
    }

    /// <summary>A HUD panel placed from its parent's top-left corner; Content holds what the product draws.</summary>
    public sealed class KitHudPanel : IDisposable
    {
        private KitHudPanel(RectTransform root) { Root = root; Content = KitCanvas.Stretched("Content", root); }

        public RectTransform Root { get; private set; }
        public RectTransform Content { get; private set; }

        public static KitHudPanel Create(Transform parent, string name, Vector2 size, Vector2 position, string product, string id) =>
            parent == null ? null : new KitHudPanel(KitCanvas.TopLeft(name, parent, new Vector2(position.x, -position.y), size));

        /// <summary>x right and y down from the parent's top-left corner.</summary>
        public void SetPosition(Vector2 position) => Root.anchoredPosition = new Vector2(position.x, -position.y);

        public void Update(bool visible)
        {
            if (Root != null && Root.gameObject.activeSelf != visible) Root.gameObject.SetActive(visible);
        }

        public void Dispose()
        {
            if (Root != null) Object.Destroy(Root.gameObject);
            Root = null;
            Content = null;
        }
    }

    /// <summary>A bar filled left to right with a label over it.</summary>
    public sealed class KitMeter : IDisposable
    {
        private Image fill;

        public RectTransform Root { get; private set; }
        public TMP_Text Label { get; private set; }

        public static KitMeter Create(Transform parent, string name, Vector2 position, Vector2 size)
        {
            if (parent == null) return null;
            var meter = new KitMeter { Root = KitCanvas.TopLeft(name, parent, position, size) };
            KitCanvas.Image(meter.Root, "Back", new Color(0f, 0f, 0f, 0.5f));
            meter.fill = KitCanvas.Image(meter.Root, "Fill", new Color(0.85f, 0.65f, 0.25f, 0.9f));
            meter.fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            meter.Label = KitCanvas.Text(meter.Root, "Label", "", 12f, Color.white, TextAlignmentOptions.Center, false);
            return meter;
        }

        public void Set(float value, float max, string text)
        {
            fill.rectTransform.anchorMax = new Vector2(max > 0f ? Mathf.Clamp01(value / max) : 0f, 1f);
            Label.text = text;
        }

        public void Dispose()
        {
            if (Root != null) Object.Destroy(Root.gameObject);
            Root = null;
            Label = null;
            fill = null;
        }
    }

    /// <summary>One square in the HUD's column of squares (under the game's HUD root), stacked by order: icon, value, topic and tip.</summary>
    public sealed class KitColumnSquare : IDisposable
    {
        private const float Size = 48f, Gap = 4f;
        private static readonly List<KitColumnSquare> column = new List<KitColumnSquare>();
        private readonly int order;
        private RectTransform root;
        private TMP_Text value;

        public KitColumnSquare(int order, string id) { this.order = order; Id = id; }

        public string Id { get; }
        public Image Icon { get; private set; }
        public string Topic { get; private set; }
        public string Tip { get; private set; }

        public void Draw(bool visible, Sprite icon, string text, string topic, string tip)
        {
            if (!visible)
            {
                Hide();
                return;
            }

            if (root == null && !Build()) return;
            root.gameObject.SetActive(true);
            Icon.sprite = icon;
            Icon.enabled = icon != null;
            value.text = text;
            Topic = topic;
            Tip = tip;
            Layout();
        }

        public void Hide()
        {
            if (root == null || !root.gameObject.activeSelf) return;
            root.gameObject.SetActive(false);
            Layout();
        }

        public void Dispose()
        {
            if (root != null) Object.Destroy(root.gameObject);
            root = null;
            Icon = null;
            value = null;
            column.Remove(this);
            Layout();
        }

        private bool Build()
        {
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            if (hud == null) return false;
            root = KitCanvas.TopLeft(Id, hud.transform, Vector2.zero, new Vector2(Size, Size));
            KitCanvas.Image(root, "Back", new Color(0f, 0f, 0f, 0.4f));
            Icon = KitCanvas.Image(root, "Icon", Color.white);
            value = KitCanvas.Text(root, "Value", "", 12f, Color.white, TextAlignmentOptions.Bottom, false);
            if (!column.Contains(this)) column.Add(this);
            return true;
        }

        // Shown squares stack downwards from the top in their order.
        private static void Layout()
        {
            int slot = 0;
            foreach (KitColumnSquare square in column.Where(s => s.root != null && s.root.gameObject.activeSelf).OrderBy(s => s.order))
            {
                square.root.anchoredPosition = new Vector2(0f, -slot++ * (Size + Gap));
            }
        }
    }

    /// <summary>The forged look: a drawn ring with its margin and border built in.</summary>
    public static class KitForged
    {
        private const int Size = 128;
        private static Sprite ring;

        public static bool On => CrucibleUiPlugin.Active;

        /// <summary>Gives the image the ring sprite: a band from 45 to 53.5 pixels out of 64, so the ring ends at 107/128 of its box.</summary>
        public static bool DialFrame(Image image)
        {
            if (!On || image == null) return false;
            if (ring == null)
            {
                var pixels = new Color32[Size * Size];
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float distance = Mathf.Sqrt((x + 0.5f - Size / 2f) * (x + 0.5f - Size / 2f) + (y + 0.5f - Size / 2f) * (y + 0.5f - Size / 2f));
                        pixels[y * Size + x] = distance >= 45f && distance <= 53.5f ? new Color32(92, 70, 44, 220) : new Color32(0, 0, 0, 0);
                    }
                }

                var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Kit_Ring" };
                texture.SetPixels32(pixels);
                texture.Apply();
                ring = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
                ring.name = "Kit_Ring";
            }

            image.sprite = ring;
            return true;
        }
    }
}
