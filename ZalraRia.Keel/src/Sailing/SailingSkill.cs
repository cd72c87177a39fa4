namespace ZalraRia.Keel.Sailing
{
    public static class SailingSkill
    {
        public const string Name = "Sailing";

        public const string Identity = "meadworks_sailing";

        // The skill type saved levels are stored under; it must not change.
        public const int GameType = 1690349047;

        // The identity an earlier skill used; ImportType is its type.
        public const string ImportFrom = "grindstone_sailing";

        // The level's publish keys, current and earlier.
        public const string PublishKey = "meadworks_sailing_level";
        public const string SourcePublishKey = "grindstone_sailing_level";

        public const string TextKey = "skill_sailing";

        public const string IconFile = "assets/skill_sailing.png";
        public const string IconResource = "Keel.skill_sailing.png";

        public const string Description = "Health of the ships you build, speed of the ships you steer, and how far you explore at sea.";

        public static int ImportType => SkillHash.CustomType(ImportFrom);
    }
}
