// Stand-in for Crucible's custom skills (ZalraRia.Cyribex.Crucible, the MeadworksSkill types): definitions at stable ids, levels kept per player, raised by experience.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A custom skill; its Id is the identity's stable string hash with the sign bit cleared, the game's skill type number.</summary>
    public sealed class SkillDefinition
    {
        public SkillDefinition(string owner, string identity, string name, string description, string icon = null, IReadOnlyList<string> related = null)
        {
            Owner = owner;
            Identity = identity;
            Name = name;
            Description = description;
            Icon = icon;
            Related = related ?? Array.Empty<string>();
            Id = identity.GetStableHashCode() & int.MaxValue;
        }

        public string Owner { get; }
        public string Identity { get; }
        public string Name { get; }
        public string Description { get; }
        public string Icon { get; }
        public IReadOnlyList<string> Related { get; }
        public int? Id { get; }
    }

    internal readonly struct SkillProgress
    {
        internal SkillProgress(float level, float accumulator) { Level = level; Accumulator = accumulator; }

        internal float Level { get; }
        internal float Accumulator { get; }
    }

    /// <summary>A registered skill: the local player's level, another player's, and experience raising the local one.</summary>
    public sealed class MeadworksSkill : IDisposable
    {
        internal MeadworksSkill(SkillDefinition definition, Func<Sprite> icon, ProductTranslations translations) { Definition = definition; Icon = icon; Translations = translations; }

        public SkillDefinition Definition { get; }
        public Func<Sprite> Icon { get; }
        public ProductTranslations Translations { get; }

        public float Local() => Of(Player.m_localPlayer);

        public float Of(Player player) => player != null && MeadworksSkills.Levels(Definition.Id.Value).TryGetValue(player, out SkillProgress progress) ? progress.Level : 0f;

        /// <summary>Adds experience to the local player; each level needs (level + 1)^1.5 / 2 + 0.5 of it, up to 100.</summary>
        public void Raise(float experience)
        {
            Player player = Player.m_localPlayer;
            if (player == null || experience <= 0f) return;
            Dictionary<Player, SkillProgress> levels = MeadworksSkills.Levels(Definition.Id.Value);
            levels.TryGetValue(player, out SkillProgress progress);
            float level = progress.Level, accumulator = progress.Accumulator + experience;
            while (level < 100f && accumulator >= Needed(level))
            {
                accumulator -= Needed(level);
                level = (float)Math.Floor(level) + 1f;
            }

            levels[player] = new SkillProgress(level, level >= 100f ? 0f : accumulator);
        }

        private static float Needed(float level) => (float)Math.Pow(Math.Floor(level) + 1.0, 1.5) * 0.5f + 0.5f;

        public void Dispose() => MeadworksSkills.Unregister(this);
    }

    public static class MeadworksSkills
    {
        private static readonly Dictionary<int, MeadworksSkill> skills = new Dictionary<int, MeadworksSkill>();
        private static readonly Dictionary<int, Dictionary<Player, SkillProgress>> levels = new Dictionary<int, Dictionary<Player, SkillProgress>>();

        internal static void Clear()
        {
            skills.Clear();
            levels.Clear();
        }

        internal static Dictionary<Player, SkillProgress> Levels(int id)
        {
            if (!levels.TryGetValue(id, out Dictionary<Player, SkillProgress> held)) levels[id] = held = new Dictionary<Player, SkillProgress>();
            return held;
        }

        public static MeadworksSkill Register(SkillDefinition definition, Func<Sprite> icon, ProductTranslations translations)
        {
            int id = definition.Id.Value;
            if (skills.ContainsKey(id)) throw new InvalidOperationException("Skill " + id + " is already registered.");
            var skill = new MeadworksSkill(definition, icon, translations);
            skills.Add(id, skill);
            return skill;
        }

        internal static void Unregister(MeadworksSkill skill)
        {
            if (skills.TryGetValue(skill.Definition.Id.Value, out MeadworksSkill held) && held == skill) skills.Remove(skill.Definition.Id.Value);
        }

        /// <summary>A player's level of a registered custom skill; 0 for a type no one registered.</summary>
        public static float EffectiveLevel(Player player, Skills.SkillType type) =>
            skills.TryGetValue((int)type, out MeadworksSkill skill) ? skill.Of(player) : 0f;
    }
}
