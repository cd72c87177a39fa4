/*
 * Draws a square in the kit column showing the wind's strength and direction while the local
 * player is aboard a ship with the ship panel enabled. The texts are rebuilt only when the wind
 * percent or the game language changes. The icon is a white copy of the HUD's wind sprite, made
 * once per source sprite and rotated each frame. Dispose releases the square and that copy.
 */
using ZalraRia.Keel.Display;
using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Keel.Runtime
{
    static class KeelWindSquare
    {
        static readonly KitColumnSquare square = new(WindSquare.Rank, WindSquare.Id);
        /// <summary>
        /// int.MinValue never equals a real percent, so the first visible Update always builds the
        /// texts.
        /// </summary>
        static int shownPercent = int.MinValue;
        static string shownLanguage = "";
        static string shownValue = "";
        static string shownTopic = "";
        static string shownTip = "";
        /// <summary>
        /// The last HUD sprite converted and its white copy; Light reuses the copy while the HUD
        /// keeps the same sprite.
        /// </summary>
        static Sprite source, light;

        internal static KitColumnSquare Square => square;

        public static void Update()
        {
            KeelConfig settings = Plugin.Settings;
            Player player = Player.m_localPlayer;
            EnvMan env = EnvMan.instance;
            Hud hud = Hud.instance;
            // Any missing object, a dead player, no local ship, the setting off, an inactive
            // product or an open inventory hides the square.
            if (settings == null || player == null || env == null || hud == null || player.IsDead() ||
                Ship.GetLocalShip() == null || !settings.Get(ZalraRia.Keel.Config.KeelSettings.Display.ShipPanel) ||
                !KeelModules.ProductActive(out _) || InventoryGui.IsVisible())
            {
                square.Hide();
                return;
            }
            Vector3 wind = env.GetWindDir(), forward = player.transform.forward;
            float strength = env.GetWindIntensity();
            int percent = WindSquare.Percent(strength);
            string language = LanguageNow();
            if (percent != shownPercent || language != shownLanguage)
            {
                shownPercent = percent;
                shownLanguage = language;
                shownValue = WindSquare.Strength(strength);
                shownTopic = KeelText.Text("square_wind");
                shownTip = KeelText.Format("square_wind_text", shownValue);
            }
            Image icon = hud.m_shipWindIcon;
            Sprite sprite = icon != null ? Light(icon.sprite) : null;
            square.Draw(true, sprite, shownValue, shownTopic, shownTip);
            // The rotation is the negated wind angle relative to the player's facing, plus the HUD
            // icon's own z rotation.
            if (square.Icon != null)
                square.Icon.rectTransform.localRotation =
                    Quaternion.Euler(0f, 0f,
                        -WindSquare.RelativeAngle(forward.x, forward.z, wind.x, wind.z) +
                        icon.rectTransform.localEulerAngles.z);
        }

        static Sprite Light(Sprite sprite)
        {
            if (sprite == null) return null;
            // A new source sprite destroys the previous copy before building another one.
            if (sprite == source && light != null) return light;
            DropLight();
            Rect rect = sprite.textureRect;
            int width = Mathf.FloorToInt(sprite.rect.width), height = Mathf.FloorToInt(sprite.rect.height);
            int x = Mathf.FloorToInt(sprite.textureRectOffset.x), y = Mathf.FloorToInt(sprite.textureRectOffset.y);
            // Clamps the copy so it fits within the sprite's full rect once shifted by the trim
            // offset. A 60-pixel-wide texture rect in a 64-pixel sprite at x offset 2 copies
            // min(60, 62) = 60 pixels.
            int copyWidth = Mathf.Min(Mathf.FloorToInt(rect.width), width - x);
            int copyHeight = Mathf.Min(Mathf.FloorToInt(rect.height), height - y);
            // The sprite's whole texture is blitted to a temporary render texture, and ReadPixels
            // then reads the sprite's region from it.
            RenderTexture temporary = RenderTexture.GetTemporary(sprite.texture.width, sprite.texture.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture active = RenderTexture.active;
            Graphics.Blit(sprite.texture, temporary);
            RenderTexture.active = temporary;
            Texture2D texture = new(width, height, TextureFormat.RGBA32, false) { name = "Keel_wind_light" };
            // Filling with default Color32 first makes every pixel outside the copied region fully
            // transparent.
            texture.SetPixels32(new Color32[width * height]);
            texture.ReadPixels(new Rect(rect.x, rect.y, copyWidth, copyHeight), x, y);
            // Restores the previously active render texture before the temporary one is released.
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(temporary);
            Color32[] pixels = texture.GetPixels32();
            for (int index = 0; index < pixels.Length; index++)
                pixels[index] = new Color32(255, 255, 255, pixels[index].a);
            texture.SetPixels32(pixels);
            texture.Apply();
            source = sprite;
            light = Sprite.Create(texture, new Rect(0f, 0f, width, height),
                new Vector2(sprite.pivot.x / sprite.rect.width, sprite.pivot.y / sprite.rect.height),
                sprite.pixelsPerUnit);
            light.name = sprite.name;
            return light;
        }

        static string LanguageNow()
        {
            global::Localization localization = global::Localization.instance;
            return localization == null ? "" : localization.GetSelectedLanguage() ?? "";
        }

        static void DropLight()
        {
            // Both the generated texture and the sprite are destroyed, since neither is freed on
            // its own.
            if (light != null) { Object.Destroy(light.texture); Object.Destroy(light); }
            light = null;
            source = null;
        }

        public static void Dispose()
        {
            square.Dispose();
            DropLight();
        }
    }
}
