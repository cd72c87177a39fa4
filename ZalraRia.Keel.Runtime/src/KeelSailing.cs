/*
 * Registers Sailing as a Meadworks skill once, refuses to go on unless the definition yields the
 * pinned id, and answers level queries through that id. The icon is resolved lazily by ShipIcon.
 * An embedded PNG is decoded once and cached; when there is none, the icon of the first listed
 * ship piece in the live scene is used. Dispose releases the skill, destroys the cached sprite and
 * its texture, and clears the one-shot flag so a later registration decodes again.
 */
using System;
using System.IO;
using ZalraRia.Keel.Integration;
using ZalraRia.Keel.Localization;
using ZalraRia.Keel.Sailing;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

/// <summary>Sailing as a Meadworks skill at its pinned id.</summary>
public static class KeelSailing
{
    /// <summary>
    /// Level casts this number to a skill type. Register therefore throws instead of continuing
    /// when the definition produces any other id.
    /// </summary>
    const int PinnedId = SailingSkill.GameType;

    static MeadworksSkill skill;
    static Sprite embedded;
    /// <summary>
    /// Set on the first ShipIcon call whether decoding worked or not, so a missing or broken
    /// resource is read only once.
    /// </summary>
    static bool triedEmbedded;

    public static MeadworksSkill Skill => skill;

    public static void Register(CyribexLog log)
    {
        // Repeated calls do nothing while a skill is held. Dispose clears it, so the next call
        // registers again.
        if (skill is not null)
            return;
        if (KeelModules.StepAside.SteppedAside(KeelModule.Sailing))
        {
            log.Info("Sailing skill not registered: GrindstoneSkills runs its own Sailing.");
            return;
        }
        var definition = new SkillDefinition("com.meadworks.keel", SailingSkill.Identity, SailingSkill.Name, SailingSkill.Description, icon: "skill_sailing", related: [SailingSkill.ImportFrom]);
        // A mismatch is fatal here rather than registering under another number, because every
        // Level lookup goes through the pinned id.
        if (definition.Id!.Value != PinnedId)
            throw new InvalidOperationException($"The skill definition gives Sailing the number {definition.Id.Value}, Keel pinned {PinnedId}.");
        skill = MeadworksSkills.Register(definition, ShipIcon, KeelText.Translations);
    }

    /// <summary>The sailing level after modifiers, 0 before the skill exists.</summary>
    public static float Level(Player player) => skill is not null && player != null ? MeadworksSkills.EffectiveLevel(player, (Skills.SkillType)PinnedId) : 0f;

    public static void Dispose()
    {
        skill?.Dispose();
        skill = null;
        if (embedded != null)
        {
            // Destroying a Unity sprite does not destroy its texture, so the texture is fetched
            // first and destroyed separately. Sprites borrowed from ship pieces are never cached
            // and are left alone.
            var texture = embedded.texture;
            UnityEngine.Object.Destroy(embedded);
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }
        embedded = null;
        triedEmbedded = false;
    }

    /// <summary>Keel's embedded icon when it ships, otherwise the icon of a ship piece.</summary>
    static Sprite ShipIcon()
    {
        if (!triedEmbedded)
        {
            triedEmbedded = true;
            embedded = EmbeddedIcon();
        }
        if (embedded != null)
            return embedded;

        // With no scene loaded this returns null, and a later call looks again, because only the
        // embedded attempt is remembered.
        var scene = ZNetScene.instance;
        if (scene == null)
            return null;
        foreach (var name in IconShips)
        {
            var prefab = scene.GetPrefab(name);
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_icon != null)
                return piece.m_icon;
        }
        return null;
    }

    static Sprite EmbeddedIcon()
    {
        try
        {
            using var stream = typeof(KeelSailing).Assembly.GetManifestResourceStream(SailingSkill.IconResource);
            if (stream is null)
                return null;
            var bytes = new byte[stream.Length];
            // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full.
            // A zero read before then means a short resource, and no icon is made.
            for (var read = 0; read < bytes.Length;)
            {
                var n = stream.Read(bytes, read, bytes.Length - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            // LoadImage resizes the 2x2 texture to the PNG's size. Passing true marks it
            // non-readable afterwards.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "keel_skill_sailing" };
            if (!ImageConversion.LoadImage(texture, bytes, true))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = "keel_skill_sailing";
            return sprite;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Tried in order: the first prefab whose Piece carries an icon wins.
    /// </summary>
    static readonly string[] IconShips = ["Karve", "VikingShip", "Raft"];
}
